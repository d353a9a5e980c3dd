/*
 * Adds a nullable CreatedById column to Emails that points at a row in Users, and removes it again
 * on rollback. Up creates the column, then its index, then the foreign key. Down undoes these
 * steps in reverse order.
 */
using System;
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250604061140_CreatedByAddedInEmails")]
    public partial class CreatedByAddedInEmails : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Emails rows can stay without a creator value when the column
            // is added.
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedById",
                table: "Emails",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Emails_CreatedById",
                table: "Emails",
                column: "CreatedById");

            // Runs after the column exists; any non-null CreatedById must match an Id in Users.
            migrationBuilder.AddForeignKey(
                name: "FK_Emails_Users_CreatedById",
                table: "Emails",
                column: "CreatedById",
                principalTable: "Users",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key is dropped first because the index and column below are what it depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_Emails_Users_CreatedById",
                table: "Emails");

            migrationBuilder.DropIndex(
                name: "IX_Emails_CreatedById",
                table: "Emails");

            migrationBuilder.DropColumn(
                name: "CreatedById",
                table: "Emails");
        }
    }
}
