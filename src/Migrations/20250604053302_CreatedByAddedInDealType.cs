/*
 * Entity Framework Core migration linking each deal type to the user who created it: Up adds a
 * nullable CreatedById column to DealTypes, indexes it and ties it to Users.Id, and Down undoes
 * these in reverse order.
 */
using System;
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250604053302_CreatedByAddedInDealType")]
    public partial class CreatedByAddedInDealType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing DealTypes rows can take the new column without a creator
            // value.
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedById",
                table: "DealTypes",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_DealTypes_CreatedById",
                table: "DealTypes",
                column: "CreatedById");

            // No onDelete argument, so the NoAction default applies and the database blocks
            // deleting a user who is still referenced here.
            migrationBuilder.AddForeignKey(
                name: "FK_DealTypes_Users_CreatedById",
                table: "DealTypes",
                column: "CreatedById",
                principalTable: "Users",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because the column cannot be dropped while a foreign key
            // still refers to it.
            migrationBuilder.DropForeignKey(
                name: "FK_DealTypes_Users_CreatedById",
                table: "DealTypes");

            migrationBuilder.DropIndex(
                name: "IX_DealTypes_CreatedById",
                table: "DealTypes");

            migrationBuilder.DropColumn(
                name: "CreatedById",
                table: "DealTypes");
        }
    }
}
