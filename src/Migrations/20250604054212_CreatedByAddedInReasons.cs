/*
 * Adds an optional link from each Reasons row to the Users row that created it, as an Entity
 * Framework Core migration. Up adds a nullable Guid column, indexes it and ties it to Users.Id by
 * a foreign key. Down undoes those steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(obnora.Configurations.DatabaseContext))]
    [Migration("20250604054212_CreatedByAddedInReasons")]
    public partial class CreatedByAddedInReasons : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist get null instead of needing a creator value
            // when the column is added.
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedById",
                table: "Reasons",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Reasons_CreatedById",
                table: "Reasons",
                column: "CreatedById");

            // No delete action is passed here.
            migrationBuilder.AddForeignKey(
                name: "FK_Reasons_Users_CreatedById",
                table: "Reasons",
                column: "CreatedById",
                principalTable: "Users",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key and index must go before the column, since the column can't be dropped while
            // they still refer to it.
            migrationBuilder.DropForeignKey(
                name: "FK_Reasons_Users_CreatedById",
                table: "Reasons");

            migrationBuilder.DropIndex(
                name: "IX_Reasons_CreatedById",
                table: "Reasons");

            // Any creator links stored since Up ran are lost here.
            migrationBuilder.DropColumn(
                name: "CreatedById",
                table: "Reasons");
        }
    }
}
