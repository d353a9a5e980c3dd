/*
 * An Entity Framework Core migration that applies no schema changes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace obnora.Migrations
{
    public partial class addedLinkedConversationFolderAndOthersOnDealsTable : Migration
    {
        /// <summary>
        /// The empty body means applying this migration alters no tables or columns.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
        public addedLinkedConversationFolderAndOthersOnDealsTable()
        {
        }
    }
}
