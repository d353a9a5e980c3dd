/*
 * Declares an EF Core migration for DatabaseContext that changes no schema, since its Up step adds
 * no operations.
 */
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250310134223_addedTicketIdONTicketsTable")]
    public partial class addedTicketIdONTicketsTable : Migration
    {
        /// <summary>
        /// The empty body means applying this migration only records it in the migrations history
        /// table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
