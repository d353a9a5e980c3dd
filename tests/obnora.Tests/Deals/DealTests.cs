/*
 * Integration tests that drive the deal routes over HTTP through the shared ObnoraFactory fixture,
 * then check the stored rows through f.Db. NewDesk builds a fresh admin and a three-board
 * pipeline. NewDeal posts a deal onto one of those boards and reads its id back from the database.
 * Each test makes its own desk, so counts such as "three deals on Open" are not disturbed by deals
 * from other tests. The tests cover creating, listing, moving, reordering, updating, tagging,
 * attaching contacts and organizations, changing owners, closing and reopening, asserting both
 * status codes and database state.
 */
using System.Text.Json;
using static obnora.Tests.Http;

namespace obnora.Tests.Deals;

// DealController and CloseDealController.
public class DealTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Open, Doing and Closed are the board ids in index order, 0, 1 and 2, as returned by
    /// PipelineTests.Boards.
    /// </summary>
    public record Desk(Signed Admin, Guid Pipeline, Guid Open, Guid Doing, Guid Closed);

    public static async Task<Desk> NewDesk(ObnoraFactory f)
    {
        // A new admin per desk keeps each test's data apart, since the lookups below filter by the
        // admin's UserId.
        var admin = await f.AdminAsync();
        // Five hex characters of a new Guid make the pipeline name differ between desks, because
        // the pipelines POST answers 409 for a name the same admin already used.
        var id = await PipelineTests.NewPipeline(f, admin, "Desk " + Guid.NewGuid().ToString("N")[..5], "Open", "Doing", "Closed");
        // Boards skips deleted boards and sorts by Index, so b[0], b[1] and b[2] line up with
        // "Open", "Doing" and "Closed" as passed.
        var b = PipelineTests.Boards(f, id);
        return new Desk(admin, id, b[0], b[1], b[2]);
    }

    /// <summary>
    /// Creates a deal on the given board, or on the desk's Open board when board is null, and
    /// returns its id.
    /// </summary>
    public static async Task<Guid> NewDeal(ObnoraFactory f, Desk desk, string name, Guid? board = null)
    {
        // Every list field is sent empty, so the deal starts with no teams, users, contacts or
        // tags; the first test reads priority 1 back as High.
        var (status, body) = await desk.Admin.Client.Send(Post, "/api/deals", new { name, boardId = board ?? desk.Open, description = "d", amount = 10.5, priority = 1, teamIds = new Guid[0], userIds = new Guid[0], contactIds = new Guid[0], tags = new object[0] });
        // Passing the body as the message shows the server's answer when creation fails.
        Assert.True(status == 200, body.ToString());
        // The id is read from the database by name and owner rather than from the response, so a
        // name must be unique per admin or Single throws.
        return f.Db(db => db.Deals.Single(d => d.Name == name && d.UserId == desk.Admin.UserId).Id);
    }

    /// <summary>
    /// A single deal lifecycle where later steps build on earlier ones, for example the indexes set
    /// by the position call.
    /// </summary>
    [Fact]
    public async Task Deals_are_created_listed_moved_updated_tagged_and_deleted()
    {
        var desk = await NewDesk(f);
        var c = desk.Admin.Client;
        var a = await NewDeal(f, desk, "Printer jam");
        var b = await NewDeal(f, desk, "VPN down");
        var d = await NewDeal(f, desk, "Spam");
        var deal = f.Db(db => db.Deals.Single(x => x.Id == a));
        // The first deal on a board gets Index 0, priority 1 from NewDeal is stored as High, and
        // the amount keeps its fraction, 10.5.
        Assert.Equal((0, obnora.Utils.Enums.TicketPriorityStatusEnum.High, 10.5), (deal.Index, deal.TicketPriority, deal.Amount!.Value));
        // Creating a deal also fills TicketId.
        Assert.NotNull(deal.TicketId);

        var (status, body) = await c.Send(Get, $"/api/deals?piplelineId={desk.Pipeline}");
        // All three deals made above come back for the desk's pipeline.
        Assert.Equal((200, 3), (status, body.GetProperty("data").GetArrayLength()));
        (status, body) = await c.Send(Get, $"/api/deals/{a}?piplelineId={desk.Pipeline}");
        Assert.Equal((200, "Printer jam"), (status, body.GetProperty("data").GetProperty("name").GetString()));
        (status, body) = await c.Send(Get, $"/api/deals/get-deals-by-board/{desk.Open}?pageNumber=1&pageSize=2&pipelineId={desk.Pipeline}");
        Assert.Equal(200, status);
        // With pageSize 2, count is 3 (every deal on Open) while the page holds only 2 deals, so
        // count is a total and not the page length.
        Assert.Equal((3, 2), (body.GetProperty("data").GetProperty("count").GetInt32(), body.GetProperty("data").GetProperty("data").GetArrayLength()));

        // the pipeline's board view: boards with their deal counts (grid) or a page of deals (table)
        var view = $"/api/pipelines/{desk.Pipeline}?searchQuery=a&workMode=Default&pipelineDealSearchFilterBy=None&pageNumber=1&pageSize=2";
        (status, body) = await c.Send(Get, view + "&displayType=grid");
        var grid = body.GetProperty("data").GetProperty("responseGrid").GetProperty("boards");
        // Grid mode returns all 3 boards, and the first one, Open at index 0, reports its 3 deals.
        Assert.Equal((200, 3, 3), (status, grid.GetArrayLength(), grid[0].GetProperty("dealCount").GetInt32()));
        (status, body) = await c.Send(Get, view + "&displayType=table");
        // Table mode pages the deals: 2 rows for pageSize 2, with totalCount 3.
        Assert.Equal((200, 2, 3), (status, body.GetProperty("data").GetProperty("responseTable").GetArrayLength(), body.GetProperty("data").GetProperty("paginationData").GetProperty("totalCount").GetInt32()));
        // An unknown displayType carries 409 in the body's statusCode field; the assert reads that
        // field, not the HTTP status.
        Assert.Equal(409, (await c.Send(Get, view + "&displayType=list")).Body.GetProperty("statusCode").GetInt32());

        // Moving b to Doing changes its BoardId and writes a deal log whose text contains "Status
        // changed from".
        Assert.Equal(200, (await c.Send(Put, "/api/deals/move-to-board", new { dealId = b, boardId = desk.Doing, pipelineId = desk.Pipeline })).Status);
        Assert.Equal(desk.Doing, f.Db(db => db.Deals.Single(x => x.Id == b).BoardId));
        Assert.Contains("Status changed from", f.Db(db => string.Join(" ", db.DealLogs.Where(l => l.DealId == b).Select(l => l.Text))));

        // The position route takes the full order of each board. Listing d before a on Open
        // reverses their creation order, so d gets index 0 and a gets 1. The route answers 204
        // with no body.
        Assert.Equal(204, (await c.Send(Put, $"/api/deals/{desk.Pipeline}/position", new
        {
            pipelinesId = desk.Pipeline,
            boards = new object[] { new { boardId = desk.Open, deals = new[] { new { dealId = d }, new { dealId = a } } }, new { boardId = desk.Doing, deals = new[] { new { dealId = b } } } }
        })).Status);
        Assert.Equal((0, 1), f.Db(db => (db.Deals.Single(x => x.Id == d).Index, db.Deals.Single(x => x.Id == a).Index)));

        (status, body) = await c.Send(Put, $"/api/deals/{a}", new { name = "Printer jam (2nd floor)", boardId = desk.Open, description = "paper", amount = 20, teamIds = new Guid[0], userIds = new Guid[0], contactIds = new Guid[0], tags = new object[0] });
        Assert.True(status == 200, body.ToString());
        Assert.Equal("Printer jam (2nd floor)", f.Db(db => db.Deals.Single(x => x.Id == a).Name));

        // The deal id and the new closing date-time travel in the query string, and only the
        // stored year is compared afterwards.
        Assert.Equal(200, (await c.Send(Put, $"/api/deals/update-date?dealId={a}&datetime=2030-01-02T10:00:00")).Status);
        Assert.Equal(2030, f.Db(db => db.Deals.Single(x => x.Id == a).ClosingDate!.Value.Year));

        Assert.Equal(200, (await c.Send(Post, "/api/deals/add-tag", new { dealId = a, tagName = "hardware" })).Status);
        // The same tag name added twice: the first call gives 200, the second 409, and a DealTags
        // row links a to that tag.
        Assert.Equal(409, (await c.Send(Post, "/api/deals/add-tag", new { dealId = a, tagName = "hardware" })).Status);
        Assert.True(f.Db(db => db.DealTags.Any(t => t.DealId == a && t.Tag!.Name == "hardware")));

        // An empty display-field list is accepted.
        Assert.Equal(200, (await c.Send(Put, "/api/deals/update-deal-display-fields", new object[0])).Status);

        // Taking ownership adds a DealUsers row for the admin on deal a.
        Assert.Equal(200, (await c.Send(Put, "/api/deals/update-deal-take-ownership", new { dealId = a, userId = desk.Admin.UserId, ownershipTakenAt = 0 })).Status);
        Assert.True(f.Db(db => db.DealUsers.Any(u => u.DealId == a && u.UserId == desk.Admin.UserId)));

        // Once deleted, the deal no longer appears in db.Deals, and deleting the same id again
        // gives 404.
        Assert.Equal(200, (await c.Send(Delete, $"/api/deals/{d}")).Status);
        Assert.False(f.Db(db => db.Deals.Any(x => x.Id == d)));
        Assert.Equal(404, (await c.Send(Delete, $"/api/deals/{d}")).Status);
    }

    /// <summary>
    /// Contacts and organizations are written straight to the database, then picked and attached
    /// through the deal routes.
    /// </summary>
    [Fact]
    public async Task Contacts_and_organizations_are_picked_and_attached_to_a_ticket()
    {
        var desk = await NewDesk(f);
        var c = desk.Admin.Client;
        var a = await NewDeal(f, desk, "Invoice");
        var org = new obnora.Models.Organization { Name = "Acme", UserId = desk.Admin.UserId };
        var contact = new obnora.Models.Contact { FirstName = "Grace", LastName = "Hopper", Email = "grace@acme.test", UserId = desk.Admin.UserId, Organization = org };
        // Adding the contact also inserts its Organization through the navigation property, so one
        // SaveChanges assigns both ids used below.
        f.Db(db => { db.Contacts.Add(contact); return db.SaveChanges(); });

        // Ids go as strings here. The contact list filtered by organization names the contact as
        // first and last name joined by a space.
        var (status, body) = await c.Send(Post, "/api/deals/contact-list", new { ticketId = a.ToString(), organizationId = org.Id.ToString() });
        Assert.Equal((200, "Grace Hopper"), (status, body.GetProperty("data")[0].GetProperty("name").GetString()));
        (status, body) = await c.Send(Post, "/api/deals/organization-list", new { ticketId = a.ToString() });
        Assert.Equal((200, "Acme"), (status, body.GetProperty("data")[0].GetProperty("name").GetString()));
        // organizationId is sent as an empty string when only the contact is attached.
        Assert.Equal(200, (await c.Send(Post, "/api/deals/add-contact-with-ticket", new { ticketId = a, contactId = contact.Id.ToString(), organizationId = "" })).Status);
        Assert.Equal(200, (await c.Send(Post, "/api/deals/add-organization-with-ticket", new { ticketId = a, organizationId = org.Id.ToString() })).Status);
        // Both attach calls set the foreign keys on the deal row itself.
        Assert.Equal((contact.Id, org.Id), f.Db(db => (db.Deals.Single(x => x.Id == a).ContactId, db.Deals.Single(x => x.Id == a).OrganizationId))!);
        // A contact id that does not exist gives 404.
        Assert.Equal(404, (await c.Send(Post, "/api/deals/add-contact-with-ticket", new { ticketId = a, contactId = Guid.NewGuid().ToString(), organizationId = "" })).Status);

        (status, body) = await c.Send(Put, $"/api/deals/update-ticket-details/{a}", new { boardId = desk.Doing, phoneNumber = "5551234", countryCode = "US", priority = 2 });
        Assert.True(status is 200 or 204, body.ToString());
        Assert.Equal("5551234", f.Db(db => db.Deals.Single(x => x.Id == a).PhoneNumber));
    }

    // the log of a ticket's details update names the old priority and the new one
    [Fact]
    public async Task Ticket_details_update_logs_the_old_priority()
    {
        var desk = await NewDesk(f);
        var a = await NewDeal(f, desk, "Priority");
        // Priority 3 replaces the High set by NewDeal, and the log should name High as the old
        // value.
        var (status, body) = await desk.Admin.Client.Send(Put, $"/api/deals/update-ticket-details/{a}", new { boardId = desk.Open, priority = 3 });
        Assert.True(status is 200 or 204, body.ToString());
        // The log text is HTML, so the check matches the span markup around the old priority name.
        Assert.Contains("changed from</span> &nbsp;<span style='font-weight: 500;'>High</span>", f.Db(db => string.Join(" ", db.DealLogs.Where(l => l.DealId == a).Select(l => l.Text))));
    }

    // the log of a ticket's details update names the new owners: the teams given, or each user given once; another account's ticket is not found
    [Fact]
    public async Task Ticket_details_update_logs_the_new_owners()
    {
        var desk = await NewDesk(f);
        var c = desk.Admin.Client;
        var a = await NewDeal(f, desk, "Owners");
        var b = await NewDeal(f, desk, "Other owners");
        // The team is saved directly under the admin so that its id can be given as an owner.
        var team = new obnora.Models.Team { Name = "Field", UserId = desk.Admin.UserId };
        f.Db(db => { db.Teams.Add(team); return db.SaveChanges(); });
        // to holds the markup that comes just before each new owner's name in the log text.
        var to = "to</span><span style='font-weight: 500;'>";
        // With ownerType Teams, the log names the team given.
        Assert.Equal(200, (await c.Send(Put, $"/api/deals/update-ticket-details/{a}", new { boardId = desk.Open, ownerType = "Teams", ticketOwners = new[] { team.Id } })).Status);
        Assert.Contains(to + "Field</span>", f.Db(db => string.Join(" ", db.DealLogs.Where(l => l.DealId == a).Select(l => l.Text))));

        var name = f.Db(db => db.Users.Single(u => u.Id == desk.Admin.UserId).Name);
        // Deal b gets the same user first, so the later update on a runs while that user already
        // owns another deal, and a's log must still name the user.
        Assert.Equal(200, (await c.Send(Put, $"/api/deals/update-ticket-details/{b}", new { boardId = desk.Open, ownerType = "Users", ticketOwners = new[] { desk.Admin.UserId } })).Status);
        Assert.Equal(200, (await c.Send(Put, $"/api/deals/update-ticket-details/{a}", new { boardId = desk.Open, ownerType = "Users", ticketOwners = new[] { desk.Admin.UserId } })).Status);
        Assert.Contains(to + name + "</span>", f.Db(db => string.Join(" ", db.DealLogs.Where(l => l.DealId == a).Select(l => l.Text))));
        var other = await f.AdminAsync();
        // A second admin gets 404 for a deal that belongs to the first admin.
        Assert.Equal(404, (await other.Client.Send(Put, $"/api/deals/update-ticket-details/{a}", new { boardId = desk.Open, ownerType = "Users", ticketOwners = new[] { other.UserId } })).Status);
    }

    // the group C routes that read or attach deals answer with the deals made here
    [Fact]
    public async Task Contact_and_organization_routes_attach_and_list_the_deals()
    {
        var desk = await NewDesk(f);
        var c = desk.Admin.Client;
        var a = await NewDeal(f, desk, "Ticket for Ada");
        var org = new obnora.Models.Organization { Name = "Lovelace Ltd", UserId = desk.Admin.UserId };
        var contact = new obnora.Models.Contact { FirstName = "Ada", Email = "ada@lovelace.test", UserId = desk.Admin.UserId };
        // The organization and the contact are saved unlinked; the routes below make the links.
        f.Db(db => { db.Organizations.Add(org); db.Contacts.Add(contact); return db.SaveChanges(); });

        // Attaching uses GET, with both ids in the query string, and the contact's deal list then
        // includes the deal by name.
        Assert.Equal(200, (await c.Send(Get, $"/api/contacts/attach-ticket-to-contact?contactId={contact.Id}&ticketId={a}")).Status);
        var (status, body) = await c.Send(Get, $"/api/contacts/get-deals/{contact.Id}?pageNumber=1&pageSize=10");
        Assert.Equal(200, status);
        Assert.Contains("Ticket for Ada", body.ToString());
        Assert.Equal(200, (await c.Send(Get, $"/api/organizations/attach-ticket-to-organization?organizationId={org.Id}&ticketId={a}")).Status);
        // Attaching to the organization sets OrganizationId on the deal row.
        Assert.Equal(org.Id, f.Db(db => db.Deals.Single(d => d.Id == a).OrganizationId));
        (status, body) = await c.Send(Get, $"/api/organizations/get-deals?organizationId={org.Id}&pageNumber=1&pageSize=10");
        Assert.Equal(200, status);
        Assert.Contains("Ticket for Ada", body.ToString());
        // add-deal-contact creates a new contact and a ContactDeals row for the deal, checked by
        // the new contact's email.
        Assert.Equal(200, (await c.Send(Post, "/api/contacts/add-deal-contact", new { firstName = "Bob", email = "bob@lovelace.test", dealId = a.ToString(), teamIds = new Guid[0], userIds = new Guid[0] })).Status);
        Assert.True(f.Db(db => db.ContactDeals.Any(cd => cd.DealId == a && cd.Contact!.Email == "bob@lovelace.test")));
    }

    /// <summary>
    /// The desk's Closed board is the one built with boardType 2, which is why moves onto it need a
    /// remark.
    /// </summary>
    [Fact]
    public async Task Deals_are_closed_with_remarks_and_reopened()
    {
        var desk = await NewDesk(f);
        var c = desk.Admin.Client;
        var a = await NewDeal(f, desk, "Close me");
        var b = await NewDeal(f, desk, "Close me too");

        // a remark is required on the Closed board
        Assert.Equal(409, (await c.Send(Put, "/api/deals/move-to-board", new { dealId = a, boardId = desk.Closed, pipelineId = desk.Pipeline })).Status);
        // With remarks, the move stores them and sets TicketClosedAt.
        Assert.Equal(200, (await c.Send(Put, "/api/deals/move-to-board", new { dealId = a, boardId = desk.Closed, pipelineId = desk.Pipeline, remarks = "fixed" })).Status);
        var closed = f.Db(db => db.Deals.Single(x => x.Id == a));
        Assert.Equal(("fixed", true), (closed.Remarks, closed.TicketClosedAt != null));
        // back out of Closed: reopened
        Assert.Equal(200, (await c.Send(Put, "/api/deals/move-to-board", new { dealId = a, boardId = desk.Open, pipelineId = desk.Pipeline })).Status);
        Assert.Null(f.Db(db => db.Deals.Single(x => x.Id == a).TicketClosedAt));

        // close-deal rejects whitespace-only remarks with 400, unlike move-to-board without
        // remarks, which gives 409. Valid remarks put the deal on the Closed board.
        Assert.Equal(400, (await c.Send(Put, "/api/deals/close-deal", new { dealId = a, pipelineId = desk.Pipeline, remarks = " " })).Status);
        Assert.Equal(200, (await c.Send(Put, "/api/deals/close-deal", new { dealId = a, pipelineId = desk.Pipeline, remarks = "won" })).Status);
        Assert.Equal(desk.Closed, f.Db(db => db.Deals.Single(x => x.Id == a).BoardId));

        // This close route takes the deal id in the path and the pipeline id and remarks in the
        // body.
        var (status, body) = await c.Send(Post, $"/api/Pipeline/Board/{b}/Close", new { pipelineId = desk.Pipeline, remarks = "lost" });
        Assert.True(status == 200, body.ToString());
        Assert.Equal(("lost", desk.Closed), f.Db(db => (db.Deals.Single(x => x.Id == b).Remarks, db.Deals.Single(x => x.Id == b).BoardId))!);
        // A deal id that does not exist gives 404.
        Assert.Equal(404, (await c.Send(Post, $"/api/Pipeline/Board/{Guid.NewGuid()}/Close", new { pipelineId = desk.Pipeline, remarks = "x" })).Status);

        // keep-in-closed answers 409 while no mail account is linked to the pipeline
        Assert.Equal(409, (await c.Send(Put, "/api/deals/keep-in-closed", new { pipelineId = desk.Pipeline, ticketId = b, reason = "wait" })).Status);
    }
}
