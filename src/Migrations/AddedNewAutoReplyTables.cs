/*
 * Entity Framework Core migration whose forward step changes no schema, while rolling it back
 * drops the ArTemplateConditions, ArTemplates and ArCategories tables.
 */
namespace obnora.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    public partial class AddedNewAutoReplyTables : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) { }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // EF Core runs these drops in the order they are queued here: conditions, then
            // templates, then categories.
            migrationBuilder.DropTable(
                name: "ArTemplateConditions");

            migrationBuilder.DropTable(
                name: "ArTemplates");

            migrationBuilder.DropTable(
                name: "ArCategories");
        }
    }
}
