/*
 * An Entity Framework Core migration that renames the ReasonRemark table to ReasonRemarks and
 * renames its key, index and foreign-key names to match. Up drops both foreign keys and the
 * primary key, renames the table and its two indexes, then re-adds the keys under the new names.
 * Down runs the same steps in the same order with the names swapped, restoring the singular names.
 */
using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250302045901_ReasonRemarksAddedtbl")]
    public partial class ReasonRemarksAddedtbl : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint names embed the table name, so both foreign keys are dropped here and
            // recreated under the plural name after the rename.
            migrationBuilder.DropForeignKey(
                name: "FK_ReasonRemark_Reasons_ReasonId",
                table: "ReasonRemark");

            migrationBuilder.DropForeignKey(
                name: "FK_ReasonRemark_Users_UserId",
                table: "ReasonRemark");

            // The primary key is dropped only so it can be re-added as PK_ReasonRemarks on the
            // same Id column.
            migrationBuilder.DropPrimaryKey(
                name: "PK_ReasonRemark",
                table: "ReasonRemark");

            // A rename keeps the existing rows, so no remark data is copied or lost.
            migrationBuilder.RenameTable(
                name: "ReasonRemark",
                newName: "ReasonRemarks");

            // The rename has already run by this point, so the index is looked up under the new
            // table name ReasonRemarks.
            migrationBuilder.RenameIndex(
                name: "IX_ReasonRemark_UserId",
                table: "ReasonRemarks",
                newName: "IX_ReasonRemarks_UserId");

            migrationBuilder.RenameIndex(
                name: "IX_ReasonRemark_ReasonId",
                table: "ReasonRemarks",
                newName: "IX_ReasonRemarks_ReasonId");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ReasonRemarks",
                table: "ReasonRemarks",
                column: "Id");

            // Cascade means deleting a Reason also deletes its remarks.
            migrationBuilder.AddForeignKey(
                name: "FK_ReasonRemarks_Reasons_ReasonId",
                table: "ReasonRemarks",
                column: "ReasonId",
                principalTable: "Reasons",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // No onDelete is given here, so this key takes the method's default action, unlike the
            // cascading Reason key.
            migrationBuilder.AddForeignKey(
                name: "FK_ReasonRemarks_Users_UserId",
                table: "ReasonRemarks",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up step for step, removing the plural-named constraints before renaming the
            // table back.
            migrationBuilder.DropForeignKey(
                name: "FK_ReasonRemarks_Reasons_ReasonId",
                table: "ReasonRemarks");

            migrationBuilder.DropForeignKey(
                name: "FK_ReasonRemarks_Users_UserId",
                table: "ReasonRemarks");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ReasonRemarks",
                table: "ReasonRemarks");

            migrationBuilder.RenameTable(
                name: "ReasonRemarks",
                newName: "ReasonRemark");

            // The table is already back to ReasonRemark here, so the index is found under the
            // singular table name.
            migrationBuilder.RenameIndex(
                name: "IX_ReasonRemarks_UserId",
                table: "ReasonRemark",
                newName: "IX_ReasonRemark_UserId");

            migrationBuilder.RenameIndex(
                name: "IX_ReasonRemarks_ReasonId",
                table: "ReasonRemark",
                newName: "IX_ReasonRemark_ReasonId");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ReasonRemark",
                table: "ReasonRemark",
                column: "Id");

            // Restores the same cascade rule that Up applied, so a round trip leaves delete
            // behaviour unchanged.
            migrationBuilder.AddForeignKey(
                name: "FK_ReasonRemark_Reasons_ReasonId",
                table: "ReasonRemark",
                column: "ReasonId",
                principalTable: "Reasons",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ReasonRemark_Users_UserId",
                table: "ReasonRemark",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id");
        }
    }
}
