using Microsoft.EntityFrameworkCore;
using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.ProductsActivities;

// ProductController: api/sales/products.
public class ProductJobsTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Products_are_created_listed_searched_read_changed_and_deleted()
    {
        var admin = await f.AdminAsync();
        const string P = "/api/sales/products";
        foreach (var (name, code) in new[] { ("Router", "R-1"), ("Switch", "S-1"), ("Cable", "C-1") })
            Assert.Equal(200, (await admin.Client.Send(Post, P, new { name, code, price = 10.5, stock = 3, status = 1 })).Status);
        Assert.Equal(400, (await admin.Client.Send(Post, P, new { code = "X-1" })).Status);
        // Codes are unique within the account, so R-1 is refused even under another name.
        Assert.Equal(409, (await admin.Client.Send(Post, P, new { name = "Other", code = "R-1" })).Status);
        var ids = f.Db(db => db.Products.Where(p => p.UserId == admin.UserId).ToDictionary(p => p.Name!, p => p.Id));
        Assert.Equal(3, ids.Count);

        // "sw" finds "Switch", so the search ignores case.
        var list = (await admin.Client.Send(Get, $"{P}?search=sw&order=asc&sortBy=name")).Data();
        Assert.Equal(["Switch"], list.GetProperty("data").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        // 3 products at 2 per page make 2 pages, and descending by name puts Switch first.
        list = (await admin.Client.Send(Get, $"{P}?order=desc&sortBy=name&PageSize=2")).Data();
        Assert.Equal((3, 2), (list.GetProperty("totalRecords").GetInt32(), list.GetProperty("totalPages").GetInt32()));
        Assert.Equal("Switch", list.GetProperty("data")[0].GetProperty("name").GetString());
        Assert.Equal("R-1", (await admin.Client.Send(Get, $"{P}/{ids["Router"]}")).Data().GetProperty("code").GetString());
        Assert.Equal(404, (await admin.Client.Send(Get, $"{P}/{Guid.NewGuid()}")).Status);
        // "c-" matches only the code C-1, so this search covers codes as well as names.
        Assert.Equal(["Cable"], (await admin.Client.Send(Get, $"{P}/search-product?query=c-")).Data().EnumerateArray().Select(p => p.GetProperty("name").GetString()));

        Assert.Equal(200, (await admin.Client.Send(Put, $"{P}/{ids["Router"]}", new { name = "Router 2", code = "R-2", price = 20, status = 1 })).Status);
        // R-2 now belongs to Router, so Switch cannot take it.
        Assert.Equal(409, (await admin.Client.Send(Put, $"{P}/{ids["Switch"]}", new { name = "Switch", code = "R-2" })).Status);
        Assert.Equal(200, (await admin.Client.Send(Put, $"{P}/update-name/{ids["Switch"]}?productName=Hub")).Status);
        Assert.Equal(200, (await admin.Client.Send(Put, $"{P}/update-product-status/{ids["Cable"]}?status=InActive")).Status);
        var byId = f.Db(db => db.Products.Where(p => p.UserId == admin.UserId).ToDictionary(p => p.Id));
        Assert.Equal(("Router 2", 20.0), (byId[ids["Router"]].Name, byId[ids["Router"]].Price));
        Assert.Equal("Hub", byId[ids["Switch"]].Name);
        Assert.Equal(Utils.Enums.ProductStatus.InActive, byId[ids["Cable"]].Status);

        var field = new ProductDisplayField { UserId = admin.UserId, Name = "Status", Index = 1 };
        f.Db(db => { db.ProductDisplayFields.Add(field); return db.SaveChanges(); });
        Assert.Equal(200, (await admin.Client.Send(Put, $"{P}/update-product-display-fields", new[] { new { fieldId = field.Id, isDisplayed = false, index = 4 } })).Status);
        Assert.Equal((false, 4), f.Db(db => db.ProductDisplayFields.Where(x => x.Id == field.Id).AsEnumerable().Select(x => (x.IsDisplayed, x.Index)).First()));

        Assert.Equal(200, (await admin.Client.Send(Delete, $"{P}/{ids["Cable"]}")).Status);
        // Delete is soft: the row stays with IsDeleted set and the query filter hides it, so a
        // second delete answers 404.
        Assert.True(f.Db(db => db.Products.IgnoreQueryFilters().First(p => p.Id == ids["Cable"]).IsDeleted));
        Assert.Equal(404, (await admin.Client.Send(Delete, $"{P}/{ids["Cable"]}")).Status);
        Assert.Equal(2, (await admin.Client.Send(Get, P)).Data().GetProperty("totalRecords").GetInt32());
    }

    [Fact]
    public async Task A_product_is_attached_to_tickets_and_keeps_its_deals_logs_and_attachments()
    {
        var admin = await f.AdminAsync();
        const string P = "/api/sales/products";
        await admin.Client.Send(Post, P, new { name = "Printer", code = "P-1" });
        var id = f.Db(db => db.Products.First(p => p.UserId == admin.UserId).Id);
        var board = f.Deals(admin.UserId, 3);

        var tickets = (await admin.Client.Send(Get, $"{P}/get-tickets-for-pipeline?pipelineId={board.PipelineId}&boardId={board.BoardId}")).Data();
        Assert.Equal(3, tickets.GetArrayLength());
        // No deal is attached yet, so the list answers 404.
        Assert.Equal(404, (await admin.Client.Send(Get, $"{P}/product-deals/{id}")).Status);
        foreach (var deal in board.DealIds[..2])
            Assert.Equal(200, (await admin.Client.Send(Get, $"{P}/attach-ticket-to-product?productId={id}&ticketId={deal}")).Status);
        Assert.Equal(404, (await admin.Client.Send(Get, $"{P}/attach-ticket-to-product?productId={id}&ticketId={Guid.NewGuid()}")).Status);
        // Attaching a ticket sets that deal's ProductId.
        Assert.Equal(2, f.Db(db => db.Deals.Count(d => d.ProductId == id)));

        var deals = (await admin.Client.Send(Get, $"{P}/product-deals/{id}?sortBy=2")).Data();
        Assert.Equal(["Deal 2", "Deal 1"], deals.GetProperty("data").EnumerateArray().Select(d => d.GetProperty("name").GetString()));
        var forProduct = (await admin.Client.Send(Get, $"{P}/get-tickets-for-product/{id}?search=T-2")).Data();
        Assert.Equal("T-2", forProduct.GetProperty("data")[0].GetProperty("ticketId").GetString());

        var (status, _) = await admin.Client.Upload(Post, $"{P}/add-product-attachment", "ProductId", id, "manual.txt", "print it");
        Assert.Equal(200, status);
        var path = f.Db(db => db.Attachments.First(a => a.ProductId == id).FilePath!);
        Assert.Equal("print it", File.ReadAllText("/tmp/obnora-stubs/gcs/data/obnora/" + Uri.EscapeDataString(path)));
        var files = (await admin.Client.Send(Get, $"{P}/product-attachments/{id}")).Data();
        Assert.Equal("manual.txt", files.GetProperty("data")[0].GetProperty("fileName").GetString());

        var logs = (await admin.Client.Send(Get, $"{P}/product-logs/{id}")).Data().EnumerateArray().Select(l => l.GetProperty("text").GetString()!).ToList();
        // Four entries in all, among them the creation and the upload.
        Assert.Equal(4, logs.Count);
        Assert.Contains(logs, l => l.Contains("created the product Printer"));
        Assert.Contains(logs, l => l.Contains("uploaded the attachment manual.txt"));
    }
}
