/*
 * Adds three nullable datetime2 columns (FirstResponseTime, TicketClosedAt and TicketCreatedAt) to
 * the Deals table when applied, and drops the same three when rolled back. Entity Framework Core
 * runs Up on update and Down on revert, and the attributes bind the migration to DatabaseContext
 * and its ordering id.
 */
using System;
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250319084118_addedTicketCreationResponseTimeOnTicketsTable")]
    public partial class addedTicketCreationResponseTimeOnTicketsTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The columns are nullable, so rows already in Deals get NULL in each new column
            // instead of needing a default value.
            migrationBuilder.AddColumn<DateTime>(
                name: "FirstResponseTime",
                table: "Deals",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "TicketClosedAt",
                table: "Deals",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "TicketCreatedAt",
                table: "Deals",
                type: "datetime2",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any timestamps stored in them, so rolling back loses
            // that data.
            migrationBuilder.DropColumn(
                name: "FirstResponseTime",
                table: "Deals");

            migrationBuilder.DropColumn(
                name: "TicketClosedAt",
                table: "Deals");

            migrationBuilder.DropColumn(
                name: "TicketCreatedAt",
                table: "Deals");
        }
    }
}
