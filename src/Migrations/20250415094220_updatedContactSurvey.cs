/*
 * Entity Framework Core migration whose Up step makes no schema changes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    public partial class updatedContactSurvey : Migration
    {
        /// <summary>
        /// Applying it still records the migration in the migrations history table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
