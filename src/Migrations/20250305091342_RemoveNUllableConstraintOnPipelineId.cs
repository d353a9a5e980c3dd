/*
 * Entity Framework Core migration tied to DatabaseContext by its attributes; its migration
 * identifier orders it among the other migrations, and applying it alters no schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using obnora.Configurations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace obnora.Migrations
{
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250305091342_RemoveNUllableConstraintOnPipelineId")]
    public partial class RemoveNUllableConstraintOnPipelineId : Migration
    {
        /// <summary>
        /// The body is empty, so applying this step issues no database commands.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
