/*
 * Declares an Entity Framework Core migration that changes nothing when applied.
 */
using Microsoft.EntityFrameworkCore.Migrations;



#nullable disable



namespace obnora.Migrations
{

    /// <inheritdoc />

    public partial class addSurvey : Migration

    {
        /// <summary>
        /// Empty body, so applying this migration emits no schema operations.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }

        public addSurvey()

        {



        }

    }

}
