using obnora.Models;

namespace obnora.Tests.MailSettings;

// Rows that other job groups' routes make (pipelines, boards, deals, mail accounts), written through the DbContext.
public static class Seed
{
    public static (Guid Pipeline, Guid[] Boards) Pipeline(ObnoraFactory f, Guid userId, params string[] boards)
    {
        // The random suffix keeps pipeline names apart when several tests seed pipelines in the
        // one database the class fixture shares.
        var pipeline = new Pipeline { Name = "P " + Guid.NewGuid().ToString("N")[..6], UserId = userId };
        // Index follows the order the names are passed in, so the first board gets 0.
        var rows = boards.Select((b, i) => new Board { Name = b, Color = "#123456", Index = i, PipelineId = pipeline.Id }).ToArray();
        f.Db(db => { db.Pipelines.Add(pipeline); db.Boards.AddRange(rows); return db.SaveChanges(); });
        // Board ids come back in the same order as the names.
        return (pipeline.Id, rows.Select(b => b.Id).ToArray());
    }

    public static Guid MailAccount(ObnoraFactory f, Guid userId, string address)
    {
        // Written straight to the table, so unlike POST api/Email/add nothing logs in with this
        // password.
        var email = new Email { UserEmail = address, Password = "x", UserId = userId, IMAPServer = "127.0.0.1", SMTPServer = "127.0.0.1" };
        f.Db(db => { db.Emails.Add(email); return db.SaveChanges(); });
        return email.Id;
    }

    public static Guid Deal(ObnoraFactory f, Guid userId, Guid boardId, string ticketId)
    {
        var deal = new Deal { Name = "Printer jam", BoardId = boardId, UserId = userId, TicketId = ticketId };
        f.Db(db => { db.Deals.Add(deal); return db.SaveChanges(); });
        return deal.Id;
    }
}
