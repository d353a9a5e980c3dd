/*
 * Read shape for one deal shown on a contact: its pipeline Id and name, amount and closing date as
 * strings, timestamps in raw and string form, and a user name.
 */
namespace obnora.DTO.Global.ListDto.ContactDtos
{
    public class ViewDealsInContactDto

    {
        public Guid Id { get; set; }

        public Guid PipelineId { get; set; }

        public string? PipelineName { get; set; }

        public string? Name { get; set; }

        public string? Amount { get; set; }

        public string? ClosingDate { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public string? FormattedCreatedAt { get; set; }

        public string? FormattedUpdatedAt { get; set; }

        public string? UserName { get; set; }
    }
}
