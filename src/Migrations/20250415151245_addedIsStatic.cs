/*
 * Schema migration for the contactSurveyQuestions table, applied or reverted by Entity Framework
 * Core. Up replaces the Feedback and Reviews columns with a non-nullable isStatic flag, and Down
 * restores the old column shapes but not their former contents.
 */
#nullable disable

using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250415151245_addedIsStatic")]
    public partial class addedIsStatic : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards every stored value in it.
            migrationBuilder.DropColumn(
                name: "Feedback",
                table: "contactSurveyQuestions");

            migrationBuilder.DropColumn(
                name: "Reviews",
                table: "contactSurveyQuestions");

            // Because the column is non-nullable, existing rows need the default, so all current
            // questions start as false.
            migrationBuilder.AddColumn<bool>(
                name: "isStatic",
                table: "contactSurveyQuestions",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up, removing isStatic before the old columns are recreated.
            migrationBuilder.DropColumn(
                name: "isStatic",
                table: "contactSurveyQuestions");

            // These columns come back non-nullable, so existing rows receive "" and 0 rather than
            // their previous values.
            migrationBuilder.AddColumn<string>(
                name: "Feedback",
                table: "contactSurveyQuestions",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "Reviews",
                table: "contactSurveyQuestions",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }
    }
}
