#pragma warning disable MA0017, MA0062, MA0069, MA0094
using obnora.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace obnora.Migrations
{
    [DbContext(typeof(DatabaseContext))]
    [Migration("20250304150139_modifiedEmailPipelineRelationsTable")]
    public partial class modifiedEmailPipelineRelationsTable : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
#pragma warning restore MA0017, MA0062, MA0069, MA0094
