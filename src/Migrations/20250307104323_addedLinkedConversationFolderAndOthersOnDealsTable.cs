using Microsoft.EntityFrameworkCore.Migrations;

namespace obnora.Migrations
{
    public partial class addedLinkedConversationFolderAndOthersOnDealsTable : Migration
    {
        public addedLinkedConversationFolderAndOthersOnDealsTable()
        {
        }
    }
}
