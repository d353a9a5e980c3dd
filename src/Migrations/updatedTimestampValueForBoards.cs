/*
 * Defines an Entity Framework Core migration that makes no schema changes when applied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    public partial class updatedTimestampValueForBoards : Migration
    {
        /// <summary>
        /// With an empty body, applying this migration issues no database operations.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
