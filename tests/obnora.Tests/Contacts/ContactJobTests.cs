using System.Text;
using Microsoft.EntityFrameworkCore;
using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.Contacts;

// The routes of api/contacts, api/notes and api/attachments on a contact, called with the admin's JWT.
public class ContactJobTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task A_contact_is_created_read_listed_updated_and_deleted()
    {
        var admin = await f.AdminAsync();
        // The name carries a random suffix so it cannot clash with another organization name in
        // this account, since a repeated name, in any case, is refused with 409.
        var org = await f.OrganizationAsync(admin, "Acme " + Guid.NewGuid().ToString("N")[..4]);
        var id = await f.ContactAsync(admin, "Ada", "Byron", org);
        // ContactBody sends empty team and user lists, so the contact falls to the caller, the
        // admin.
        Assert.Equal(admin.UserId, f.Db(db => db.Contacts.Find(id)!.UserId));

        var (status, one) = await admin.Client.Send(Get, $"/api/contacts/get-contact/{id}");
        Assert.Equal(200, status);
        Assert.Equal(org, one.GetProperty("data").GetProperty("organization").GetProperty("id").GetGuid());
        var (_, list) = await admin.Client.Send(Get, "/api/contacts?PageNumber=1&PageSize=10");
        // AdminAsync makes a fresh account, so its list holds only this one contact.
        Assert.Equal(["Ada"], list.GetProperty("data").GetProperty("records").Names("firstName"));
        var (_, ddl) = await admin.Client.Send(Get, "/api/contacts/ddl");
        // The dropdown name is the first and last name joined by one space.
        Assert.Equal("Ada Byron", ddl.Texts("name").Single());

        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/contacts/{id}", Crm.ContactBody("Augusta", "King", "ada@x.test", orgId: org))).Status);
        var updated = f.Db(db => db.Contacts.Find(id)!);
        Assert.Equal(("Augusta", "ada@x.test"), (updated.FirstName, updated.Email));
        // The status travels in the query string, with no body.
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/contacts/update-status?id={id}&status=false")).Status);
        Assert.False(f.Db(db => db.Contacts.Find(id)!.IsActive));

        // The display field is written straight to the DbContext with Index 1, so the PUT below
        // must both hide it and move it to 4.
        var field = f.Db(db => { var d = new ContactDisplayField { Name = "Email", UserId = admin.UserId, Index = 1 }; db.Add(d); db.SaveChanges(); return d.Id; });
        Assert.Equal(200, (await admin.Client.Send(Put, "/api/contacts/update-contact-display-fields", new[] { new { fieldId = field, isDisplayed = false, index = 4 } })).Status);
        var display = f.Db(db => db.ContactDisplayFields.Find(field)!);
        Assert.Equal((false, 4), (display.IsDisplayed, display.Index));

        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/contacts/{id}")).Status);
        // Deletion only sets IsDeleted. The row is reachable only past the query filters, which is
        // why the read below answers 404.
        Assert.True(f.Db(db => db.Contacts.IgnoreQueryFilters().First(c => c.Id == id).IsDeleted));
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/contacts/get-contact/{id}")).Status);

        // Logs of a deleted contact can still be read.
        var (_, logs) = await admin.Client.Send(Get, $"/api/contacts/get-logs/{id}");
        var texts = string.Join("|", logs.Texts("text"));
        Assert.Contains("Created new contact", texts);
        Assert.Contains("Contact updated", texts);
        Assert.Contains("Contact deleted", texts);
        // Exactly one audit row per kind. Sorting makes the check independent of write order, and
        // a second Update row from the status change would fail it.
        Assert.Equal(["Create", "Delete", "Update"], f.Db(db => db.AuditLogs.Where(a => a.EntityId == id).Select(a => a.ActionType).OrderBy(a => a).ToArray()));
    }

    [Fact]
    public async Task Attachments_of_a_contact_are_stored_downloaded_renamed_and_removed()
    {
        var admin = await f.AdminAsync();
        var id = await f.ContactAsync(admin, "Grace");
        // A random file name keeps the path pattern and the listing from matching files made by
        // other tests.
        var name = $"{Guid.NewGuid():N}.txt";
        var bytes = Encoding.UTF8.GetBytes("first version " + name);
        Assert.Equal(200, (await admin.Client.SendForm(Post, "/api/contacts/add-attachment", name, bytes, ("ContactId", id.ToString()), ("Description", "spec"))).Status);
        var attachment = f.Db(db => db.Attachments.Single(a => a.ContactId == id));
        // Stored path: folder prefix, some token, an underscore, then the uploaded name.
        Assert.Matches($"^contact-attachments/.+_{name}$", attachment.FilePath);
        var other = await f.ContactAsync(admin, "Hopper");
        // Same file name on a second contact: the listing below must still hold one entry, so
        // attachments are listed per contact.
        Assert.Equal(200, (await admin.Client.SendForm(Post, "/api/contacts/add-attachment", name, "another file"u8.ToArray(), ("ContactId", other.ToString()))).Status);

        var (_, list) = await admin.Client.Send(Get, $"/api/contacts/get-attachments/{id}");
        Assert.Equal([name], list.GetProperty("data").GetProperty("attachments").Names("fileName"));
        Assert.Equal(bytes, await admin.Client.DownloadAsync($"/api/contacts/download-attachment/{attachment.Id}"));

        var renamed = "renamed-" + name;
        // The PUT replaces both the file and its name. Type and ActionId tie the log entry to the
        // contact.
        var (status, _) = await admin.Client.SendForm(Put, $"/api/attachments/{attachment.Id}", renamed, "second"u8.ToArray(),
            ("Description", "v2"), ("Type", "Contact"), ("ActionId", id.ToString()));
        Assert.Equal(200, status);
        Assert.Equal(renamed, f.Db(db => db.Attachments.Find(attachment.Id)!.FileName));
        var (_, link) = await admin.Client.Send(Get, $"/api/contacts/download-attachment/{attachment.Id}");
        // The link is fetched after the update, so it must serve the new bytes.
        Assert.Equal("second"u8.ToArray(), await new HttpClient().GetByteArrayAsync(link.GetProperty("data").GetString()));

        // The type is lowercase here, while the PUT above sent "Contact".
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/attachments/{attachment.Id}?actionId={id}&type=contact")).Status);
        Assert.False(f.Db(db => db.Attachments.Any(a => a.Id == attachment.Id)));
        // The link taken before the delete now answers 404, so the stored file goes along with the
        // row.
        Assert.Equal(404, (int)(await new HttpClient().GetAsync(link.GetProperty("data").GetString())).StatusCode);
        var (_, logs) = await admin.Client.Send(Get, $"/api/contacts/get-logs/{id}");
        var texts = string.Join("|", logs.Texts("text"));
        Assert.Contains("Uploaded an attachment", texts);
        Assert.Contains("has updated an attachment.", texts);
        Assert.Contains("has removed an attachment.", texts);
    }

    [Fact]
    public async Task Notes_of_a_contact_are_added_listed_edited_and_deleted()
    {
        var admin = await f.AdminAsync();
        var id = await f.ContactAsync(admin, "Alan");
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/contacts/note", new { contactId = id, note = "call back" })).Status);
        var (_, notes) = await admin.Client.Send(Get, $"/api/contacts/notes/{id}");
        Assert.Equal(["call back"], notes.GetProperty("data").GetProperty("data").Names("note"));
        var noteId = f.Db(db => db.Notes.Single(n => n.ContactId == id).Id);

        // For a contact the note update takes type 1, while the delete below takes type=contact.
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/notes/{noteId}", new { note = "called", type = 1, actionId = id })).Status);
        Assert.Equal("called", f.Db(db => db.Notes.Find(noteId)!.Notes));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/notes/{noteId}?actionId={id}&type=contact")).Status);
        Assert.False(f.Db(db => db.Notes.Any(n => n.Id == noteId)));
        // With no notes left the route answers 404, not an empty list.
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/contacts/notes/{id}")).Status);
        var (_, logs) = await admin.Client.Send(Get, $"/api/contacts/get-logs/{id}");
        // Log entries come newest first.
        Assert.Equal(["Deleted a note", "Updated a note", "Added a note"], logs.Texts("text").Where(t => t.Contains("note")).ToArray());
    }

    [Fact]
    public async Task Deals_activities_and_tickets_of_a_contact_come_from_the_data()
    {
        var admin = await f.AdminAsync();
        var deal = f.Deal(admin.UserId, "Big deal");
        // add-deal-contact creates the contact and a ContactDeals row to the deal. The contact id
        // is read back through that row.
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/contacts/add-deal-contact", Crm.ContactBody("Linus", dealId: deal.Id.ToString()))).Status);
        var id = f.Db(db => db.ContactDeals.Single(cd => cd.DealId == deal.Id).ContactId);
        // No activities yet answers 404.
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/contacts/get-Activities/{id}")).Status);

        var (status, deals) = await admin.Client.Send(Get, $"/api/contacts/get-deals/{id}");
        Assert.Equal(200, status);
        Assert.Equal(["Big deal"], deals.GetProperty("data").GetProperty("data").Names("name"));
        // The activity points only at the deal, so it is found through the contact's ContactDeals
        // link.
        f.Db(db => { db.Activities.Add(new Activity { Name = "Demo", DealId = deal.Id, UserId = admin.UserId }); return db.SaveChanges(); });
        var (_, activities) = await admin.Client.Send(Get, $"/api/contacts/get-Activities/{id}");
        Assert.Equal(["Demo"], activities.GetProperty("data").GetProperty("data").Names("name"));

        // A ticket here is just another Deal row.
        var ticket = f.Deal(admin.UserId, "Ticket 7");
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/contacts/attach-ticket-to-contact?contactId={id}&ticketId={ticket.Id}")).Status);
        Assert.Equal(id, f.Db(db => db.Deals.Find(ticket.Id)!.ContactId));
        // Both deals count: one linked through ContactDeals, one through Deal.ContactId. sortBy=2
        // puts the ticket first.
        var (_, both) = await admin.Client.Send(Get, $"/api/contacts/get-deals/{id}?sortBy=2");
        Assert.Equal(["Ticket 7", "Big deal"], both.GetProperty("data").GetProperty("data").Names("name"));
        // Deleting a contact with linked deals is refused.
        Assert.Equal(409, (await admin.Client.Send(Delete, $"/api/contacts/{id}")).Status);
    }
}
