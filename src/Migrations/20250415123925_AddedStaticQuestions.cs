/*
 * Entity Framework Core migration that adds a required boolean isStatic column to SurveyQuestions
 * in Up and drops it in Down.
 */
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250415123925_AddedStaticQuestions")]
    public partial class AddedStaticQuestions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a value: defaultValue false marks
            // every existing question as not static.
            migrationBuilder.AddColumn<bool>(
                name: "isStatic",
                table: "SurveyQuestions",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards all isStatic values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "isStatic",
                table: "SurveyQuestions");
        }
    }
}
