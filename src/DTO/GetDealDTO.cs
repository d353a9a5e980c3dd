/*
 * Short deal summary: name, optional amount, closing date as text, creation time.
 */
namespace obnora.DTO
{
    public class GetDealDto
    {
        public string? Name { get; set; }
        public double? Amount { get; set; }
        public string? ClosingDate { get; set; }
        public DateTime CreatedAt { get; set; }

    }
}
