using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.ProductsActivities;

// The rules of the product jobs: required custom fields, account scope and what a member sees.
public class ProductRulesTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    const string P = "/api/sales/products";

    [Fact]
    public async Task A_required_custom_field_must_be_given_and_is_kept_with_the_product()
    {
        var admin = await f.AdminAsync();
        var serial = new CustomFieldProduct { UserId = admin.UserId, FieldName = "Serial", IsRequired = true, IsUsed = true };
        f.Db(db => { db.CustomFieldProducts.Add(serial); return db.SaveChanges(); });
        // The required field is missing: the answer is 400 with an error keyed by the field name,
        // and nothing is saved.
        var (status, body) = await admin.Client.Send(Post, P, new { name = "Lamp" });
        Assert.Equal(400, status);
        Assert.True(body.GetProperty("errors").TryGetProperty("Serial", out _));
        Assert.False(f.Db(db => db.Products.Any(p => p.UserId == admin.UserId)));
        Assert.Equal(200, (await admin.Client.Send(Post, P, new { name = "Lamp", customFields = new[] { new { fieldId = serial.Id, fieldValue = "SN-9" } } })).Status);
        var id = f.Db(db => db.Products.First(p => p.UserId == admin.UserId).Id);
        var field = (await admin.Client.Send(Get, $"{P}/{id}")).Data().GetProperty("customField")[0];
        Assert.Equal(("Serial", "SN-9"), (field.GetProperty("fieldName").GetString(), field.GetProperty("fieldValue").GetString()));
    }

    [Fact]
    public async Task Products_stay_in_their_account_and_a_member_lists_only_its_own()
    {
        var admin = await f.AdminAsync();
        var member = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, null));
        await admin.Client.Send(Post, P, new { name = "Admin's" });
        await member.Client.Send(Post, P, new { name = "Member's" });
        // The member's product is stored under the admin's account id, so both are found here.
        var ids = f.Db(db => db.Products.Where(p => p.UserId == admin.UserId).ToDictionary(p => p.Name!, p => p.Id));
        Assert.Equal(2, ids.Count);

        string[] Names(System.Text.Json.JsonElement d) => d.GetProperty("data").EnumerateArray().Select(p => p.GetProperty("name").GetString()!).Order().ToArray();
        Assert.Equal(["Admin's", "Member's"], Names((await admin.Client.Send(Get, P)).Data()));
        Assert.Equal(["Member's"], Names((await member.Client.Send(Get, P)).Data()));

        var other = await f.AdminAsync();
        // A fresh account has no products, and an empty list answers 404.
        Assert.Equal(404, (await other.Client.Send(Get, P)).Status);
        Assert.Equal(404, (await other.Client.Send(Get, $"{P}/{ids["Admin's"]}")).Status);
        Assert.Equal(404, (await other.Client.Send(Put, $"{P}/update-name/{ids["Admin's"]}?productName=Taken")).Status);
        Assert.Equal(404, (await other.Client.Send(Delete, $"{P}/{ids["Admin's"]}")).Status);
        // Search answers an empty array rather than 404.
        Assert.Empty((await other.Client.Send(Get, $"{P}/search-product?query=admin")).Data().EnumerateArray());
        // The refused rename left the name as it was.
        Assert.Equal("Admin's", f.Db(db => db.Products.First(p => p.Id == ids["Admin's"]).Name));
    }
}
