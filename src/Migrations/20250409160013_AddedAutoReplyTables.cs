/*
 * Applying this migration changes no schema; reverting it drops the three auto-reply tables, even
 * though Up never created them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    public partial class AddedAutoReplyTables : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) { }
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The tables are dropped in the listed order, so AutoReplyCategories is removed last,
            // after its conditions and templates tables.
            migrationBuilder.DropTable(
                name: "AutoReplyCategoryConditions");

            migrationBuilder.DropTable(
                name: "AutoReplyTemplates");

            migrationBuilder.DropTable(
                name: "AutoReplyCategories");
        }
    }
}
