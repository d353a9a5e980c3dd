/*
 * Pipeline name with an optional deal count, as listed on contacts and organizations.
 */
using obnora.Utils.Enums;

namespace obnora.DTO
{
    public class PipeLineDto
    {
        public string? pipeLineName { get; set; }
        public int? dealsCount { get; set; }
    }

}
