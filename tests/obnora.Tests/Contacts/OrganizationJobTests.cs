/*
 * Drives api/organizations and its related notes, attachments and ticket routes, plus api/search,
 * over HTTP against a fresh admin account. It checks what is stored with f.Db. Each test creates
 * its own organizations, contacts and deals through factory helpers, then checks both responses
 * and stored rows. Tests cover the full create, read, update and delete cycle with its logs, logo
 * serving, attachments and notes, and the deals, activities and tickets linked to an organization.
 * They also cover isolation between accounts and search by part of a name.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.Contacts;

// The routes of api/organizations, api/notes and api/attachments on an organization, and api/search.
public class OrganizationJobTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task An_organization_is_created_read_listed_updated_and_deleted()
    {
        var admin = await f.AdminAsync();
        var id = await f.OrganizationAsync(admin, "Initech");
        var contact = await f.ContactAsync(admin, "Peter", "Gibbons", id);

        var (status, one) = await admin.Client.Send(Get, $"/api/organizations/get-organization/{id}");
        Assert.Equal(200, status);
        // The contact's first and last names come back joined into one name.
        Assert.Equal("Peter Gibbons", one.GetProperty("data").GetProperty("contacts")[0].GetProperty("name").GetString());
        var (_, list) = await admin.Client.Send(Get, "/api/organizations?PageNumber=1&PageSize=10");
        Assert.Equal(["Initech"], list.GetProperty("data").GetProperty("organizations").Names("organizationName"));
        var (_, ddl) = await admin.Client.Send(Get, "/api/organizations/ddl");
        Assert.Equal(["Initech"], ddl.Texts("name"));
        var (_, contacts) = await admin.Client.Send(Get, $"/api/organizations/get-contacts/{id}");
        Assert.Equal(["Peter"], contacts.GetProperty("data").GetProperty("data").Names("firstName"));

        // A multipart form carries the logo file together with the fields to update.
        var (updated, updateBody) = await admin.Client.SendForm(Put, $"/api/organizations/{id}", "logo.png", "png"u8.ToArray(),
            ("organizationName", "Initrode"), ("email", "info@initrode.test"), ("city", "Austin"));
        Assert.True(updated == 200, updateBody.ToString());
        var org = f.Db(db => db.Organizations.Find(id)!);
        Assert.Equal(("Initrode", "Austin"), (org.Name, org.City));
        // The stored Logo value ends with the uploaded file name.
        Assert.EndsWith("logo.png", org.Logo);

        // The display field is inserted directly, and its id is returned for the update call.
        var field = f.Db(db => { var d = new OrganizationDisplayField { Name = "Website", UserId = admin.UserId, Index = 1 }; db.Add(d); db.SaveChanges(); return d.Id; });
        Assert.Equal(200, (await admin.Client.Send(Put, "/api/organizations/update-organization-display-fields", new[] { new { fieldId = field, isDisplayed = false, index = 2 } })).Status);
        Assert.False(f.Db(db => db.OrganizationDisplayFields.Find(field)!.IsDisplayed));

        // Deleting fails with 409 while a contact still belongs to the organization, and succeeds
        // once that contact is deleted.
        Assert.Equal(409, (await admin.Client.Send(Delete, $"/api/organizations/{id}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/contacts/{contact}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/organizations/{id}")).Status);
        // The query filter hides deleted organizations, so IgnoreQueryFilters is needed to see the
        // row, which remains with IsDeleted set.
        Assert.True(f.Db(db => db.Organizations.IgnoreQueryFilters().First(o => o.Id == id).IsDeleted));

        // The logs can still be read after the organization is deleted.
        var (_, logs) = await admin.Client.Send(Get, $"/api/organizations/get-logs/{id}");
        var texts = string.Join("|", logs.Texts("text"));
        Assert.Contains("Created new organization", texts);
        Assert.Contains("Organization updated", texts);
        Assert.Contains("Organization deleted", texts);
        // Exactly one audit entry for each action, sorted alphabetically.
        Assert.Equal(["Create", "Delete", "Update"], f.Db(db => db.AuditLogs.Where(a => a.EntityId == id).Select(a => a.ActionType).OrderBy(a => a).ToArray()));
    }

    [Fact]
    public async Task An_organizations_logo_link_serves_the_logo()
    {
        var admin = await f.AdminAsync();
        var id = await f.OrganizationAsync(admin, "Globex");
        // The logo bytes include the id, so the download can match only this organization's logo.
        var logo = Encoding.UTF8.GetBytes("logo of " + id);
        Assert.Equal(200, (await admin.Client.SendForm(Put, $"/api/organizations/{id}", "logo.png", logo, ("organizationName", "Globex"), ("email", "info@globex.test"))).Status);
        var (_, list) = await admin.Client.Send(Get, "/api/organizations?PageNumber=1&PageSize=10");
        var link = list.GetProperty("data").GetProperty("organizations")[0].GetProperty("logo").GetString()!;
        // A fresh HttpClient sends no credentials, so the logo link must serve the file without
        // signing in.
        using var plain = new HttpClient();
        Assert.Equal(logo, await plain.GetByteArrayAsync(link));
    }

    [Fact]
    public async Task Attachments_and_notes_of_an_organization()
    {
        var admin = await f.AdminAsync();
        var id = await f.OrganizationAsync(admin, "Hooli");
        // A random file name keeps the stored path and the listing unique to this test.
        var name = $"{Guid.NewGuid():N}.txt";
        var bytes = Encoding.UTF8.GetBytes("org file " + name);
        Assert.Equal(200, (await admin.Client.SendForm(Post, "/api/organizations/add-attachment", name, bytes, ("OrganizationId", id.ToString()))).Status);
        var attachment = f.Db(db => db.Attachments.Single(a => a.OrganizationId == id));
        // The file is stored under organization-attachments/, with something and an underscore
        // before the original name.
        Assert.Matches($"^organization-attachments/.+_{name}$", attachment.FilePath);
        var (_, list) = await admin.Client.Send(Get, $"/api/organizations/get-attachments/{id}");
        Assert.Equal([name], list.GetProperty("data").GetProperty("data").Names("fileName"));
        Assert.Equal(bytes, await admin.Client.DownloadAsync($"/api/organizations/download-attachment/{attachment.Id}"));
        // actionId passes the organization id along with the attachment to delete.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/attachments/{attachment.Id}?actionId={id}")).Status);
        Assert.False(f.Db(db => db.Attachments.Any(a => a.Id == attachment.Id)));

        Assert.Equal(200, (await admin.Client.Send(Post, "/api/organizations/note", new { organizationId = id, note = "renewal due" })).Status);
        var (_, notes) = await admin.Client.Send(Get, $"/api/organizations/notes/{id}");
        Assert.Equal(["renewal due"], notes.GetProperty("data").GetProperty("data").Names("note"));
        var noteId = f.Db(db => db.Notes.Single(n => n.OrganizationId == id).Id);
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/notes/{noteId}", new { note = "renewed", type = 0, actionId = id })).Status);
        Assert.Equal("renewed", f.Db(db => db.Notes.Find(noteId)!.Notes));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/notes/{noteId}?actionId={id}")).Status);
        Assert.False(f.Db(db => db.Notes.Any(n => n.Id == noteId)));

        var (_, logs) = await admin.Client.Send(Get, $"/api/organizations/get-logs/{id}");
        // Entries containing "<div>" are dropped, and the removal entry is cut to start at "has".
        // Newest comes first, so the attachment removal is last.
        Assert.Equal(["Deleted a note", "Updated a note", "Added a note", "has removed an attachment."], logs.Texts("text").Where(t => !t.Contains("<div>")).Select(t => t.Contains("removed") ? t[t.IndexOf("has")..] : t).ToArray());
    }

    [Fact]
    public async Task Deals_activities_and_tickets_of_an_organization_come_from_the_data()
    {
        var admin = await f.AdminAsync();
        var id = await f.OrganizationAsync(admin, "Pied Piper");
        var contact = await f.ContactAsync(admin, "Richard", orgId: id);
        // An organization with no deals answers 404.
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/organizations/get-deals?organizationId={id}")).Status);
        var deal = f.Deal(admin.UserId, "Compression", organizationId: id);
        // The deal is given a ClosingDate through a separate save.
        f.Db(db => { db.Deals.Find(deal.Id)!.ClosingDate = DateTime.UtcNow; return db.SaveChanges(); });
        // The contact is linked to the deal and an activity is attached to it, so the organization
        // reaches both through the deal.
        f.Db(db => { db.ContactDeals.Add(new ContactDeal { ContactId = contact, DealId = deal.Id }); db.Activities.Add(new Activity { Name = "Pitch", DealId = deal.Id, UserId = admin.UserId }); return db.SaveChanges(); });

        var (status, deals) = await admin.Client.Send(Get, $"/api/organizations/get-deals?organizationId={id}");
        Assert.Equal(200, status);
        Assert.Equal(["Compression"], deals.GetProperty("data").GetProperty("data").Names("name"));
        var (_, activities) = await admin.Client.Send(Get, $"/api/organizations/get-activities/{id}");
        Assert.True(activities.GetProperty("statusCode").GetInt32() == 200, activities.ToString());
        Assert.Equal(["Pitch"], activities.GetProperty("data").GetProperty("items").Names("name"));
        var (_, org) = await admin.Client.Send(Get, $"/api/organizations/get-organization/{id}");
        Assert.Equal(1, org.GetProperty("data").GetProperty("pipelines").EnumerateArray().Single().GetProperty("dealsCount").GetInt32());
        // With its Amount cleared, the deal must not break the activities route.
        f.Db(db => { db.Deals.Find(deal.Id)!.Amount = null; return db.SaveChanges(); });
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/organizations/get-activities/{id}")).Status);

        // This deal has no organization until the attach call sets one.
        var ticket = f.Deal(admin.UserId, "Ticket 9");
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/organizations/attach-ticket-to-organization?organizationId={id}&ticketId={ticket.Id}")).Status);
        Assert.Equal(id, f.Db(db => db.Deals.Find(ticket.Id)!.OrganizationId));
        // An unknown ticket id answers 404.
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/organizations/attach-ticket-to-organization?organizationId={id}&ticketId={Guid.NewGuid()}")).Status);
    }

    [Fact]
    public async Task An_organizations_contacts_activities_and_tickets_stay_in_its_account_and_show_local_times()
    {
        var admin = await f.AdminAsync();
        var other = await f.AdminAsync();
        var id = await f.OrganizationAsync(admin, "Hooli");
        var contact = await f.ContactAsync(admin, "Gavin", orgId: id);
        var deal = f.Deal(admin.UserId, "Nucleus", organizationId: id);
        // Both Date and CreatedAt are set to 08:00 UTC.
        var at = new DateTime(2026, 1, 10, 8, 0, 0, DateTimeKind.Utc);
        f.Db(db => { db.ContactDeals.Add(new ContactDeal { ContactId = contact, DealId = deal.Id }); db.Activities.Add(new Activity { Name = "Demo", DealId = deal.Id, UserId = admin.UserId, Date = at, CreatedAt = at }); return db.SaveChanges(); });

        var (_, activities) = await admin.Client.Send(Get, $"/api/organizations/get-activities/{id}");
        var item = activities.GetProperty("data").GetProperty("items")[0];
        // date shows only the day. createdAt shows 03:00, five hours before the stored 08:00 UTC.
        Assert.Equal("10 January, 2026", item.GetProperty("date").GetString());
        Assert.Equal("10 January, 2026 - 03:00:00", item.GetProperty("createdAt").GetString());

        Assert.Equal(404, (await other.Client.Send(Get, $"/api/organizations/get-contacts/{id}")).Status);
        Assert.Equal(404, (await other.Client.Send(Get, $"/api/organizations/get-activities/{id}")).Status);
        // Every record carries the text "Nucleus", so any leak to the other account shows up in
        // the response body.
        f.Db(db => { db.AddRange(new Note { Notes = "Nucleus", UserId = admin.UserId, OrganizationId = id }, new OrganizationLog { Text = "Nucleus", UserId = admin.UserId, OrganizationId = id }, new Attachment { FileName = "Nucleus.pdf", UserId = admin.UserId, OrganizationId = id }); return db.SaveChanges(); });
        foreach (var url in new[] { $"get-deals?organizationId={id}", $"notes/{id}", $"get-logs/{id}", $"get-attachments/{id}" })
            Assert.DoesNotContain("Nucleus", (await other.Client.Send(Get, "/api/organizations/" + url)).Body.ToString());
        var theirs = f.Deal(other.UserId, "Their ticket");
        // Attaching fails from both sides: the admin cannot take the other account's ticket, and
        // the other account cannot reach the admin's organization. The ticket's OrganizationId
        // stays null.
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/organizations/attach-ticket-to-organization?organizationId={id}&ticketId={theirs.Id}")).Status);
        Assert.Equal(404, (await other.Client.Send(Get, $"/api/organizations/attach-ticket-to-organization?organizationId={id}&ticketId={theirs.Id}")).Status);
        Assert.Null(f.Db(db => db.Deals.Find(theirs.Id)!.OrganizationId));
    }

    [Fact]
    public async Task Global_search_finds_contacts_and_organizations_by_part_of_the_name()
    {
        var admin = await f.AdminAsync();
        await f.OrganizationAsync(admin, "Zyxwa Corp");
        await f.ContactAsync(admin, "Zyxwanda", "Smith");
        await f.ContactAsync(admin, "Other");
        // Matching ignores case: "ZYXWA" finds "Zyxwa" and "Zyxwanda".
        var (status, body) = await admin.Client.Send(Get, "/api/search?searchTerm=ZYXWA&filter=All");
        Assert.Equal(200, status);
        // Organizations come before contacts, and each result is tagged with its type.
        Assert.Equal(["organizations:Zyxwa Corp", "contacts:Zyxwanda Smith"], body.GetProperty("data").EnumerateArray().Select(x => x.GetProperty("type").GetString() + ":" + x.GetProperty("name").GetString()).ToArray());
        var (_, contacts) = await admin.Client.Send(Get, "/api/search?searchTerm=wanda&filter=Contact");
        Assert.Equal(["Zyxwanda Smith"], contacts.Texts("name"));
        // With no searchTerm, every contact is listed. A contact with no last name appears as its
        // first name followed by a space.
        var (_, every) = await admin.Client.Send(Get, "/api/search?filter=Contact");
        Assert.Equal(["Other ", "Zyxwanda Smith"], every.Texts("name").Order());
        // A term that matches nothing answers 404.
        Assert.Equal(404, (await admin.Client.Send(Get, "/api/search?searchTerm=nomatch&filter=All")).Status);
    }
}
