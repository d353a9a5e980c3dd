using obnora.Configurations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace obnora.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250415144738_AddedExpectedTimeONBOardsTable")]
    public partial class AddedExpectedTimeONBOardsTable : Migration
    {
    }
}
