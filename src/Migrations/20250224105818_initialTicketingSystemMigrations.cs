/*
 * Defines an Entity Framework Core migration whose Up does nothing and whose Down removes the
 * whole schema listed below. Down first drops the foreign key that Roles holds to Users. It then
 * drops each named table one at a time, ending with Users and Roles. EF Core runs Down when the
 * database is rolled back past this migration, so afterwards these tables and all their rows are
 * gone.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    public partial class initialTicketingSystemMigrations : Migration
    {
        /// <summary>
        /// Up adds no operations, so applying this migration leaves the schema unchanged and only
        /// records the migration as applied in EF Core's migrations history table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The Roles-to-Users constraint is removed before any table is dropped. Users is
            // dropped before Roles near the end, and that drop would fail while Roles still held a
            // foreign key pointing at it.
            migrationBuilder.DropForeignKey(
                name: "FK_Roles_Users_UserId",
                table: "Roles");

            // Drops run in the order written. A table cannot be dropped while a table that remains
            // still has a foreign key to it. Reordering these entries, or adding a new table
            // without placing it ahead of the tables it references, can make the rollback stop
            // partway.
            migrationBuilder.DropTable(
                name: "ActivityLogs");

            migrationBuilder.DropTable(
                name: "ActivityRecords");

            migrationBuilder.DropTable(
                name: "ActivityTasks");

            migrationBuilder.DropTable(
                name: "ActivityTeams");

            migrationBuilder.DropTable(
                name: "ActivityUsers");

            migrationBuilder.DropTable(
                name: "AssignLicenses");

            migrationBuilder.DropTable(
                name: "Attachments");

            migrationBuilder.DropTable(
                name: "ClosedMessages");

            migrationBuilder.DropTable(
                name: "ContactCustomFields");

            migrationBuilder.DropTable(
                name: "ContactDeals");

            migrationBuilder.DropTable(
                name: "ContactDisplayFields");

            migrationBuilder.DropTable(
                name: "ContactLogs");

            migrationBuilder.DropTable(
                name: "ContactRecords");

            migrationBuilder.DropTable(
                name: "ContactTeams");

            migrationBuilder.DropTable(
                name: "ContactUsers");

            migrationBuilder.DropTable(
                name: "DealCustomFields");

            migrationBuilder.DropTable(
                name: "DealDisplayFields");

            migrationBuilder.DropTable(
                name: "DealLogs");

            migrationBuilder.DropTable(
                name: "DealProducts");

            migrationBuilder.DropTable(
                name: "DealReasons");

            migrationBuilder.DropTable(
                name: "DealRecords");

            migrationBuilder.DropTable(
                name: "DealTags");

            migrationBuilder.DropTable(
                name: "DealTeams");

            migrationBuilder.DropTable(
                name: "DealUsers");

            migrationBuilder.DropTable(
                name: "EmailMessages");

            migrationBuilder.DropTable(
                name: "EmailReports");

            migrationBuilder.DropTable(
                name: "EmailSignatures");

            migrationBuilder.DropTable(
                name: "EmailTeams");

            migrationBuilder.DropTable(
                name: "EmailTemplateTeams");

            migrationBuilder.DropTable(
                name: "EventsTypes");

            migrationBuilder.DropTable(
                name: "Labels");

            migrationBuilder.DropTable(
                name: "Notes");

            migrationBuilder.DropTable(
                name: "NoteTemplateTeams");

            migrationBuilder.DropTable(
                name: "OrganizationCustomFields");

            migrationBuilder.DropTable(
                name: "OrganizationDisplayFields");

            migrationBuilder.DropTable(
                name: "OrganizationRecords");

            migrationBuilder.DropTable(
                name: "OrganizationsLogs");

            migrationBuilder.DropTable(
                name: "OrganizationTeams");

            migrationBuilder.DropTable(
                name: "OrganizationUsers");

            migrationBuilder.DropTable(
                name: "Permissions");

            migrationBuilder.DropTable(
                name: "PipelineRecords");

            migrationBuilder.DropTable(
                name: "PipelineTeams");

            migrationBuilder.DropTable(
                name: "PipelineUsers");

            migrationBuilder.DropTable(
                name: "ProductCustomFields");

            migrationBuilder.DropTable(
                name: "ProductDisplayFields");

            migrationBuilder.DropTable(
                name: "ProductLogs");

            migrationBuilder.DropTable(
                name: "UserOrganizations");

            migrationBuilder.DropTable(
                name: "UserSettings");

            migrationBuilder.DropTable(
                name: "UserTeams");

            // Licenses comes after AssignLicenses and every other table above, so no table listed
            // earlier can still refer to it when this drop runs.
            migrationBuilder.DropTable(
                name: "Licenses");

            migrationBuilder.DropTable(
                name: "CustomFieldContacts");

            migrationBuilder.DropTable(
                name: "CustomFieldDeals");

            migrationBuilder.DropTable(
                name: "Reasons");

            migrationBuilder.DropTable(
                name: "Tags");

            migrationBuilder.DropTable(
                name: "RequestedReports");

            migrationBuilder.DropTable(
                name: "EmailTemplates");

            migrationBuilder.DropTable(
                name: "Emails");

            // Activities goes after the ActivityLogs, ActivityRecords, ActivityTasks,
            // ActivityTeams and ActivityUsers tables dropped at the top, and before
            // ActivityStatuses and ActivityTypes below. Keep that placement if any of them gain or
            // lose links to Activities.
            migrationBuilder.DropTable(
                name: "Activities");

            migrationBuilder.DropTable(
                name: "NoteTemplates");

            migrationBuilder.DropTable(
                name: "CustomFieldOrganizations");

            migrationBuilder.DropTable(
                name: "CustomFieldProducts");

            migrationBuilder.DropTable(
                name: "Products");

            migrationBuilder.DropTable(
                name: "Teams");

            migrationBuilder.DropTable(
                name: "AppModules");

            migrationBuilder.DropTable(
                name: "EmailTemplateCategories");

            migrationBuilder.DropTable(
                name: "ActivityStatuses");

            migrationBuilder.DropTable(
                name: "ActivityTypes");

            // Contacts and Deals are dropped only after every Contact- and Deal-prefixed table
            // above, including the custom field, log, team and user tables that sit between them
            // and the top of the list.
            migrationBuilder.DropTable(
                name: "Contacts");

            migrationBuilder.DropTable(
                name: "Deals");

            migrationBuilder.DropTable(
                name: "NoteCategories");

            migrationBuilder.DropTable(
                name: "Boards");

            migrationBuilder.DropTable(
                name: "DealTypes");

            migrationBuilder.DropTable(
                name: "Organizations");

            migrationBuilder.DropTable(
                name: "Pipelines");

            // Users can be dropped here only because the foreign key from Roles was removed at the
            // start. Every other table except Roles is already gone by this point.
            migrationBuilder.DropTable(
                name: "Users");

            // Roles is dropped last, which completes the teardown. Because Up is empty, reapplying
            // this migration afterwards would not recreate any of these tables.
            migrationBuilder.DropTable(
                name: "Roles");
        }
    }
}
