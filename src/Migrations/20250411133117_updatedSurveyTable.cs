/*
 * Reworks the links between contactSurveyQuestions and contactSurveys through an Entity Framework
 * Core migration. Up removes contactSurveys.UserId and its link to Users. It also swaps the
 * question table's CustomerSurvey composite key columns for nullable ContactSurvey ones, and adds
 * a second link from CustomerSurveyId to contactSurveys.Id. Down undoes each step in reverse
 * order. Both methods run as a sequence of schema operations, so the order of calls matters.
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
    [Migration("20250411133117_updatedSurveyTable")]
    public partial class updatedSurveyTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are removed first, because the database refuses to drop an index or
            // column that a constraint still depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_CustomerSurveyContactId_CustomerSurveySurveyId",
                table: "contactSurveyQuestions");

            migrationBuilder.DropForeignKey(
                name: "FK_contactSurveys_Users_UserId",
                table: "contactSurveys");

            // Indexes go next, before their columns, for the same dependency reason.
            migrationBuilder.DropIndex(
                name: "IX_contactSurveys_UserId",
                table: "contactSurveys");

            migrationBuilder.DropIndex(
                name: "IX_contactSurveyQuestions_CustomerSurveyContactId_CustomerSurveySurveyId",
                table: "contactSurveyQuestions");

            // Dropping these columns discards their stored values, and nothing copies them into
            // the new ContactSurvey columns added below.
            migrationBuilder.DropColumn(
                name: "UserId",
                table: "contactSurveys");

            migrationBuilder.DropColumn(
                name: "CustomerSurveyContactId",
                table: "contactSurveyQuestions");

            migrationBuilder.DropColumn(
                name: "CustomerSurveySurveyId",
                table: "contactSurveyQuestions");

            // Both new key columns are nullable, so existing question rows can take them without a
            // default, and a question may have no composite link.
            migrationBuilder.AddColumn<Guid>(
                name: "ContactSurveyContactId",
                table: "contactSurveyQuestions",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ContactSurveySurveyId",
                table: "contactSurveyQuestions",
                type: "uniqueidentifier",
                nullable: true);

            // A foreign key's principal column must be a primary or unique key. This alternate key
            // on Id must exist before the CustomerSurveyId foreign key below can point at it.
            migrationBuilder.AddUniqueConstraint(
                name: "AK_contactSurveys_Id",
                table: "contactSurveys",
                column: "Id");

            // Indexes the new composite foreign key columns so joins and constraint checks on the
            // pair stay efficient.
            migrationBuilder.CreateIndex(
                name: "IX_contactSurveyQuestions_ContactSurveyContactId_ContactSurveySurveyId",
                table: "contactSurveyQuestions",
                columns: new[] { "ContactSurveyContactId", "ContactSurveySurveyId" });

            // CustomerSurveyId is not added in this migration, so this index relies on the column
            // already being in contactSurveyQuestions.
            migrationBuilder.CreateIndex(
                name: "IX_contactSurveyQuestions_CustomerSurveyId",
                table: "contactSurveyQuestions",
                column: "CustomerSurveyId");

            // No onDelete is given here, so this link takes the builder's default action rather
            // than the cascade used by the old composite key.
            migrationBuilder.AddForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_ContactSurveyContactId_ContactSurveySurveyId",
                table: "contactSurveyQuestions",
                columns: new[] { "ContactSurveyContactId", "ContactSurveySurveyId" },
                principalTable: "contactSurveys",
                principalColumns: new[] { "ContactId", "SurveyId" });

            // Deleting a contactSurveys row removes its questions through this key, which targets
            // the alternate key on Id, not the ContactId and SurveyId pair.
            migrationBuilder.AddForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_CustomerSurveyId",
                table: "contactSurveyQuestions",
                column: "CustomerSurveyId",
                principalTable: "contactSurveys",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up in reverse. Both foreign keys go first, including the one that
            // depends on AK_contactSurveys_Id dropped just after.
            migrationBuilder.DropForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_ContactSurveyContactId_ContactSurveySurveyId",
                table: "contactSurveyQuestions");

            migrationBuilder.DropForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_CustomerSurveyId",
                table: "contactSurveyQuestions");

            // This constraint can only be dropped once the CustomerSurveyId foreign key that
            // references it is gone.
            migrationBuilder.DropUniqueConstraint(
                name: "AK_contactSurveys_Id",
                table: "contactSurveys");

            migrationBuilder.DropIndex(
                name: "IX_contactSurveyQuestions_ContactSurveyContactId_ContactSurveySurveyId",
                table: "contactSurveyQuestions");

            migrationBuilder.DropIndex(
                name: "IX_contactSurveyQuestions_CustomerSurveyId",
                table: "contactSurveyQuestions");

            // Dropping these columns loses any ContactSurvey link values written since Up ran.
            migrationBuilder.DropColumn(
                name: "ContactSurveyContactId",
                table: "contactSurveyQuestions");

            migrationBuilder.DropColumn(
                name: "ContactSurveySurveyId",
                table: "contactSurveyQuestions");

            // The restored columns are non-nullable, so rows already in the tables are filled with
            // the given default value.
            migrationBuilder.AddColumn<Guid>(
                name: "UserId",
                table: "contactSurveys",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "CustomerSurveyContactId",
                table: "contactSurveyQuestions",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "CustomerSurveySurveyId",
                table: "contactSurveyQuestions",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Indexes are recreated before the foreign keys that use them, matching the order in
            // which Up removed them.
            migrationBuilder.CreateIndex(
                name: "IX_contactSurveys_UserId",
                table: "contactSurveys",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_contactSurveyQuestions_CustomerSurveyContactId_CustomerSurveySurveyId",
                table: "contactSurveyQuestions",
                columns: new[] { "CustomerSurveyContactId", "CustomerSurveySurveyId" });

            // The restored composite key cascades on delete, unlike the link Up put in its place.
            migrationBuilder.AddForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_CustomerSurveyContactId_CustomerSurveySurveyId",
                table: "contactSurveyQuestions",
                columns: new[] { "CustomerSurveyContactId", "CustomerSurveySurveyId" },
                principalTable: "contactSurveys",
                principalColumns: new[] { "ContactId", "SurveyId" },
                onDelete: ReferentialAction.Cascade);

            // This restores the link from each contact survey to Users by UserId, with cascading
            // delete.
            migrationBuilder.AddForeignKey(
                name: "FK_contactSurveys_Users_UserId",
                table: "contactSurveys",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
