/*
 * Defines an Entity Framework Core migration whose upgrade step issues no schema operations.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace obnora.Migrations
{
    /// <inheritdoc />
    public partial class addedLinkedAccountIdOnPipelineTables : Migration
    {
        /// <summary>
        /// The body adds nothing to the builder, so applying this migration leaves the database
        /// schema unchanged.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
