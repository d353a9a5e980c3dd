/*
 * Entity Framework Core migration whose upgrade step makes no schema change.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    public partial class AddedMovedAtOnDeals : Migration
    {
        /// <summary>
        /// Empty body: applying it runs no database operations.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
