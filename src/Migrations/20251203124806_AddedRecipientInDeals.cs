/*
 * Declares an Entity Framework Core migration whose Up override, called with a MigrationBuilder,
 * performs no operations.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    public partial class AddedRecipientInDeals : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
