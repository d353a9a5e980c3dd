/*
 * Shapes a pipeline drop-down entry: the pipeline's id and name, with its tickets as
 * GenericResponse id–name pairs.
 */
namespace obnora.Responses
{
    public class PiplineDdlResponse
    {
        public Guid Id { get; set; }
        public string? Pipeline { get; set; }
        public List<GenericResponse> Tickets { get; set; } = new();
    }

    public class GenericResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }
}
