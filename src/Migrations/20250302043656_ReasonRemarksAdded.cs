/*
 * Registers an Entity Framework Core migration for DatabaseContext that makes no schema change
 * when it is applied.
 */
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250302043656_ReasonRemarksAdded")]
    public partial class ReasonRemarksAdded : Migration
    {
        /// <summary>
        /// The empty body means that applying this migration only records its identifier in the
        /// migrations history table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
