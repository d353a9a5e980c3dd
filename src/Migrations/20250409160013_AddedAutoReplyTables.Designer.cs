using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using obnora.Configurations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250409160013_AddedAutoReplyTables")]
    public partial class AddedAutoReplyTables : Migration
    {
    }
}
