using System;
using obnora.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250604060144_CreatedByAddedInNoteTemplates")]
    public partial class CreatedByAddedInNoteTemplates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedById",
                table: "NoteTemplates",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_NoteTemplates_CreatedById",
                table: "NoteTemplates",
                column: "CreatedById");

            migrationBuilder.AddForeignKey(
                name: "FK_NoteTemplates_Users_CreatedById",
                table: "NoteTemplates",
                column: "CreatedById",
                principalTable: "Users",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_NoteTemplates_Users_CreatedById",
                table: "NoteTemplates");

            migrationBuilder.DropIndex(
                name: "IX_NoteTemplates_CreatedById",
                table: "NoteTemplates");

            migrationBuilder.DropColumn(
                name: "CreatedById",
                table: "NoteTemplates");
        }
    }
}
