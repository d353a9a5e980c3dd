/*
 * Registers an Entity Framework Core migration for DatabaseContext whose upgrade step adds no
 * schema operations.
 */
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250307113616_addedLinkedEmailAddressOnTicketsTable")]
    public partial class addedLinkedEmailAddressOnTicketsTable : Migration
    {
        /// <summary>
        /// The empty body queues no operations on the builder, so applying this migration leaves
        /// the schema unchanged.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
