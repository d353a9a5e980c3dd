/*
 * Entity Framework Core migration whose Up step applies no schema changes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace obnora.Migrations
{
    public partial class AddedHasMesageOnDealsTable : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
