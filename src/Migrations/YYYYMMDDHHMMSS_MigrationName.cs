/*
 * Entity Framework Core migration whose upgrade step adds no schema operations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using obnora.Configurations;

namespace obnora.Migrations
{
    /// <inheritdoc />
    public partial class otpCode : Migration
    {
        /// <summary>
        /// With an empty body, applying this migration leaves the database schema unchanged.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
