/*
 * An Entity Framework Core migration tied to DatabaseContext by its attributes; applying it leaves
 * the schema unchanged.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250314030108_ChangesToProductTable")]
    public partial class ChangesToProductTable : Migration
    {
        /// <summary>
        /// Empty body, so applying this only records its migration id in EF's history table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
