using obnora.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace obnora.Migrations
{
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250411152706_updatedsurvey")]
    public partial class updatedsurvey : Migration
    {
    }
}
