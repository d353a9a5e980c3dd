/*
 * Builds the shared analytics fixture in one pass. Entities are created in memory and linked by
 * their ids, then all of them are added through one DbContext call and saved together. The
 * returned record carries the ids the tests refer to. Every deal is worked by U, and a few rows
 * lack users, status or date.
 */
using obnora.Models;
using obnora.Utils.Enums;

namespace obnora.Tests.Analytics;

// What an admin's account holds when the analytics are read: made through the DbContext, as the routes of groups
// C, D and E would make it. A sub-user U in team T works the deals; "Sales" has the boards Lead, Won and Loss,
// "Support" has none of the deals, "Partners" (child "Partners EU") one; one won deal is two years old (outside every
// recent range). The admin works Alpha and Gamma too.
public record AnalyticsSeed(Signed Admin, Guid UserId, Guid TeamId, Guid Sales, Guid Support, Guid Partners, Guid Lead, Guid Won, Guid Loss,
    Guid Alpha, Guid Beta, Guid Gamma, Guid Delta, Guid OpenStatus, Guid ClosedStatus)
{
    /// <summary>
    /// Links use ids read before anything is saved, so these models must carry their ids from
    /// construction; a single SaveChanges at the end stores everything.
    /// </summary>
    public static async Task<AnalyticsSeed> CreateAsync(ObnoraFactory f)
    {
        var admin = await f.AdminAsync();
        var a = admin.UserId;
        var user = TestAccounts.NewUser(a, null);
        user.Name = "Uma Seller";
        var team = new Team { Name = "Closers", UserId = a };
        var sales = new Pipeline { Name = "Sales", UserId = a };
        var support = new Pipeline { Name = "Support", UserId = a };
        var partners = new Pipeline { Name = "Partners", UserId = a };
        // Partners EU is a child of Partners through ParentId and gets no board of its own.
        var partnersEu = new Pipeline { Name = "Partners EU", UserId = a, ParentId = partners.Id };
        Board B(string name, int i, Pipeline p) => new() { Name = name, Index = i, Color = "#000", PipelineId = p.Id };
        // Board indexes start at 0 in each pipeline; Support's only board is Triage, and Partners'
        // only board is Intake.
        var (lead, won, loss, triage, intake) = (B("Lead", 0, sales), B("Won", 1, sales), B("Loss", 2, sales), B("Triage", 0, support), B("Intake", 0, partners));
        var org = new Organization { Name = "Acme", UserId = a };
        var contact = new Contact { FirstName = "Cara", LastName = "Buyer", UserId = a, OrganizationId = org.Id, IsActive = true };
        var old = DateTime.UtcNow.AddYears(-2);
        // D puts U on every deal and adds team T only when teamToo is set; all deals share the one
        // organization and contact.
        Deal D(string name, Board b, double amount, bool teamToo) => new()
        {
            Name = name, BoardId = b.Id, UserId = a, Amount = amount, OrganizationId = org.Id, ContactId = contact.Id,
            DealUsers = [new DealUser { UserId = user.Id }], DealTeams = teamToo ? [new DealTeam { TeamId = team.Id }] : []
        };
        // Recent amounts are Alpha 1000 and Beta 500 on Won (together 1500), Gamma 300 on Loss and
        // Delta 200 on Lead.
        var (alpha, beta, gamma, delta) = (D("Alpha", won, 1000, true), D("Beta", won, 500, false), D("Gamma", loss, 300, true), D("Delta", lead, 200, false));
        // Delta records Loss as the board it moved from.
        delta.MovedFromId = loss.Id;
        alpha.DealUsers!.Add(new DealUser { UserId = a });
        gamma.DealUsers!.Add(new DealUser { UserId = a });
        // Epsilon (50) is the only deal in Partners.
        var epsilon = D("Epsilon", intake, 50, true);
        var ancient = D("Ancient", won, 9999, true);
        // Ancient's creation and update times are set two years back, making it the only deal
        // outside recent ranges; its 9999 is what the old-range test expects.
        ancient.CreatedAt = ancient.UpdatedAt = old;
        var open = new ActivityStatus { Name = "Open", StatusType = ActivityStatusType.Active, UserId = a };
        var closed = new ActivityStatus { Name = "Done", StatusType = ActivityStatusType.Closed, UserId = a };
        // Act dates each activity three days back and puts U on it.
        Activity Act(string name, Deal? d, ActivityStatus s) => new()
        {
            Name = name, UserId = a, CreatedById = a, DealId = d?.Id, ActivityStatusId = s.Id, Date = DateTime.UtcNow.AddDays(-3),
            ActivityUsers = [new ActivityUser { UserId = user.Id }]
        };
        f.Db(db =>
        {
            db.Users.Add(user);
            db.Teams.Add(team);
            db.UserTeams.Add(new UserTeam { UserId = user.Id, TeamId = team.Id });
            db.Pipelines.AddRange(sales, support, partners, partnersEu);
            // Support gets no pipeline users or teams; Sales has both U and the admin, and the two
            // Partners pipelines have only U.
            db.PipelineUsers.AddRange(new PipelineUser { PipelineId = sales.Id, UserId = user.Id }, new PipelineUser { PipelineId = sales.Id, UserId = a },
                new PipelineUser { PipelineId = partners.Id, UserId = user.Id }, new PipelineUser { PipelineId = partnersEu.Id, UserId = user.Id });
            db.PipelineTeams.AddRange(new PipelineTeam { PipelineId = sales.Id, TeamId = team.Id }, new PipelineTeam { PipelineId = partners.Id, TeamId = team.Id },
                new PipelineTeam { PipelineId = partnersEu.Id, TeamId = team.Id });
            db.Boards.AddRange(lead, won, loss, triage, intake);
            db.Organizations.Add(org);
            db.Contacts.Add(contact);
            db.OrganizationUsers.Add(new OrganizationUser { OrganizationId = org.Id, UserId = user.Id });
            db.ContactUsers.Add(new ContactUser { ContactId = contact.Id, UserId = user.Id });
            db.Deals.AddRange(alpha, beta, gamma, delta, ancient, epsilon);
            // Only Alpha and Beta are linked to the contact through ContactDeals.
            db.ContactDeals.AddRange(new ContactDeal { ContactId = contact.Id, DealId = alpha.Id }, new ContactDeal { ContactId = contact.Id, DealId = beta.Id });
            db.ActivityStatuses.AddRange(open, closed);
            // Three activities go through Act: an open one on Alpha, a closed one on Gamma and an
            // open one with no deal. "Loose end" has no deal, status, date or activity users.
            db.Activities.AddRange(Act("Call Alpha", alpha, open), Act("Demo Gamma", gamma, closed), Act("Plan", null, open),
                new Activity { Name = "Loose end", UserId = a, CreatedById = a });
            // Widget and Gadget are created one millisecond apart, Widget first, by U and by the
            // admin respectively. Relic is inactive and has no CreatedAt given here.
            db.Products.AddRange(new Product { Name = "Widget", Price = 10, Status = ProductStatus.Active, UserId = a, CreatedById = user.Id, CreatedAt = DateTime.UtcNow.AddMilliseconds(-2) },
                new Product { Name = "Gadget", Price = 20, Status = ProductStatus.Active, UserId = a, CreatedById = a, CreatedAt = DateTime.UtcNow.AddMilliseconds(-1) },
                new Product { Name = "Relic", Price = 5, Status = ProductStatus.InActive, UserId = a, CreatedById = a });
            return db.SaveChanges();
        });
        return new AnalyticsSeed(admin, user.Id, team.Id, sales.Id, support.Id, partners.Id, lead.Id, won.Id, loss.Id,
            alpha.Id, beta.Id, gamma.Id, delta.Id, open.Id, closed.Id);
    }
}
