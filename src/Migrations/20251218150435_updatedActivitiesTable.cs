/*
 * Migrates the Activities table in both directions through Entity Framework Core on SQL Server
 * column types. Up removes nine scheduling, grouping and outcome columns and renames
 * ExpectedOutcome to DueTime. Down undoes the rename and adds the nine columns back as nullable
 * columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using obnora.Configurations;

#nullable disable

namespace obnora.Migrations
{
    [DbContext(typeof(DatabaseContext))]
    [Migration("20251218150435_updatedActivitiesTable")]
    /// <inheritdoc />
    public partial class updatedActivitiesTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values for every row, so running Up and then
            // Down leaves these nine columns empty.
            migrationBuilder.DropColumn(
                name: "ActualOutcome",
                table: "Activities");

            migrationBuilder.DropColumn(
                name: "EndTime",
                table: "Activities");

            migrationBuilder.DropColumn(
                name: "GroupId",
                table: "Activities");

            migrationBuilder.DropColumn(
                name: "Priority",
                table: "Activities");

            migrationBuilder.DropColumn(
                name: "ReminderTime",
                table: "Activities");

            migrationBuilder.DropColumn(
                name: "ReminderType",
                table: "Activities");

            migrationBuilder.DropColumn(
                name: "RepeatType",
                table: "Activities");

            migrationBuilder.DropColumn(
                name: "RepeatUntil",
                table: "Activities");

            migrationBuilder.DropColumn(
                name: "StartTime",
                table: "Activities");

            // A rename keeps each row's existing value and the column's type, so DueTime starts
            // out holding whatever ExpectedOutcome held.
            migrationBuilder.RenameColumn(
                name: "ExpectedOutcome",
                table: "Activities",
                newName: "DueTime");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reversing the rename restores the DueTime data under its earlier name. Nothing else
            // in Down touches that column.
            migrationBuilder.RenameColumn(
                name: "DueTime",
                table: "Activities",
                newName: "ExpectedOutcome");

            // Every re-added column is nullable, so existing rows take null instead of needing a
            // default value.
            migrationBuilder.AddColumn<string>(
                name: "ActualOutcome",
                table: "Activities",
                type: "nvarchar(max)",
                nullable: true);

            // The TimeOnly columns map to SQL Server "time" and hold only a time of day.
            migrationBuilder.AddColumn<TimeOnly>(
                name: "EndTime",
                table: "Activities",
                type: "time",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "GroupId",
                table: "Activities",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Priority",
                table: "Activities",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<TimeOnly>(
                name: "ReminderTime",
                table: "Activities",
                type: "time",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ReminderType",
                table: "Activities",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "RepeatType",
                table: "Activities",
                type: "int",
                nullable: true);

            // RepeatUntil comes back as a full date and time in datetime2, unlike the time-only
            // columns around it.
            migrationBuilder.AddColumn<DateTime>(
                name: "RepeatUntil",
                table: "Activities",
                type: "datetime2",
                nullable: true);

            // StartTime is the last of the nine columns that Up dropped, which completes the
            // restored shape of the table.
            migrationBuilder.AddColumn<TimeOnly>(
                name: "StartTime",
                table: "Activities",
                type: "time",
                nullable: true);
        }
    }
}
