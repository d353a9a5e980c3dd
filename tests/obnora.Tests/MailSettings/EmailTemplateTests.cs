using System.Text.Json;
using static obnora.Tests.Http;

namespace obnora.Tests.MailSettings;

// EmailCategoryController, EmailTemplateController, EmailSignatureController.
public class EmailTemplateTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Email_categories_are_added_listed_read_renamed_and_deleted()
    {
        var admin = await f.AdminAsync();
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/email-category/add", new { name = "Support" })).Status);
        // AdminAsync gives a new user each call, so this admin owns exactly one category.
        var id = f.Db(db => db.EmailTemplateCategories.Single(c => c.UserId == admin.UserId).Id);
        // The search "sup" finds "Support", so the match is partial and ignores case.
        var (status, body) = await admin.Client.Send(Get, "/api/email-category/get-categories?PageNumber=1&PageSize=5&search=sup");
        Assert.Equal((200, "Support"), (status, body.GetProperty("data").GetProperty("pagedData")[0].GetProperty("name").GetString()));
        Assert.Equal(id, (await admin.Client.Send(Get, "/api/email-category/get-categories-DDL")).Body.GetProperty("data")[0].GetProperty("id").GetGuid());
        Assert.Equal("Support", (await admin.Client.Send(Get, $"/api/email-category/{id}")).Body.GetProperty("data").GetProperty("name").GetString());
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/email-category/update/{id}", new { name = "Billing" })).Status);
        Assert.Equal("Billing", f.Db(db => db.EmailTemplateCategories.Single(c => c.Id == id).Name));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/email-category/delete/{id}")).Status);
        // After a delete, reading the category answers 404.
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/email-category/{id}")).Status);
    }

    [Fact]
    public async Task Email_templates_are_added_listed_read_updated_ordered_and_deleted()
    {
        var admin = await f.AdminAsync();
        await admin.Client.Send(Post, "/api/email-category/add", new { name = "Replies" });
        var category = f.Db(db => db.EmailTemplateCategories.Single(c => c.UserId == admin.UserId).Id);
        var dto = new { name = "Thanks", subject = "Thank you", body = "<p>Thanks</p>", accessType = 0, templateCategoryId = category };
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/email-template/add", dto)).Status);
        var id = f.Db(db => db.EmailTemplates.Single(t => t.UserId == admin.UserId).Id);
        var (status, body) = await admin.Client.Send(Get, "/api/email-template/get-templates?PageNumber=1&PageSize=10");
        // The page sits under "date", and each row names its category.
        Assert.Equal((200, "Replies"), (status, body.GetProperty("data").GetProperty("date")[0].GetProperty("category").GetString()));
        Assert.Equal("Thank you", (await admin.Client.Send(Get, $"/api/email-template/{id}")).Body.GetProperty("data").GetProperty("subject").GetString());
        // The ddl groups templates under their category.
        Assert.Equal("Thanks", (await admin.Client.Send(Get, "/api/email-template/ddl")).Body.GetProperty("data")[0].GetProperty("templates")[0].GetProperty("name").GetString());
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/email-template/update/{id}", dto with { body = "<p>Much obliged</p>" })).Status);
        Assert.Equal("<p>Much obliged</p>", f.Db(db => db.EmailTemplates.Single(t => t.Id == id).Body));
        // The index goes in the query string with no body. It is stored per user, not on the
        // template.
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/email-template/update-email-template-index?templateId={id}&index=4")).Status);
        Assert.Equal(4, f.Db(db => db.UserEmailTemplateSettings.Single(s => s.EmailTemplateId == id && s.UserId == admin.UserId).Index));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/email-template/delete/{id}")).Status);
        Assert.False(f.Db(db => db.EmailTemplates.Any(t => t.Id == id)));
    }

    [Fact]
    public async Task Signatures_are_added_per_mail_account_listed_read_updated_and_deleted()
    {
        var admin = await f.AdminAsync();
        var sales = Seed.MailAccount(f, admin.UserId, "sales@obnora.test");
        var help = Seed.MailAccount(f, admin.UserId, "help@obnora.test");
        // This account belongs to another admin and must not show in the first admin's list.
        Seed.MailAccount(f, (await f.AdminAsync()).UserId, "other@obnora.test");
        var (status, ddl) = await admin.Client.Send(Get, "/api/email-signature/get-email-signature-ddl");
        Assert.Equal(200, status);
        // Only the caller's accounts are listed, sorted by address, so help comes before sales.
        Assert.Equal(["help@obnora.test", "sales@obnora.test"], ddl.GetProperty("data").EnumerateArray().Select(e => e.GetProperty("userEmail").GetString()!));

        Assert.Equal(200, (await admin.Client.Send(Post, "/api/email-signature/add", new { emailId = sales, name = "Sales", signature = "<b>Sales team</b>" })).Status);
        // Only one signature is allowed per mail account; a second one answers 409.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/email-signature/add", new { emailId = sales, name = "Again", signature = "x" })).Status);
        var id = f.Db(db => db.EmailSignatures.Single(s => s.EmailId == sales).Id);
        // Entry 1 is sales because of the sort by address.
        Assert.True((await admin.Client.Send(Get, "/api/email-signature/get-email-signature-ddl")).Body.GetProperty("data")[1].GetProperty("hasSignature").GetBoolean());
        var list = (await admin.Client.Send(Get, "/api/email-signature/get-signatures?PageNumber=1&PageSize=5&search=sales")).Body.GetProperty("data");
        Assert.Equal((1, "sales@obnora.test"), (list.GetProperty("totalRecords").GetInt32(), list.GetProperty("pagedData")[0].GetProperty("email").GetString()));
        Assert.Equal("Sales", (await admin.Client.Send(Get, $"/api/email-signature/{id}")).Body.GetProperty("data").GetProperty("name").GetString());
        Assert.Equal("<b>Sales team</b>", (await admin.Client.Send(Get, $"/api/email-signature/get-signature-by-email-ddl/{sales}")).Body.GetProperty("data").GetProperty("signature").GetString());
        // An account with no signature answers 404, not an empty result.
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/email-signature/get-signature-by-email-ddl/{help}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/email-signature/update/{id}", new { name = "Sales", signature = "Regards" })).Status);
        Assert.Equal("Regards", f.Db(db => db.EmailSignatures.Single(s => s.Id == id).Signature));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/email-signature/delete/{id}")).Status);
        Assert.False(f.Db(db => db.EmailSignatures.Any(s => s.Id == id)));
    }
}
