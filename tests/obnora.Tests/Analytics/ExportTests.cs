using System.Net.Http.Json;
using ClosedXML.Excel;
using UglyToad.PdfPig;

namespace obnora.Tests.Analytics;

// api/export: the won and lost deals of the pipelines (and a user's lost deals) as workbooks and PDFs.
public class ExportTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Checks status and media type before the body is parsed as a workbook or PDF.
    /// </summary>
    static async Task<byte[]> File(AnalyticsSeed s, string route, object body, string type)
    {
        var res = await s.Admin.Client.PostAsync("/api/export/" + route, JsonContent.Create(body));
        Assert.Equal(200, (int)res.StatusCode);
        Assert.Equal(type, res.Content.Headers.ContentType!.MediaType);
        return await res.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Only used cells are read, so an empty cell drops out of its row rather than showing as "".
    /// </summary>
    static string[][] Rows(byte[] xlsx)
    {
        using var book = new XLWorkbook(new MemoryStream(xlsx));
        return book.Worksheet(1).RowsUsed().Select(r => r.CellsUsed().Select(c => c.GetString()).ToArray()).ToArray();
    }

    static string Text(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        // Words are joined with spaces and pages with newlines, so each Contains below must match
        // within one page.
        return string.Join("\n", doc.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    [Fact]
    public async Task Export_routes_return_workbooks_and_pdfs_with_the_deals_rows()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        const string xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        var month = new { filterBy = "Month" };
        var user = new { filterBy = "Month", userTeamId = s.UserId.ToString() };

        // 1500 is Alpha 1000 + Beta 500. Ancient's 9999 lies outside the month.
        Assert.Equal([["Name", "DealsCount", "Revenue", "TotalAmount"], ["Sales", "2", "U 1500", "1500"]], Rows(await File(s, "won-deals", month, xlsx)));
        Assert.Equal([["Name", "DealsCount", "Revenue", "TotalAmount"], ["Sales", "1", "U 300", "300"]], Rows(await File(s, "lost-deals", month, xlsx)));
        // Gamma is U's only lost deal.
        Assert.Equal([["Name", "LostAmount"], ["Gamma", "300"]], Rows(await File(s, "user-lost-deals", user, xlsx)));

        var won = Text(await File(s, "won-deals-pdf", month, "application/pdf"));
        Assert.Contains("Top 5 Pipelines By Won Deals", won);
        Assert.Contains("Sales 2 U 1500 1500", won);
        Assert.Contains("Page 1 of 1", won);
        Assert.Contains("Sales 1 U 300 300", Text(await File(s, "lost-deals-pdf", month, "application/pdf")));
        Assert.Contains("Gamma 300", Text(await File(s, "user-lost-deals-pdf", user, "application/pdf")));
    }

    [Fact]
    public async Task Export_answers_400_with_the_repository_message_when_there_is_nothing_to_export()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        // A user with no deals makes the PDF route answer 400, with the message passed through.
        var (status, body) = await s.Admin.Client.Send(Http.Post, "/api/export/user-lost-deals-pdf", new { filterBy = "Month", userTeamId = Guid.NewGuid().ToString() });
        Assert.Equal((400, "No deals found"), (status, body.GetProperty("message").GetString()));
        (status, body) = await s.Admin.Client.Send(Http.Post, "/api/export/user-lost-deals", new { filterBy = "Month" });
        Assert.Equal((400, "Either user or team must be selected."), (status, body.GetProperty("message").GetString()));
    }
}
