/*
 * Brings the database to a usable state at startup. It creates the schema if it is missing,
 * installs the user reassignment procedure, seeds service lock rows and rebuilds the app module
 * list. The steps run in this order because every later query needs the tables that EnsureCreated
 * makes. The module list is rebuilt only when no module named "Auto Reply" exists; in that case
 * every module row is deleted and a fixed set of 26 is inserted, so a second run adds nothing.
 */
using obnora.Models;

namespace obnora.Configurations;

public static class DbInitializer
{
    /// <summary>
    /// Runs synchronously and calls SaveChanges after each stage, so a failure part way through
    /// leaves the earlier stages committed.
    /// </summary>
    public static void Initialize(DatabaseContext context)
    {
        // Creates tables only when the database has none; it applies no migrations and does not
        // alter an existing schema.
        context.Database.EnsureCreated();
        UserReferences.CreateReassignProcedure(context);

        // The count is read once and drives both branches below: a count of 0 adds RefreshToken
        // and ClosedTicketChecker, 1 adds only ClosedTicketChecker, and 2 or more adds neither.
        // Only the number of rows is checked, not which service names exist.
        var existingService = context.ServiceLocks.Count();
        if (existingService == 0)
        {
            var service = new ServiceLock
            {
                ServiceName = "RefreshToken",
                IsRunning = false,
                LastUpdatedAt = DateTime.UtcNow
            };
            context.ServiceLocks.Add(service);
            context.SaveChanges();
        }

        // Uses the count read before the first insert, so a starting count of 0 also reaches this
        // branch after RefreshToken has been added.
        if (existingService <= 1)
        {
            var service = new ServiceLock
            {
                ServiceName = "ClosedTicketChecker",
                IsRunning = false,
                LastUpdatedAt = DateTime.UtcNow
            };
            context.ServiceLocks.Add(service);
            context.SaveChanges();
        }

        // The "Auto Reply" row marks the current module set, and finding it skips the whole
        // rebuild.
        var exsistingModule = context.AppModules.Any(x => x.Name == "Auto Reply");
        if (exsistingModule)
        {
            return;
        }

        // Deletes every module and saves before inserting, so the fixed Ids below are free.
        // Tracking a deleted row and a new row with the same key in one save would conflict.
        context.AppModules.RemoveRange((context.AppModules.ToList()));
        context.SaveChanges();

        // The Ids are fixed so each module gets the same key on every rebuild. Index follows list
        // order, from 0 for Dashboard to 25 for Auto Reply.
        context.AppModules.AddRange(
            new AppModule { Id = Guid.Parse("BB69DC75-2C95-4227-A10C-3CD63326DFFC"), Name = "Dashboard", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 0 },
            new AppModule { Id = Guid.Parse("76AE2ACB-BC65-49E2-A05C-A9093DBF4BC3"), Name = "Contacts", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 1 },
            new AppModule { Id = Guid.Parse("1097CA56-551F-4620-9270-6381B3F63A05"), Name = "Organizations", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 2 },
            new AppModule { Id = Guid.Parse("2E08F92A-6386-42F3-A25E-F832C4F0466D"), Name = "Pipelines", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 3 },
            new AppModule { Id = Guid.Parse("6E641E4F-07AA-4616-A581-45C2E79BA8F6"), Name = "Tickets", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 4 },
            new AppModule { Id = Guid.Parse("371BF959-5BF0-4C86-A074-83A3C12D6803"), Name = "Products", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 5 },
            new AppModule { Id = Guid.Parse("9E8F3902-5656-442F-83C6-2376FFEF2BBD"), Name = "Activities", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 6 },
            new AppModule { Id = Guid.Parse("3335A536-37EA-4625-AF5C-20A6C46A28BF"), Name = "Configurations", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 7 },


            new AppModule { Id = Guid.Parse("46F90304-80C4-41B3-9723-FE089CF6EFF6"), Name = "EmailAccounts", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 8 },
            new AppModule { Id = Guid.Parse("46F90304-80C4-41B3-9723-16089CF6EFC9"), Name = "Signatures", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 9 },
            new AppModule { Id = Guid.Parse("720BA344-BE2B-4165-91A7-607B726E0625"), Name = "Tags", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 10 },
            new AppModule { Id = Guid.Parse("5D16FF4F-0EA8-4E8A-ABAA-12393F8E7E8C"), Name = "Activity", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 11 },
            new AppModule { Id = Guid.Parse("2FAE2A39-4D9D-4BC2-987A-E7CA1B002E9F"), Name = "CustomFields", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 12 },
            new AppModule { Id = Guid.Parse("37284670-F6C1-41CD-992B-8E0CEE184F34"), Name = "TicketReasons", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 13 },
            new AppModule { Id = Guid.Parse("46F90304-80C4-41B3-9723-12089CF6EFD8"), Name = "EmailTemplates", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 14 },
            new AppModule { Id = Guid.Parse("BF396D47-FB11-485C-873E-CAC1CF8208F9"), Name = "NoteTemplates", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 15 },
            new AppModule { Id = Guid.Parse("01E835FB-B952-4A1F-9E3A-C0CEBAD421C9"), Name = "TicketType", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 16 },
            new AppModule { Id = Guid.Parse("22eed8ce-ca18-4697-9ee8-b6d813a4286b"), Name = "ClientFeedbackTemplate", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 17 },
            new AppModule { Id = Guid.Parse("f415958e-0788-42b4-8a2a-72f495008844"), Name = "ClientFeedbackRecords", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 18 },
            new AppModule { Id = Guid.Parse("B728E9C9-70F5-468D-953D-47C1D0540379"), Name = "Analytics", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 19 },
            new AppModule { Id = Guid.Parse("2553F110-553A-40FB-941E-3D54912D8740"), Name = "Settings", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 20 },
            new AppModule { Id = Guid.Parse("F5CDBEA8-5F4C-43DB-B26E-5DAD9A9BA622"), Name = "Teams", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 21 },
            new AppModule { Id = Guid.Parse("56B3B47A-D846-4983-AF4C-22AAA9ABE22C"), Name = "Roles", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 22 },
            new AppModule { Id = Guid.Parse("D2CCA3AA-5CDF-4911-8CD1-9579DC85782B"), Name = "Users", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 23 },
            new AppModule { Id = Guid.Parse("5E46E01E-5BDE-47A0-9690-84EB92F476B9"), Name = "General Settings", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 24 },
            new AppModule { Id = Guid.Parse("6F77E01E-5BDE-47A0-9690-84EB92F48891"), Name = "Auto Reply", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Index = 25 }
        );
        // One save commits all 26 inserts together.
        context.SaveChanges();
    }
}
