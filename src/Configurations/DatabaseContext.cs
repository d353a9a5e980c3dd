/*
 * Maps the application's entities to the database through Entity Framework Core and notifies
 * dashboards after saves that touch dashboard data. OnModelCreating sets up enum and JSON
 * conversions, foreign keys with their delete behaviors, soft-delete filters and a concurrency
 * token. Both SaveChanges overrides first scan the change tracker with HasRelevantDashboardChanges
 * and then run the real save. If the scan found a relevant change and a service provider was
 * registered through SetDashboardUpdateNotifier, they start a background task that resolves the
 * notification service from a new scope. That task is never awaited, so a slow or failing
 * notification never delays or fails the caller's save.
 */
using obnora.Models;
using obnora.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace obnora.Configurations
{
    /// <summary>
    /// One instance serves one unit of work, while the notification provider is static and shared
    /// by every instance in the process.
    /// </summary>
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// Stays null until SetDashboardUpdateNotifier is called. While it is null, saves still
        /// succeed but no dashboard notification is sent.
        /// </summary>
        private static IServiceProvider? _serviceProvider;

        // Method to set service provider for dashboard change notifications
        public static void SetDashboardUpdateNotifier(IServiceProvider serviceProvider)
        {
            // Called once at startup with the root provider. Each notification creates its own
            // scope from it, so the notifier does not depend on the caller's scope, which may
            // already be gone when the background task runs.
            _serviceProvider = serviceProvider;
        }

        public DatabaseContext(DbContextOptions<DatabaseContext> options) : base(options)
        {
        }

        /// <summary>
        /// Each relationship is configured from one side only; calling HasOne/WithMany again for
        /// the same pair would reconfigure that same relationship. Restrict keeps the database from
        /// deleting a principal that still has dependents, while ClientSetNull only makes EF null
        /// the foreign keys of tracked dependents.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {

            // The status is stored as the enum member's name as text, not its number, so renaming
            // a UserStatus member makes rows that still hold the old name fail to load.
            modelBuilder.Entity<User>().
                Property(user => user.Status)
                .HasConversion(new EnumToStringConverter<Utils.Enums.UserStatus>());

            //Role
            modelBuilder.Entity<Role>()
                .HasOne(r => r.User)
                .WithMany(u => u.Roles)
                .HasForeignKey(r => r.UserId);

            // Configure relationships with specific delete behaviors to avoid multiple cascade paths
            modelBuilder.Entity<Organization>()
                .HasOne(o => o.CreatedBy)
                .WithMany()
                .HasForeignKey(o => o.CreatedById)
                .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts

            // Like User.Status, ProductStatus is stored by member name, so renaming members
            // affects existing rows in the same way.
            modelBuilder.Entity<Product>()
                .Property(product => product.Status)
                .HasConversion(new EnumToStringConverter<Utils.Enums.ProductStatus>());

            // WithMany() with no argument means User has no collection of created products; the
            // foreign key is CreatedById.
            modelBuilder.Entity<Product>()
                .HasOne(o => o.CreatedBy)
                .WithMany()
                .HasForeignKey(o => o.CreatedById)
                .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts

            // With Restrict, deleting a User who still owns pipelines fails at the database until
            // those pipelines are reassigned or removed.
            modelBuilder.Entity<Pipeline>()
               .HasOne(p => p.User)
               .WithMany(u => u.Pipelines)
               .HasForeignKey(p => p.UserId)
               .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts


            // Contact log rows keep their user link, so a user with contact logs cannot be deleted
            // while those rows exist.
            modelBuilder.Entity<ContactLog>()
                 .HasOne(cl => cl.User)
                 .WithMany(u => u.ContactLogs)
                 .HasForeignKey(cl => cl.UserId)
                 .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts


            // Organization log rows block deletion of their user in the same way as contact logs.
            modelBuilder.Entity<OrganizationLog>()
                 .HasOne(cl => cl.User)
                 .WithMany(u => u.OrganizationLogs)
                 .HasForeignKey(cl => cl.UserId)
                 .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts

            // Deal log rows block deletion of their user in the same way as the other log tables.
            modelBuilder.Entity<DealLog>()
                 .HasOne(d => d.User)
                 .WithMany(u => u.DealLogs)
                 .HasForeignKey(d => d.UserId)
                 .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts


             // Audit rows block deletion of the user they reference, so audit history is never
             // removed by a user delete.
             modelBuilder.Entity<AuditLog>()
            .HasOne(a => a.User)
            .WithMany(u => u.AuditLogs)
            .HasForeignKey(a => a.UserId)
            .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts

            // Soft delete: every LINQ query on these seven entities, including Include
            // navigations, silently drops rows with IsDeleted true unless IgnoreQueryFilters is
            // used. Code that lists or restores deleted records must opt out explicitly.
            modelBuilder.Entity<Contact>().HasQueryFilter(x => !x.IsDeleted);
            modelBuilder.Entity<Organization>().HasQueryFilter(x => !x.IsDeleted);
            modelBuilder.Entity<Product>().HasQueryFilter(x => !x.IsDeleted);
            modelBuilder.Entity<Pipeline>().HasQueryFilter(x => !x.IsDeleted);
            modelBuilder.Entity<Board>().HasQueryFilter(x => !x.IsDeleted);
            modelBuilder.Entity<Deal>().HasQueryFilter(x => !x.IsDeleted);
            modelBuilder.Entity<Activity>().HasQueryFilter(x => !x.IsDeleted);



            // ContactDeals
            modelBuilder.Entity<ContactDeal>()
                .HasOne(cl => cl.Deal)
                .WithMany(u => u.ContactDeals)
                .HasForeignKey(cl => cl.DealId)
                .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts



            // Each DealReason points to one Reason, and a Reason that is still referenced cannot
            // be deleted.
            modelBuilder.Entity<DealReason>()
                .HasOne(d => d.Reason)
                .WithMany(u => u.DealReasons)
                .HasForeignKey(cl => cl.ReasonId)
                .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts

            // An email template category cannot be deleted while templates still belong to it.
            modelBuilder.Entity<EmailTemplate>()

            .HasOne(e => e.EmailTemplateCategory)
            .WithMany(e => e.EmailTemplates)
            .HasForeignKey(e => e.EmailTemplateCategoryId)
            .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete to avoid conflicts


            // Configure BoardId as a concurrency token
           modelBuilder.Entity<Deal>()
             .Property(d => d.BoardId) // Specify the property
             .IsConcurrencyToken(true); // Mark it as a concurrency token

             // A DealType that deals still use cannot be deleted.
             modelBuilder.Entity<Deal>().HasOne(d => d.DealType).WithMany(dt => dt.Deals).HasForeignKey(d => d.DealTypeId).OnDelete(DeleteBehavior.Restrict);

             // The join row between deals and users blocks deletion of its user. The dashboard
             // scan also treats adding or removing these rows as relevant.
             modelBuilder.Entity<DealUser>().HasOne(d => d.User).WithMany(u => u.DealUsers).HasForeignKey(d => d.UserId).OnDelete(DeleteBehavior.Restrict);

            // The owning-user link of a note template; the creator link is configured separately
            // further down.
            modelBuilder.Entity<NoteTemplate>().HasOne(d => d.User).WithMany(u => u.NoteTemplates).HasForeignKey(d => d.UserId).OnDelete(DeleteBehavior.Restrict);

            // Organization assignments block deletion of the assigned user.
            modelBuilder.Entity<OrganizationUser>().HasOne(d => d.User).WithMany(u => u.OrganizationUsers).HasForeignKey(d => d.UserId).OnDelete(DeleteBehavior.Restrict);

            // Contact assignments block deletion of the assigned user.
            modelBuilder.Entity<ContactUser>().HasOne(d => d.User).WithMany(u => u.ContactUsers).HasForeignKey(d => d.UserId).OnDelete(DeleteBehavior.Restrict);

                    // Board has two separate relationships to Deal. This one is the board a deal
                    // currently sits on, through BoardId.
                    modelBuilder.Entity<Board>()
                        .HasMany(b => b.Deals)
                        .WithOne(d => d.Board)
                        .HasForeignKey(d => d.BoardId)
                        .OnDelete(DeleteBehavior.Restrict);

                    // This is the second link, through MovedFromId, to the board a deal was last
                    // moved from. Both are Restrict, so a board referenced either way cannot be
                    // deleted.
                    modelBuilder.Entity<Board>()
                        .HasMany(b => b.MovedDeals)
                        .WithOne(d => d.MovedFrom)
                        .HasForeignKey(d => d.MovedFromId)
                        .OnDelete(DeleteBehavior.Restrict);

                    // When a tracked User is deleted, EF nulls UserId on the loaded remarks before
                    // saving. Remarks that are not loaded are left to the database's own
                    // constraint.
                    modelBuilder.Entity<ReasonRemark>()
                    .HasOne(rr => rr.User)
                    .WithMany(u => u.ReasonRemarks)
                    .HasForeignKey(rr => rr.UserId)
                    .OnDelete(DeleteBehavior.ClientSetNull); // Keeps remarks but actions nulled out

            // ContactSurvey
            modelBuilder.Entity<ContactSurvey>()
                .HasKey(cs => new { cs.Id });

            // Deleting a Survey nulls SurveyId only on contact surveys already tracked by the
            // context.
            modelBuilder.Entity<Survey>()
                .HasMany(s => s.ConatctSurveys)
                .WithOne(cs => cs.
                Survey)
                .HasForeignKey(cs => cs.SurveyId)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // Deleting a tracked User nulls UserId on that user's loaded contacts instead of
            // deleting them.
            modelBuilder.Entity<Contact>()
                .HasOne(c => c.User)
                .WithMany(u => u.Contacts)
                .HasForeignKey(c => c.UserId)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // ContactSurveyQuestion
            modelBuilder.Entity<ContactSurveyQuestion>()
                .HasOne(e => e.ContactSurvey)
                .WithMany(e => e.ContactSurveyQuestions)
                .HasForeignKey(e => e.ContactSurveyId)
                .HasPrincipalKey(e => e.Id);

            // The string list is stored as one JSON text column. A stored JSON null deserializes
            // to null, and the ?? replaces it with an empty list, so readers never see null. For
            // example, ["a","b"] is written as the text ["a","b"].
            modelBuilder.Entity<ContactSurveyQuestion>()
                .Property(e => e.SurveyQuestions)
                .HasConversion(
                v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                v => System.Text.Json.JsonSerializer.Deserialize<List<string>>(v, (System.Text.Json.JsonSerializerOptions?)null) ?? new List<string>());


            // ARTemplate
            modelBuilder.Entity<ARTemplate>()
                .HasOne(t => t.User)
                .WithMany()
                .HasForeignKey(t => t.UserId)
                .OnDelete(DeleteBehavior.ClientSetNull);

         // ARTemplate CreatedBy
            modelBuilder.Entity<ARTemplate>()
                .HasOne(t => t.CreatedBy)
                .WithMany()
                .HasForeignKey(t => t.CreatedById)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // ARTemplateCondition
            modelBuilder.Entity<ARTemplateCondition>()
                .HasOne(a => a.Board)
                .WithMany()
                .HasForeignKey(a => a.StatusValue)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // Tag
            modelBuilder.Entity<Tag>()
                .HasOne(c => c.CreatedBy)
                .WithMany(u => u.CreatedTags)
                .HasForeignKey(c => c.CreatedById)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // Team
            modelBuilder.Entity<Team>()
                .HasOne(c => c.CreatedBy)
                .WithMany(u => u.CreatedTeams)
                .HasForeignKey(c => c.CreatedById)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // DealType
            modelBuilder.Entity<DealType>()
                .HasOne(c => c.CreatedBy)
                .WithMany(u => u.CreatedDeals)
                .HasForeignKey(c => c.CreatedById)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // Reason
            modelBuilder.Entity<Reason>()
                .HasOne(c => c.CreatedBy)
                .WithMany(u => u.CreatedReasons)
                .HasForeignKey(c => c.CreatedById)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // EmailTemplate
            modelBuilder.Entity<EmailTemplate>()
                .HasOne(c => c.CreatedBy)
                .WithMany(u => u.CreatedEmailTemplates)
                .HasForeignKey(c => c.CreatedById)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // NoteTemplate
            modelBuilder.Entity<NoteTemplate>()
                .HasOne(c => c.CreatedBy)
                .WithMany(u => u.CreatedNoteTemplates)
                .HasForeignKey(c => c.CreatedById)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // Email
            modelBuilder.Entity<Email>()
                .HasOne(c => c.CreatedBy)
                .WithMany(u => u.CreatedEmails)
                .HasForeignKey(c => c.CreatedById)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // Activity
            modelBuilder.Entity<Activity>()
                .HasOne(c => c.CreatedBy)
                .WithMany(u => u.CreatedActivities)
                .HasForeignKey(c => c.CreatedById)
                .OnDelete(DeleteBehavior.ClientSetNull);

            

             // Configure new NoteTemplate settings relationships
            modelBuilder.Entity<UserNoteTemplateSettings>()
                .HasOne(unts => unts.User)
                .WithMany(u => u.UserNoteTemplateSettings)
                .HasForeignKey(unts => unts.UserId)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // Links each per-user note template setting to its template; ClientSetNull behaves as
            // it does for the user link above.
            modelBuilder.Entity<UserNoteTemplateSettings>()
                .HasOne(unts => unts.NoteTemplate)
                .WithMany(nt => nt.UserNoteTemplateSettings)
                .HasForeignKey(unts => unts.NoteTemplateId)
                .OnDelete(DeleteBehavior.ClientSetNull);
          
             // Configure new EmailTemplate settings relationships
            modelBuilder.Entity<UserEmailTemplateSettings>()
                .HasOne(unts => unts.User)
                .WithMany(u => u.UserEmailTemplateSettings)
                .HasForeignKey(unts => unts.UserId)
                .OnDelete(DeleteBehavior.ClientSetNull);
            
            // The navigation here is named NoteTemplate, but the foreign key is EmailTemplateId
            // and the inverse is EmailTemplate's settings collection.
            modelBuilder.Entity<UserEmailTemplateSettings>()
                .HasOne(unts => unts.NoteTemplate)
                .WithMany(nt => nt.UserEmailTemplateSettings)
                .HasForeignKey(unts => unts.EmailTemplateId)
                .OnDelete(DeleteBehavior.ClientSetNull);

        }
        /// <summary>
        /// Each DbSet exposes one table for querying. Entities without a DbSet can still be mapped
        /// when they are reached through a navigation from a mapped entity.
        /// </summary>
        public DbSet<Activity> Activities { get; set; }
        public DbSet<ActivityLog> ActivityLogs { get; set; }
        public DbSet<ActivityTask> ActivityTasks { get; set; }
        public DbSet<ActivityUser> ActivityUsers { get; set; }
        public DbSet<ActivityTeam> ActivityTeams { get; set; }
        public DbSet<ActivityStatus> ActivityStatuses { get; set; }
        public DbSet<ActivityType> ActivityTypes { get; set; }
        public DbSet<Attachment> Attachments { get; set; }
        public DbSet<Board> Boards { get; set; }
        public DbSet<Contact> Contacts { get; set; }
        public DbSet<ContactCustomField> ContactCustomFields { get; set; }
        public DbSet<ContactDeal> ContactDeals { get; set; }
        public DbSet<CustomFieldContact> CustomFieldContacts { get; set; }
        public DbSet<CustomFieldTicket> CustomFieldTickets { get; set; }
        public DbSet<CustomFieldOrganization> CustomFieldOrganizations { get; set; }
        public DbSet<CustomFieldProduct> CustomFieldProducts { get; set; }
        public DbSet<Deal> Deals { get; set; }
        public DbSet<DealType> DealTypes { get; set; }
        public DbSet<DealCustomField> DealCustomFields { get; set; }
       
        public DbSet<DealTeam> DealTeams { get; set; }
        public DbSet<Note> Notes { get; set; }
        public DbSet<NoteTemplate> NoteTemplates { get; set; }
        public DbSet<NoteTemplateTeam> NoteTemplateTeams { get; set; }
        public DbSet<NoteCategory> NoteCategories { get; set; }
        public DbSet<Organization> Organizations { get; set; }
        public DbSet<OrganizationCustomField> OrganizationCustomFields { get; set; }
        public DbSet<Pipeline> Pipelines { get; set; }
        public DbSet<PipelineTeam> PipelineTeams { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<ProductLog> ProductLogs { get; set; }
        public DbSet<ProductCustomField> ProductCustomFields { get; set; }
        public DbSet<Tag> Tags { get; set; }
        public DbSet<Team> Teams { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<UserSetting> UserSettings { get; set; }
        public DbSet<UserTeam> UserTeams { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<AppModule> AppModules { get; set; }
        public DbSet<EventsType> EventsTypes { get; set; }
        public DbSet<Reason> Reasons { get; set; }
        public DbSet<ReasonRemark> ReasonRemarks { get; set; }
        public DbSet<License> Licenses { get; set; }
        public DbSet<AssignLicense> AssignLicenses { get; set; }
        public DbSet<ContactLog> ContactLogs { get; set; }
        public DbSet<OrganizationLog> OrganizationsLogs { get; set; }
        public DbSet<Email> Emails { get; set; }
        public DbSet<RequestedReport> RequestedReports { get; set; }
         public DbSet<EmailReport> EmailReports { get; set; }
        public DbSet<EmailTemplate> EmailTemplates { get; set; }
        public DbSet<EmailTemplateCategory> EmailTemplateCategories { get; set; }
        public DbSet<EmailTemplateTeam> EmailTemplateTeams { get; set; }
        public DbSet<EmailSignature> EmailSignatures { get; set; }
        public DbSet<UserOrganization> UserOrganizations { get; set; }
        public DbSet<DealTag> DealTags { get; set; }
        public DbSet<ContactDisplayField> ContactDisplayFields { get; set; }
        public DbSet<OrganizationDisplayField> OrganizationDisplayFields { get; set; }
        public DbSet<DealLog> DealLogs { get; set; }
        public DbSet<EmailMessage> EmailMessages { get; set; }
        public DbSet<ClosedMessage> ClosedMessages { get; set; }
        public DbSet<EmailTeam> EmailTeams { get; set; }
        public DbSet<DealReason> DealReasons { get; set; }
        public DbSet<ProductDisplayField> ProductDisplayFields { get; set; }
        public DbSet<DealDisplayField> DealDisplayFields { get; set; }
        public DbSet<Label> Labels { get; set; }
        public DbSet<PipelineUser> PipelineUsers { get; set; }
        public DbSet<DealUser> DealUsers { get; set; }
        public DbSet<OrganizationTeam> OrganizationTeams { get; set; }
        public DbSet<OrganizationUser> OrganizationUsers { get; set; }
        public DbSet<ContactTeam> ContactTeams { get; set; }
        public DbSet<ContactUser> ContactUsers { get; set; }

        /// <summary>
        /// The record tables sit next to the main entities they are named after. Any link between
        /// them is defined in the models themselves, not in OnModelCreating.
        /// </summary>
        public DbSet<DealRecord> DealRecords { get; set; }
        public DbSet<PipelineRecord> PipelineRecords { get; set; }
        public DbSet<OrganizationRecord> OrganizationRecords { get; set; }
        public DbSet<ContactRecord> ContactRecords { get; set; }
        public DbSet<ActivityRecord> ActivityRecords { get; set; }
        public DbSet<TicketNotification> TicketNotifications { get; set; }
        public DbSet<AutoReplyCategory> AutoReplyCategories { get; set; }
        public DbSet<AutoReplyTemplate> AutoReplyTemplates { get; set; }
        public DbSet<AutoReplyCategoryCondition> AutoReplyCategoryConditions { get; set; }
        public DbSet<Survey> Surveys { get; set; }
        public DbSet<SurveyQuestion> SurveyQuestions { get; set; }
        public DbSet<ContactSurvey> contactSurveys { get; set; }
        public DbSet<ContactSurveyQuestion> contactSurveyQuestions { get; set; }

        /// <summary>
        /// These DbSets hold the entity types configured under the ARTemplate sections of
        /// OnModelCreating.
        /// </summary>
        public DbSet<ARCategory> ArCategories { get; set; }
        public DbSet<ARTemplate> ArTemplates { get; set; }
        public DbSet<ARTemplateCondition> ArTemplateConditions { get; set; }

         //Otp
        public DbSet<OTP> OTP => Set<OTP>();
        public DbSet<OtpCode> OtpCodes { get; set; }
        public DbSet<ServiceLock> ServiceLocks { get; set; }

        
        /// <summary>
        /// Per-user pipeline settings. They have no relationship configuration here, so their links
        /// come from the model's own conventions.
        /// </summary>
        public DbSet<UserPipelineSettings> UserPipelineSettings { get; set; }
        
        // New NoteTemplate settings DbSet
        public DbSet<UserNoteTemplateSettings> UserNoteTemplateSettings { get; set; }
        
        // New EmailTemplate settings DbSet
        public DbSet<UserEmailTemplateSettings> UserEmailTemplateSettings { get; set; }

        /// <summary>
        /// Blacklisted tokens are stored as a plain table.
        /// </summary>
        public DbSet<BlacklistedToken> BlacklistedTokens { get; set; }

         /// <summary>
         /// Each audit row's user link is Restrict, as configured in OnModelCreating.
         /// </summary>
         public DbSet<AuditLog> AuditLogs { get; set; }


         /// <summary>
         /// The scan must run before base.SaveChangesAsync, because a successful save turns Added
         /// and Modified entries into Unchanged and detaches Deleted ones, after which nothing
         /// would look changed.
         /// </summary>
         public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
         {
             // Detect if there are relevant dashboard changes BEFORE saving
             bool hasRelevantChanges = HasRelevantDashboardChanges();

             // If the save throws, the exception reaches the caller and no notification is
             // started, so notifications only follow committed saves.
             var result = await base.SaveChangesAsync(cancellationToken);

             // Only notify if there were relevant changes detected
             if (hasRelevantChanges && _serviceProvider != null)
             {
                 // Fire-and-forget: the discarded task runs on the thread pool, and the method
                 // returns the row count without waiting for the notification.
                 _ = Task.Run(async () =>
                 {
                     try
                     {
                         // A fresh scope gives the background work its own service instances,
                         // disposed when the try block ends.
                         using var scope = _serviceProvider.CreateScope();
                         // GetRequiredService throws if the service is not registered; that
                         // exception is caught below and only logged.
                         var dashboardNotificationService = scope.ServiceProvider.GetRequiredService<Services.IDashboardChangeNotificationService>();
                         // GetService returns null when no logger is registered, so every log call
                         // uses ?. and logging is optional.
                         var logger = scope.ServiceProvider.GetService<Microsoft.Extensions.Logging.ILogger<DatabaseContext>>();
                         
                         logger?.LogInformation("Triggering dashboard update notification after database changes");
                         await dashboardNotificationService.NotifyDashboardUpdateAsync();
                         logger?.LogInformation("Dashboard update notification completed successfully");
                     }
                     catch (Exception ex)
                     {
                         // Log error but don't throw to avoid breaking the main operation
                         try
                         {
                             // The scope from the try block cannot be reached in the catch, so a
                             // second scope is created only to get a logger.
                             using var scope = _serviceProvider.CreateScope();
                             var logger = scope.ServiceProvider.GetService<Microsoft.Extensions.Logging.ILogger<DatabaseContext>>();
                             logger?.LogError(ex, "Error notifying dashboard updates after SaveChangesAsync");
                         }
                         catch
                         {
                             // If we can't even log, just silently continue
                         }
                     }
                 });
             }

             // This is the number of state entries written by the base save, whether or not a
             // notification was started.
             return result;
         }

         /// <summary>
         /// The synchronous path mirrors SaveChangesAsync: scan first, save, then start the same
         /// unawaited background notification.
         /// </summary>
         public override int SaveChanges()
         {
             // Detect if there are relevant dashboard changes BEFORE saving
             bool hasRelevantChanges = HasRelevantDashboardChanges();

             // A throwing save skips the notification, the same as in the async override.
             var result = base.SaveChanges();

             // Only notify if there were relevant changes detected
             if (hasRelevantChanges && _serviceProvider != null)
             {
                 // The background task is async even here, so the synchronous caller never blocks
                 // on the notification service.
                 _ = Task.Run(async () =>
                 {
                     try
                     {
                         using var scope = _serviceProvider.CreateScope();
                         var dashboardNotificationService = scope.ServiceProvider.GetRequiredService<Services.IDashboardChangeNotificationService>();
                         var logger = scope.ServiceProvider.GetService<Microsoft.Extensions.Logging.ILogger<DatabaseContext>>();
                         
                         logger?.LogInformation("Triggering dashboard update notification after database changes");
                         await dashboardNotificationService.NotifyDashboardUpdateAsync();
                         logger?.LogInformation("Dashboard update notification completed successfully");
                     }
                     catch (Exception ex)
                     {
                         // Log error but don't throw to avoid breaking the main operation
                         try
                         {
                             using var scope = _serviceProvider.CreateScope();
                             var logger = scope.ServiceProvider.GetService<Microsoft.Extensions.Logging.ILogger<DatabaseContext>>();
                             logger?.LogError(ex, "Error notifying dashboard updates after SaveChanges");
                         }
                         catch
                         {
                             // If we can't even log, just silently continue
                         }
                     }
                 });
             }

             return result;
         }

         /// <summary>
         /// Scans all tracked entries and returns true at the first one that affects dashboards;
         /// false means none did. Examples: a Deal whose only modified property is Title does not
         /// count; an added DealUser counts at once; an added Board does not count, because only
         /// modified boards are checked.
         /// </summary>
         private bool HasRelevantDashboardChanges()
         {
             // With automatic change detection on, Entries() first detects changes, so properties
             // edited on tracked objects show as modified here.
             var entries = ChangeTracker.Entries();
             
             foreach (var entry in entries)
             {
                 // Check for Deal changes
                 if (entry.Entity is Deal deal)
                 {
                     // Unchanged and Detached deals are skipped before any property is read.
                     if (entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.State == EntityState.Deleted)
                     {
                         // Just check if something actually changed
                         if (entry.State == EntityState.Added || 
                             entry.State == EntityState.Deleted ||
                             entry.Property("BoardId").IsModified || 
                             entry.Property("CreatedAt").IsModified ||
                             entry.Property("UpdatedAt").IsModified ||
                             entry.Property("TicketPriority").IsModified)
                         {
                             // Added and Deleted always count. A modified deal counts only if
                             // BoardId, CreatedAt, UpdatedAt or TicketPriority changed; for
                             // example, moving a deal to another board changes BoardId.
                             return true;
                         }
                     }
                 }

                 // Check for Activity changes
                 if (entry.Entity is Activity activity)
                 {
                     // Activities count when added, deleted, or when their timestamps, status or
                     // linked deal change.
                     if (entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.State == EntityState.Deleted)
                     {
                         if (entry.State == EntityState.Added || 
                             entry.State == EntityState.Deleted ||
                             entry.Property("CreatedAt").IsModified ||
                             entry.Property("UpdatedAt").IsModified ||
                             entry.Property("ActivityStatusId").IsModified ||
                             entry.Property("DealId").IsModified)
                         {
                             return true;
                         }
                     }
                 }

                 // Check for Board changes
                 if (entry.Entity is Board board)
                 {
                     // Only edits to a board's Name or ExpectedTime count; adding or deleting a
                     // board does not.
                     if (entry.State == EntityState.Modified && 
                         (entry.Property("Name").IsModified || 
                          entry.Property("ExpectedTime").IsModified))
                     {
                         return true;
                     }
                 }

                 // Check for ActivityStatus changes
                 if (entry.Entity is ActivityStatus activityStatus)
                 {
                     // The Any covers every property, StatusType included, so any modification to
                     // a modified ActivityStatus counts.
                     if (entry.State == EntityState.Modified && 
                         (entry.Property("StatusType").IsModified || 
                          entry.Properties.Any(p => p.IsModified)))
                     {
                         return true;
                     }
                 }

                 // Check for DealTeam changes
                 if (entry.Entity is DealTeam)
                 {
                     // Team assignments on deals count only when a link is created or removed, not
                     // when an existing link is modified.
                     if (entry.State == EntityState.Added || entry.State == EntityState.Deleted)
                     {
                         return true;
                     }
                 }

                 // Check for DealUser changes
                 if (entry.Entity is DealUser)
                 {
                     // User assignments on deals follow the same rule as team assignments.
                     if (entry.State == EntityState.Added || entry.State == EntityState.Deleted)
                     {
                         return true;
                     }
                 }
             }

             // Reached when the tracker is empty or no entry met any rule, so the save sends no
             // notification.
             return false;
         }
    }
}
