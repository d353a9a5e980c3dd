/*
 * Reshapes the schema so that a ReasonRemarks row can belong to either a Reason or a Deal, and
 * adds a free-text Remarks column to Deals. Up drops the Reasons foreign key before changing its
 * column, then adds the new column, index and keys. Down undoes each step in reverse dependency
 * order and restores the required ReasonId with cascade delete.
 */
#nullable disable

using System;
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20251216114612_UpdatedReasonRemarks")]
    public partial class UpdatedReasonRemarks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped first because SQL Server rejects altering a column that a
            // foreign key references. It is added back at the end of Up.
            migrationBuilder.DropForeignKey(
                name: "FK_ReasonRemarks_Reasons_ReasonId",
                table: "ReasonRemarks");

            // Making ReasonId nullable lets a remark be tied to a Deal instead of a Reason.
            migrationBuilder.AlterColumn<Guid>(
                name: "ReasonId",
                table: "ReasonRemarks",
                type: "uniqueidentifier",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier");

            migrationBuilder.AddColumn<Guid>(
                name: "DealId",
                table: "ReasonRemarks",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Remarks",
                table: "Deals",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ReasonRemarks_DealId",
                table: "ReasonRemarks",
                column: "DealId");

            // No onDelete is given, so EF Core's default of NoAction applies: deleting a Deal with
            // linked remarks is refused by the database.
            migrationBuilder.AddForeignKey(
                name: "FK_ReasonRemarks_Deals_DealId",
                table: "ReasonRemarks",
                column: "DealId",
                principalTable: "Deals",
                principalColumn: "Id");

            // Re-created without cascade, unlike the key that Down restores. Deleting a Reason now
            // fails while remarks still reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_ReasonRemarks_Reasons_ReasonId",
                table: "ReasonRemarks",
                column: "ReasonId",
                principalTable: "Reasons",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both keys and the index come off before DealId is dropped, since SQL Server will not
            // drop a column that they still depend on.
            migrationBuilder.DropForeignKey(
                name: "FK_ReasonRemarks_Deals_DealId",
                table: "ReasonRemarks");

            migrationBuilder.DropForeignKey(
                name: "FK_ReasonRemarks_Reasons_ReasonId",
                table: "ReasonRemarks");

            migrationBuilder.DropIndex(
                name: "IX_ReasonRemarks_DealId",
                table: "ReasonRemarks");

            migrationBuilder.DropColumn(
                name: "DealId",
                table: "ReasonRemarks");

            migrationBuilder.DropColumn(
                name: "Remarks",
                table: "Deals");

            migrationBuilder.AlterColumn<Guid>(
                name: "ReasonId",
                table: "ReasonRemarks",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            // Cascade restores the earlier rule: deleting a Reason also deletes its remarks.
            migrationBuilder.AddForeignKey(
                name: "FK_ReasonRemarks_Reasons_ReasonId",
                table: "ReasonRemarks",
                column: "ReasonId",
                principalTable: "Reasons",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
