/*
 * Entity Framework Core migration that adds a nullable ExpectedTime column of SQL type time to
 * Boards on upgrade and drops it on rollback.
 */
using System;
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250415144738_AddedExpectedTimeONBOardsTable")]
    public partial class AddedExpectedTimeONBOardsTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing Boards rows simply hold NULL here, so no default value is
            // needed.
            migrationBuilder.AddColumn<TimeSpan>(
                name: "ExpectedTime",
                table: "Boards",
                type: "time",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards any ExpectedTime values stored since the upgrade.
            migrationBuilder.DropColumn(
                name: "ExpectedTime",
                table: "Boards");
        }
    }
}
