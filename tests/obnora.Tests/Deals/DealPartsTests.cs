/*
 * Covers the parts attached to a deal (notes, products, reasons, activities, attachments and the
 * log) through the HTTP API, each test building a fresh account, pipeline and deal with
 * DealTests.NewDesk and NewDeal. Calls go through the admin's client and are checked by status and
 * by reading the database directly with f.Db; attachments are also checked by the files the
 * storage writes. Cross-account checks use a second desk to show that one account's ids are
 * refused for the other.
 */
using System.Net.Http.Headers;
using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.Deals;

// DealNoteController, DealProductController, DealReasonController, DealLogController, DealActivityController, DealAttachmentController.
public class DealPartsTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Deal_notes_are_added_listed_edited_and_deleted()
    {
        var desk = await DealTests.NewDesk(f);
        var c = desk.Admin.Client;
        var deal = await DealTests.NewDeal(f, desk, "Noted");
        // takeOwnership adds the admin to the deal's users, which the check below reads.
        Assert.Equal(200, (await c.Send(Post, "/api/deal/note", new { dealId = deal.ToString(), note = "first", takeOwnership = true })).Status);
        Assert.Equal(200, (await c.Send(Post, "/api/deal/note", new { dealId = deal.ToString(), note = "second" })).Status);
        Assert.True(f.Db(db => db.DealUsers.Any(u => u.DealId == deal && u.UserId == desk.Admin.UserId)));
        // The search matches only the first note.
        var (status, body) = await c.Send(Get, $"/api/deal/note/{deal}?pageNumber=1&pageSize=10&search=fir");
        Assert.Equal((200, 1), (status, body.GetProperty("data").GetProperty("count").GetInt32()));
        var id = f.Db(db => db.Notes.Single(n => n.DealId == deal && n.Notes == "first").Id);
        Assert.Equal(200, (await c.Send(Put, $"/api/deal/note/{id}", new { note = "edited" })).Status);
        Assert.Equal("edited", f.Db(db => db.Notes.Single(n => n.Id == id).Notes));
        Assert.Equal(200, (await c.Send(Delete, $"/api/deal/note/{id}")).Status);
        // A second delete of the same note returns 404.
        Assert.Equal(404, (await c.Send(Delete, $"/api/deal/note/{id}")).Status);

        // the deal's log holds what was done
        (status, body) = await c.Send(Get, $"/api/deal/log/{deal}");
        Assert.Equal(200, status);
        // The log text records the note deletion.
        Assert.Contains("deleted a note", body.GetProperty("data").ToString());
    }

    [Fact]
    public async Task Deal_products_are_created_added_updated_listed_and_removed()
    {
        var desk = await DealTests.NewDesk(f);
        var c = desk.Admin.Client;
        var deal = await DealTests.NewDeal(f, desk, "Sold");
        // Creates a product and puts it on the deal in one call.
        var (status, body) = await c.Send(Post, "/api/deal/product/create-product-in-deal", new { pipelineId = desk.Pipeline, dealId = deal, productCode = "P-1", name = "Toner", price = 30, discount = 5, quantity = 2 });
        Assert.True(status == 200, body.ToString());
        var toner = f.Db(db => db.Products.Single(p => p.Code == "P-1"));
        // The amount is 30 × 2 − 5 = 55: the discount comes off the total once.
        Assert.Equal((toner.Id, 55.0), f.Db(db => (db.Deals.Single(d => d.Id == deal).ProductId, db.Deals.Single(d => d.Id == deal).Amount!.Value))!);
        // Creating another product with the same code conflicts.
        Assert.Equal(409, (await c.Send(Post, "/api/deal/product/create-product-in-deal", new { pipelineId = desk.Pipeline, dealId = deal, productCode = "P-1", name = "Toner", price = 30, quantity = 1 })).Status);

        // A product made directly in the database for the search and add steps.
        var paper = new Product { Name = "Paper", Code = "P-2", Price = 4, UserId = desk.Admin.UserId };
        f.Db(db => { db.Products.Add(paper); return db.SaveChanges(); });
        (status, body) = await c.Send(Get, $"/api/deal/product/get-products-list?pipelineId={desk.Pipeline}&search=pap");
        Assert.Equal((200, "Paper"), (status, body.GetProperty("data")[0].GetProperty("name").GetString()));
        // Adding a product replaces the deal's product.
        Assert.Equal(200, (await c.Send(Post, "/api/deal/product/add-product-in-deal", new { id = paper.Id, pipelineId = desk.Pipeline, dealId = deal, price = 4, quantity = 10 })).Status);
        Assert.Equal(paper.Id, f.Db(db => db.Deals.Single(d => d.Id == deal).ProductId));
        Assert.Equal(200, (await c.Send(Put, $"/api/deal/product/update-product-in-deal/{deal}", new { productId = paper.Id.ToString(), dealId = deal.ToString(), price = 5, quantity = 10 })).Status);
        // The update recomputes the amount as 5 × 10 = 50.
        Assert.Equal(50.0, f.Db(db => db.Deals.Single(d => d.Id == deal).Amount));
        // another account neither puts its product on this deal nor this account's product on its own deals
        var other = await DealTests.NewDesk(f);
        var ink = new Product { Name = "Ink", Code = "P-3", Price = 1, UserId = other.Admin.UserId };
        f.Db(db => { db.Products.Add(ink); return db.SaveChanges(); });
        // The other account cannot put its own product on this deal.
        Assert.Equal(404, (await other.Admin.Client.Send(Post, "/api/deal/product/add-product-in-deal", new { id = ink.Id, pipelineId = other.Pipeline, dealId = deal, price = 1, quantity = 1 })).Status);
        Assert.Equal(404, (await c.Send(Put, $"/api/deal/product/update-product-in-deal/{deal}", new { productId = ink.Id.ToString(), dealId = deal.ToString(), price = 1, quantity = 1 })).Status);
        // After both refusals the deal keeps the paper product and its 50.
        Assert.Equal((paper.Id, 50.0), f.Db(db => (db.Deals.Single(d => d.Id == deal).ProductId, db.Deals.Single(d => d.Id == deal).Amount!.Value))!);
        (status, body) = await c.Send(Get, $"/api/deal/product?dealId={deal}&pageNumber=1&pageSize=10");
        Assert.Equal((200, 1), (status, body.GetProperty("data").GetProperty("count").GetInt32()));
        // Deleting by product id clears the deal's ProductId.
        Assert.Equal(200, (await c.Send(Delete, $"/api/deal/product/delete-product-in-deal/{paper.Id}")).Status);
        Assert.Null(f.Db(db => db.Deals.Single(d => d.Id == deal).ProductId));
    }

    [Fact]
    public async Task Deal_reasons_activities_and_attachments()
    {
        var desk = await DealTests.NewDesk(f);
        var c = desk.Admin.Client;
        var deal = await DealTests.NewDeal(f, desk, "Lost one");

        var reason = new Reason { Title = "Too expensive", ReasonType = obnora.Utils.Enums.ReasonType.Closed, UserId = desk.Admin.UserId };
        f.Db(db => { db.Reasons.Add(reason); return db.SaveChanges(); });
        // Setting a reason stores a DealReasons row and copies the remarks onto the deal.
        Assert.Equal(200, (await c.Send(Post, "/api/deal-reasons", new { dealId = deal, reasonId = reason.Id, remarks = "budget cut" })).Status);
        Assert.Equal((reason.Id, "budget cut"), f.Db(db => (db.DealReasons.Single(r => r.DealId == deal).ReasonId, db.Deals.Single(d => d.Id == deal).Remarks))!);
        // An unknown reason id returns 404.
        Assert.Equal(404, (await c.Send(Post, "/api/deal-reasons", new { dealId = deal, reasonId = Guid.NewGuid(), remarks = "x" })).Status);

        // The activity is written directly, so only the listing endpoint is under test.
        f.Db(db => { db.Activities.Add(new Activity { Name = "Call back", DealId = deal, UserId = desk.Admin.UserId }); return db.SaveChanges(); });
        var (status, body) = await c.Send(Get, $"/api/deal/activity/{deal}?pageNumber=1&pageSize=10");
        Assert.Equal(200, status);
        Assert.Contains("Call back", body.ToString());

        var bytes = "quote v1"u8.ToArray();
        // The multipart fields carry the names DealId, Description and File.
        var form = new MultipartFormDataContent { { new StringContent(deal.ToString()), "DealId" }, { new StringContent("quote"), "Description" } };
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        // A fresh file name on each run keeps the stored paths distinct.
        form.Add(file, "File", $"quote-{Guid.NewGuid():N}.txt");
        var res = await c.PostAsync("/api/deal/attachment", form);
        Assert.True((int)res.StatusCode == 200, await res.Content.ReadAsStringAsync());
        var attachment = f.Db(db => db.Attachments.Single(a => a.DealId == deal));
        // Maps a FilePath to the local file that holds the stored object, with the whole path
        // escaped into one file name.
        static string Stored(string? path) => "/tmp/obnora-stubs/gcs/data/obnora/" + Uri.EscapeDataString(path!);
        Assert.True(File.Exists(Stored(attachment.FilePath)));
        (status, body) = await c.Send(Get, $"/api/deal/attachment/{deal}?pageNumber=1&pageSize=10");
        Assert.Equal(200, status);
        Assert.Contains("quote", body.ToString());
        (status, body) = await c.Send(Get, $"/api/deal/attachment/download/{attachment.Id}");
        Assert.Equal(200, status);
        // The download endpoint returns a link that a client without the bearer token can fetch;
        // the bytes match the upload.
        using (var plain = new HttpClient()) Assert.Equal(bytes, await plain.GetByteArrayAsync(body.GetProperty("data").GetString()));

        // Id selects the attachment to replace.
        var form2 = new MultipartFormDataContent { { new StringContent(attachment.Id.ToString()), "Id" }, { new StringContent(deal.ToString()), "DealId" }, { new StringContent("quote v2"), "Description" } };
        var file2 = new ByteArrayContent("quote v2"u8.ToArray());
        file2.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        form2.Add(file2, "File", $"quote2-{Guid.NewGuid():N}.txt");
        res = await c.PutAsync("/api/deal/attachment", form2);
        Assert.True((int)res.StatusCode == 200, await res.Content.ReadAsStringAsync());
        var replaced = f.Db(db => db.Attachments.Single(a => a.Id == attachment.Id));
        Assert.Equal("quote v2", replaced.Description);
        // the replaced object and then the deleted one leave the storage
        Assert.Equal((false, true), (File.Exists(Stored(attachment.FilePath)), File.Exists(Stored(replaced.FilePath))));
        // Deletion takes the attachment and deal ids in the query string.
        Assert.Equal(200, (await c.Send(Delete, $"/api/deal/attachment?Id={attachment.Id}&DealId={deal}")).Status);
        Assert.False(f.Db(db => db.Attachments.Any(a => a.Id == attachment.Id)));
        Assert.False(File.Exists(Stored(replaced.FilePath)));

        // the deal that was given a reason can be deleted, with its reason and remarks
        Assert.Equal(200, (await c.Send(Delete, $"/api/deals/{deal}")).Status);
        // Neither the reason link nor its remark row remains after the deal is deleted.
        Assert.False(f.Db(db => db.DealReasons.Any(r => r.DealId == deal) || db.ReasonRemarks.Any(r => r.DealId == deal)));
    }

    // a deal read back shows the remark of its reason
    [Fact]
    public async Task A_deal_shows_the_remark_of_its_reason()
    {
        var desk = await DealTests.NewDesk(f);
        var deal = await DealTests.NewDeal(f, desk, "Reasoned");
        var reason = new Reason { Title = "No budget", ReasonType = obnora.Utils.Enums.ReasonType.Closed, UserId = desk.Admin.UserId };
        f.Db(db => { db.Reasons.Add(reason); return db.SaveChanges(); });
        Assert.Equal(200, (await desk.Admin.Client.Send(Post, "/api/deal-reasons", new { dealId = deal, reasonId = reason.Id, remarks = "next year" })).Status);
        var (status, body) = await desk.Admin.Client.Send(Get, $"/api/deals/{deal}?piplelineId={desk.Pipeline}");
        // The remark comes back under dealReasons.remark in the deal's data.
        Assert.Equal((200, "next year"), (status, body.GetProperty("data").GetProperty("dealReasons").GetProperty("remark").GetString()));
    }
}
