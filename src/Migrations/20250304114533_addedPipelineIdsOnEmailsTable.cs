/*
 * Registers an Entity Framework Core migration for DatabaseContext; applying it only records its
 * identifier in the migrations history, as Up changes no schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using obnora.Configurations;

#nullable disable

namespace obnora.Migrations
{
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250304114533_addedPipelineIdsOnEmailsTable")]
    /// <inheritdoc />
    public partial class addedPipelineIdsOnEmailsTable : Migration
    {
        /// <summary>
        /// No operations are added to migrationBuilder, so no tables or columns change.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
