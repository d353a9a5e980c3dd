/*
 * Entity Framework Core migration that gives each EmailSignatures row an optional link to a Users
 * row through a new CreatedById column. Up adds the column, then its index, then the foreign key;
 * Down removes them in reverse order.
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
    [Migration("20250530061346_CreatedByInSignaturesAdded")]
    public partial class CreatedByInSignaturesAdded : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing signatures, which have no creator value, stay valid when the
            // column is added.
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedById",
                table: "EmailSignatures",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_EmailSignatures_CreatedById",
                table: "EmailSignatures",
                column: "CreatedById");

            // The constraint comes after the column it references.
            migrationBuilder.AddForeignKey(
                name: "FK_EmailSignatures_Users_CreatedById",
                table: "EmailSignatures",
                column: "CreatedById",
                principalTable: "Users",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key and index depend on the column, so both are dropped before the column.
            migrationBuilder.DropForeignKey(
                name: "FK_EmailSignatures_Users_CreatedById",
                table: "EmailSignatures");

            migrationBuilder.DropIndex(
                name: "IX_EmailSignatures_CreatedById",
                table: "EmailSignatures");

            migrationBuilder.DropColumn(
                name: "CreatedById",
                table: "EmailSignatures");
        }
    }
}
