using System.Net.Http.Headers;
using System.Text;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Hosting;
using NPOI.HSSF.UserModel;
using static obnora.Tests.Http;

namespace obnora.Tests.Deals;

// The import workers look for queued files every second here.
public class ImportFactory : ObnoraFactory
{
    /// <summary>
    /// This is a separate factory class, so the import tests get their own host with the shorter
    /// poll interval.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // With one-second polling, the 30 s wait in Until is long enough for the workers.
        builder.UseSetting("Imports:PollSeconds", "1");
    }
}

// ImportDealController and the PipelineImportWorker, DealImportWorker and OrganizationImportWorker.
public class ImportTests(ImportFactory f) : IClassFixture<ImportFactory>
{
    /// <summary>
    /// The named text fields go first, then the file part under the given field name.
    /// </summary>
    static MultipartFormDataContent Form(string field, string fileName, byte[] bytes, params (string Name, string Value)[] values)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in values) form.Add(new StringContent(value), name);
        var file = new ByteArrayContent(bytes);
        // Every file gets the same content type, so the refusals in the last test come from the
        // name, field or content, not this header.
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, field, fileName);
        return form;
    }

    static async Task<(int, string)> Upload(HttpClient c, string route, MultipartFormDataContent form)
    {
        var res = await c.PostAsync($"/api/import-deals/{route}", form);
        return ((int)res.StatusCode, await res.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Polls every 200 ms for up to 150 rounds (30 s), then asserts once more so a late finish
    /// still passes.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 150 && !done(); i++) await Task.Delay(200);
        Assert.True(done());
    }

    [Fact]
    public async Task Sample_file_downloads_and_uploaded_files_are_queued_and_imported_by_the_workers()
    {
        var desk = await DealTests.NewDesk((ObnoraFactory)f);
        var c = desk.Admin.Client;
        Assert.Equal(200, (await c.Send(Get, "/api/import-deals/get-pipelines-list")).Status);
        // This desk has no deals yet, so the list answers 404. After the import it answers 200.
        Assert.Equal(404, (await c.Send(Post, "/api/import-deals/get-pipelines-deal-list", new { pipelineId = desk.Pipeline })).Status);

        // the sample file: an xls sheet with the headers and one row per board of the pipeline
        var res = await c.GetAsync($"/api/import-deals/download-deals-sample-file/{desk.Pipeline}");
        Assert.Equal(200, (int)res.StatusCode);
        var workbook = new HSSFWorkbook(new MemoryStream(await res.Content.ReadAsByteArrayAsync()));
        var sheet = workbook.GetSheetAt(0);
        Assert.Equal("DealName", sheet.GetRow(0).GetCell(1).StringCellValue);
        // The sample's board rows are sorted because their order in the file is not fixed.
        Assert.Equal(new[] { "Closed", "Doing", "Open" }, Enumerable.Range(1, 3).Select(i => sheet.GetRow(i).GetCell(0).StringCellValue).Order().ToArray());
        Assert.Equal(404, (int)(await c.GetAsync($"/api/import-deals/download-deals-sample-file/{Guid.NewGuid()}")).StatusCode);

        // deals: fill the sample's rows and upload it
        void Row(int i, string stage, string name) { var r = sheet.GetRow(i) ?? sheet.CreateRow(i); r.CreateCell(0).SetCellValue(stage); r.CreateCell(1).SetCellValue(name); r.CreateCell(2).SetCellValue("120"); r.CreateCell(3).SetCellValue("2031-05-01"); r.CreateCell(4).SetCellValue("from the file"); r.CreateCell(7).SetCellValue("call first"); }
        // Each board of the desk gets one row, so each stage name resolves.
        Row(1, "Open", "Imported A"); Row(2, "Doing", "Imported B"); Row(3, "Closed", "Imported C");
        // false keeps the stream open for the ToArray below.
        var xls = new MemoryStream(); workbook.Write(xls, false);
        var (status, text) = await Upload(c, "upload-deals-file", Form("DealFile", "deals.xls", xls.ToArray(), ("PipelineId", desk.Pipeline.ToString())));
        Assert.True(status == 200, text);

        // pipelines: name, sub-pipeline, stage
        using var book = new XLWorkbook();
        var ws = book.AddWorksheet("Pipelines");
        ws.Cell(1, 1).Value = "PipelineName"; ws.Cell(1, 2).Value = "SubPipelineName"; ws.Cell(1, 3).Value = "StageName";
        // The sub-pipeline column is left blank; both stage rows name the same pipeline.
        ws.Cell(2, 1).Value = "Imported pipeline"; ws.Cell(2, 3).Value = "Lead";
        ws.Cell(3, 1).Value = "Imported pipeline"; ws.Cell(3, 3).Value = "Closed Won";
        var xlsx = new MemoryStream(); book.SaveAs(xlsx);
        (status, text) = await Upload(c, "upload-pipelines-file", Form("PipelineFile", "pipelines.xlsx", xlsx.ToArray()));
        Assert.True(status == 200, text);

        // organizations: a csv with the record's columns
        var csv = "OrganizationName,OrganizationEmail,OrganizationWebsite,OrganizationAddress,OrganizationDescription\nImported Org,org@imported.test,https://imported.test,1 Main St,from a file\n";
        (status, text) = await Upload(c, "upload-organizations-file", Form("OrganizationFile", "orgs.csv", Encoding.UTF8.GetBytes(csv)));
        Assert.True(status == 200, text);

        // contacts and activities are queued (no worker of the first commit brings them in)
        (status, text) = await Upload(c, "upload-contacts-file", Form("ContactFile", "contacts.csv", Encoding.UTF8.GetBytes("FirstName\nAda\n")));
        Assert.True(status == 200, text);
        var type = new obnora.Models.ActivityType { Name = "Call", UserId = desk.Admin.UserId };
        f.Db(db => { db.ActivityTypes.Add(type); return db.SaveChanges(); });
        (status, text) = await Upload(c, "upload-activities-file", Form("ActivityFile", "activities.csv", Encoding.UTF8.GetBytes("Name\nCall\n"), ("ActivityTypeId", type.Id.ToString())));
        Assert.True(status == 200, text);
        Assert.Equal((1, 1), f.Db(db => (db.ContactRecords.Count(), db.ActivityRecords.Count())));

        // the workers bring the files in
        await Until(() => f.Db(db => db.DealRecords.All(r => r.IsCompleted) && db.PipelineRecords.All(r => r.IsCompleted) && db.OrganizationRecords.All(r => r.IsCompleted)));
        var (s, body) = await c.Send(Get, $"/api/deals?piplelineId={desk.Pipeline}");
        Assert.Equal(200, s);
        Assert.Equal(new[] { "Imported A", "Imported B", "Imported C" }, body.GetProperty("data").EnumerateArray().Select(d => d.GetProperty("name").GetString()).Order().ToArray());
        // The amount cell was the text "120" and is stored as 120.0.
        Assert.Equal(("from the file", 120.0), f.Db(db => (db.Deals.Single(d => d.Name == "Imported A").Description, db.Deals.Single(d => d.Name == "Imported A").Amount!.Value)));
        Assert.True(f.Db(db => db.Notes.Any(n => n.Notes == "call first")));
        Assert.Equal(200, (await c.Send(Post, "/api/import-deals/get-pipelines-deal-list", new { pipelineId = desk.Pipeline })).Status);
        var imported = f.Db(db => db.Pipelines.Single(p => p.Name == "Imported pipeline" && p.UserId == desk.Admin.UserId).Id);
        // The boards keep the order of the file's rows.
        Assert.Equal(new[] { "Lead", "Closed Won" }, PipelineTests.Boards((ObnoraFactory)f, imported).Select(b => f.Db(db => db.Boards.Single(x => x.Id == b).Name)).ToArray());
        Assert.True(f.Db(db => db.Organizations.Any(o => o.Name == "Imported Org" && o.UserId == desk.Admin.UserId)));
    }

    [Fact]
    public async Task A_deal_row_with_an_unknown_stage_does_not_stop_the_rows_after_it()
    {
        var desk = await DealTests.NewDesk((ObnoraFactory)f);
        using var book = new XLWorkbook();
        var ws = book.AddWorksheet("Deals");
        string[] headers = ["DealStage", "DealName", "DealAmount", "DealClosingDate", "DealDescription", "ReasonTitle", "ReasonRemarks", "Note"];
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        // "Nowhere" is no board of the desk, so this row is skipped.
        ws.Cell(2, 1).Value = "Nowhere"; ws.Cell(2, 2).Value = "Lost row"; ws.Cell(2, 4).Value = "2031-05-01";
        ws.Cell(3, 1).Value = "Open"; ws.Cell(3, 2).Value = "Row after"; ws.Cell(3, 4).Value = "2031-05-01";
        var xlsx = new MemoryStream(); book.SaveAs(xlsx);
        var (status, text) = await Upload(desk.Admin.Client, "upload-deals-file", Form("DealFile", "deals.xlsx", xlsx.ToArray(), ("PipelineId", desk.Pipeline.ToString())));
        Assert.True(status == 200, text);
        await Until(() => f.Db(db => db.DealRecords.All(r => r.IsCompleted)));
        // Only the row after the unknown stage is imported.
        Assert.Equal(["Row after"], f.Db(db => db.Deals.Where(d => d.Board.PipelineId == desk.Pipeline).Select(d => d.Name).ToArray()));
    }

    [Fact]
    public async Task A_row_with_an_empty_first_cell_does_not_stop_a_pipeline_or_organization_file()
    {
        var desk = await DealTests.NewDesk((ObnoraFactory)f);
        using var book = new XLWorkbook();
        var ws = book.AddWorksheet("Pipelines");
        ws.Cell(1, 1).Value = "PipelineName"; ws.Cell(1, 2).Value = "SubPipelineName"; ws.Cell(1, 3).Value = "StageName";
        ws.Cell(2, 1).Value = "Kept pipeline"; ws.Cell(2, 3).Value = "Lead";
        // This row has no pipeline name, so its stage is not added to any pipeline.
        ws.Cell(3, 3).Value = "Orphan stage";
        var xlsx = new MemoryStream(); book.SaveAs(xlsx);
        var (status, text) = await Upload(desk.Admin.Client, "upload-pipelines-file", Form("PipelineFile", "pipelines.xlsx", xlsx.ToArray()));
        Assert.True(status == 200, text);
        await Until(() => f.Db(db => db.PipelineRecords.All(r => r.IsCompleted)));
        var kept = f.Db(db => db.Pipelines.Single(p => p.Name == "Kept pipeline" && p.UserId == desk.Admin.UserId).Id);
        Assert.Equal(["Lead"], f.Db(db => db.Boards.Where(b => b.PipelineId == kept).Select(b => b.Name).ToArray()));

        using var orgBook = new XLWorkbook();
        ws = orgBook.AddWorksheet("Organizations");
        string[] headers = ["OrganizationName", "OrganizationEmail", "OrganizationWebsite", "OrganizationAddress", "OrganizationDescription"];
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        // Row 3 has an email but no organization name, so it is skipped.
        ws.Cell(2, 1).Value = "Kept Org"; ws.Cell(3, 2).Value = "orphan@org.test";
        xlsx = new MemoryStream(); orgBook.SaveAs(xlsx);
        (status, text) = await Upload(desk.Admin.Client, "upload-organizations-file", Form("OrganizationFile", "orgs.xlsx", xlsx.ToArray()));
        Assert.True(status == 200, text);
        await Until(() => f.Db(db => db.OrganizationRecords.All(r => r.IsCompleted)));
        Assert.Equal(["Kept Org"], f.Db(db => db.Organizations.Where(o => o.UserId == desk.Admin.UserId).Select(o => o.Name).ToArray()));
    }

    [Fact]
    public async Task Empty_malformed_or_missing_files_are_refused()
    {
        var desk = await DealTests.NewDesk((ObnoraFactory)f);
        var c = desk.Admin.Client;
        var pipeline = ("PipelineId", desk.Pipeline.ToString());
        // The file is empty and no PipelineId is sent; both give 400.
        Assert.Equal(400, (await Upload(c, "upload-deals-file", Form("DealFile", "deals.xls", []))).Item1);
        // A .txt file is refused even with a PipelineId.
        Assert.Equal(400, (await Upload(c, "upload-deals-file", Form("DealFile", "deals.txt", "x"u8.ToArray(), pipeline))).Item1);
        // The file is sent under the wrong field name.
        Assert.Equal(400, (await Upload(c, "upload-deals-file", Form("Other", "deals.xls", "x"u8.ToArray(), pipeline))).Item1);
        Assert.Equal(400, (await Upload(c, "upload-pipelines-file", Form("PipelineFile", "p.pdf", "x"u8.ToArray()))).Item1);
        // The file content is valid enough; the unknown team id is what gives 409.
        Assert.Equal(409, (await Upload(c, "upload-organizations-file", Form("OrganizationFile", "o.csv", "a"u8.ToArray(), ("UserIds", desk.Admin.UserId.ToString()), ("TeamIds", Guid.NewGuid().ToString())))).Item1);
        Assert.False(f.Db(db => db.DealRecords.Any() || db.PipelineRecords.Any() || db.OrganizationRecords.Any()));
    }
}
