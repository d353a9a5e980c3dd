using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250224105818_initialTicketingSystemMigrations")]
    public partial class initialTicketingSystemMigrations : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
