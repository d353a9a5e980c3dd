namespace obnora.DTO
{
    // The status of an activity in the organization's activity list.
    public class StatusDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Color { get; set; }
        public string? Type { get; set; }
    }
}
