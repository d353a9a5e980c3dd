/*
 * Declares a plain data holder that carries a pipeline identifier together with an identifier and
 * a name, all as optional strings.
 */
using CsvHelper;
using CsvHelper.Configuration;
using obnora.Connections;
using obnora.Data;
using obnora.DTO;
using obnora.Models;
using obnora.Services;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using MySqlConnector;

namespace obnora.Repositories.Dashboard
{
    public class PipelineBoardDto
    {
        public string? PipelineId { get; set; }
        public string? Id { get; set; }
        public string? Name { get; set; }
    }
}
