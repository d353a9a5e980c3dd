/*
 * An Entity Framework Core migration tied to DatabaseContext by its attributes, whose Up step
 * leaves the schema unchanged.
 */
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250318045011_CustomFieldTicket_TblUpdated")]
    public partial class CustomFieldTicket_TblUpdated : Migration
    {
        /// <summary>
        /// Applying it issues no schema operations, though EF Core still records the migration id
        /// in its history table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
