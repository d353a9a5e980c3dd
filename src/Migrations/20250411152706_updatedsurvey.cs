/*
 * Reshapes how contact surveys link to their questions. Up replaces the composite (ContactId,
 * SurveyId) primary key of contactSurveys with a single-column key on Id, removes the two-column
 * reference from contactSurveyQuestions, and points both remaining reference columns at Id. Down
 * reverses each step in mirror order, restoring the composite key, the alternate key on Id and the
 * two-column foreign key. In both directions foreign keys are dropped first and added last,
 * because a key cannot be removed while a constraint still depends on it.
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
    [Migration("20250411152706_updatedsurvey")]
    public partial class updatedsurvey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both constraints that reference contactSurveys go first: the composite one depends
            // on the primary key and the other on the alternate key on Id, so neither key could be
            // dropped while they exist.
            migrationBuilder.DropForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_ContactSurveyContactId_ContactSurveySurveyId",
                table: "contactSurveyQuestions");

            migrationBuilder.DropForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_CustomerSurveyId",
                table: "contactSurveyQuestions");

            // The alternate key on Id is removed before Id becomes the primary key, which leaves a
            // single key on that column.
            migrationBuilder.DropUniqueConstraint(
                name: "AK_contactSurveys_Id",
                table: "contactSurveys");

            migrationBuilder.DropPrimaryKey(
                name: "PK_contactSurveys",
                table: "contactSurveys");

            // The index and the column it covers are dropped only after the constraint that used
            // them; the other half of the pair, ContactSurveySurveyId, is kept and renamed below.
            migrationBuilder.DropIndex(
                name: "IX_contactSurveyQuestions_ContactSurveyContactId_ContactSurveySurveyId",
                table: "contactSurveyQuestions");

            migrationBuilder.DropColumn(
                name: "ContactSurveyContactId",
                table: "contactSurveyQuestions");

            migrationBuilder.RenameColumn(
                name: "CustomerSurveyId",
                table: "contactSurveyQuestions",
                newName: "ContactSurveyId");

            // The column keeps its contents under the new name. Once the foreign key at the end of
            // Up is added, each non-null value here must match a contactSurveys.Id, or creating
            // that constraint fails.
            migrationBuilder.RenameColumn(
                name: "ContactSurveySurveyId",
                table: "contactSurveyQuestions",
                newName: "ContactSurveyId1");

            migrationBuilder.RenameIndex(
                name: "IX_contactSurveyQuestions_CustomerSurveyId",
                table: "contactSurveyQuestions",
                newName: "IX_contactSurveyQuestions_ContactSurveyId");

            // The column is non-nullable, so existing rows are filled with the given default when
            // it is added.
            migrationBuilder.AddColumn<Guid>(
                name: "ContactContactId",
                table: "contactSurveyQuestions",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddPrimaryKey(
                name: "PK_contactSurveys",
                table: "contactSurveys",
                column: "Id");

            // With the composite key gone, ContactId no longer leads any index, so a separate
            // index is created for it.
            migrationBuilder.CreateIndex(
                name: "IX_contactSurveys_ContactId",
                table: "contactSurveys",
                column: "ContactId");

            migrationBuilder.CreateIndex(
                name: "IX_contactSurveyQuestions_ContactSurveyId1",
                table: "contactSurveyQuestions",
                column: "ContactSurveyId1");

            migrationBuilder.AddForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_ContactSurveyId",
                table: "contactSurveyQuestions",
                column: "ContactSurveyId",
                principalTable: "contactSurveys",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Unlike the cascading key above, this one gives no onDelete, so EF Core's default
            // NoAction applies and deleting a survey does not cascade through this column.
            migrationBuilder.AddForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_ContactSurveyId1",
                table: "contactSurveyQuestions",
                column: "ContactSurveyId1",
                principalTable: "contactSurveys",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // As in Up, the constraints on the single-column key are dropped before
            // PK_contactSurveys can be removed.
            migrationBuilder.DropForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_ContactSurveyId",
                table: "contactSurveyQuestions");

            migrationBuilder.DropForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_ContactSurveyId1",
                table: "contactSurveyQuestions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_contactSurveys",
                table: "contactSurveys");

            migrationBuilder.DropIndex(
                name: "IX_contactSurveys_ContactId",
                table: "contactSurveys");

            migrationBuilder.DropIndex(
                name: "IX_contactSurveyQuestions_ContactSurveyId1",
                table: "contactSurveyQuestions");

            // Dropping this column discards its values, and nothing in Down copies them elsewhere.
            migrationBuilder.DropColumn(
                name: "ContactContactId",
                table: "contactSurveyQuestions");

            migrationBuilder.RenameColumn(
                name: "ContactSurveyId1",
                table: "contactSurveyQuestions",
                newName: "ContactSurveySurveyId");

            migrationBuilder.RenameColumn(
                name: "ContactSurveyId",
                table: "contactSurveyQuestions",
                newName: "CustomerSurveyId");

            migrationBuilder.RenameIndex(
                name: "IX_contactSurveyQuestions_ContactSurveyId",
                table: "contactSurveyQuestions",
                newName: "IX_contactSurveyQuestions_CustomerSurveyId");

            // The column is re-added as nullable with no default, so every existing row gets null;
            // the values Up removed are not brought back.
            migrationBuilder.AddColumn<Guid>(
                name: "ContactSurveyContactId",
                table: "contactSurveyQuestions",
                type: "uniqueidentifier",
                nullable: true);

            // The alternate key on Id must exist before the cascading foreign key on
            // CustomerSurveyId is re-added, because Id stops being the primary key in the next
            // step.
            migrationBuilder.AddUniqueConstraint(
                name: "AK_contactSurveys_Id",
                table: "contactSurveys",
                column: "Id");

            // Adding this key fails if any two rows share the same ContactId and SurveyId pair.
            migrationBuilder.AddPrimaryKey(
                name: "PK_contactSurveys",
                table: "contactSurveys",
                columns: new[] { "ContactId", "SurveyId" });

            migrationBuilder.CreateIndex(
                name: "IX_contactSurveyQuestions_ContactSurveyContactId_ContactSurveySurveyId",
                table: "contactSurveyQuestions",
                columns: new[] { "ContactSurveyContactId", "ContactSurveySurveyId" });

            // ContactSurveyContactId is null in every existing row, so SQL Server does not check
            // this two-column reference for those rows until the column is filled in.
            migrationBuilder.AddForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_ContactSurveyContactId_ContactSurveySurveyId",
                table: "contactSurveyQuestions",
                columns: new[] { "ContactSurveyContactId", "ContactSurveySurveyId" },
                principalTable: "contactSurveys",
                principalColumns: new[] { "ContactId", "SurveyId" });

            migrationBuilder.AddForeignKey(
                name: "FK_contactSurveyQuestions_contactSurveys_CustomerSurveyId",
                table: "contactSurveyQuestions",
                column: "CustomerSurveyId",
                principalTable: "contactSurveys",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
