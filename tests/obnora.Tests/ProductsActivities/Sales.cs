using System.Net.Http.Headers;
using System.Text.Json;
using obnora.Models;

namespace obnora.Tests.ProductsActivities;

// Pipelines, boards and deals come from group D's routes: here they are written through the DbContext.
public static class Sales
{
    public record Board(Guid PipelineId, Guid BoardId, Guid[] DealIds);

    /// <summary>
    /// Seeds one pipeline with one "Lead" board holding count deals; deal i gets amount 100 * i, so
    /// count 3 gives 100, 200 and 300.
    /// </summary>
    public static Board Deals(this ObnoraFactory f, Guid accountId, int count, string pipeline = "Sales")
    {
        var p = new Pipeline { Name = pipeline, UserId = accountId };
        // The board and the deals link by p.Id and b.Id before anything is saved, so those ids
        // have to be set when the objects are built.
        var b = new obnora.Models.Board { Name = "Lead", Color = "#fff", Index = 1, PipelineId = p.Id };
        var deals = Enumerable.Range(1, count).Select(i => new Deal
        {
            Name = $"Deal {i}", BoardId = b.Id, UserId = accountId, TicketId = $"T-{i}", Amount = 100 * i, ClosingDate = DateTime.UtcNow.AddDays(7)
        }).ToList();
        f.Db(db => { db.Pipelines.Add(p); db.Boards.Add(b); db.Deals.AddRange(deals); return db.SaveChanges(); });
        return new Board(p.Id, b.Id, deals.Select(d => d.Id).ToArray());
    }

    /// <summary>
    /// Posts a multipart form with the id under idField, a Description and the text as "File".
    /// </summary>
    public static async Task<(int Status, JsonElement Body)> Upload(this HttpClient c, HttpMethod method, string url, string idField, Guid id, string fileName, string content)
    {
        var file = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(content));
        file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        var form = new MultipartFormDataContent { { new StringContent(id.ToString()), idField }, { new StringContent("about " + fileName), "Description" }, { file, "File", fileName } };
        var response = await c.SendAsync(new HttpRequestMessage(method, url) { Content = form });
        var text = await response.Content.ReadAsStringAsync();
        // An empty answer gives a default JsonElement, and any GetProperty on it throws. Clone
        // lets the element outlive the parsed document.
        return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// Throws if the body has no "data" property or is the default element.
    /// </summary>
    public static JsonElement Data(this (int Status, JsonElement Body) r) => r.Body.GetProperty("data");
}
