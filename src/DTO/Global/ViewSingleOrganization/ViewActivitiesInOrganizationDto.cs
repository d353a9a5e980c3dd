/*
 * Shapes one activity row in an organization's view: its assigned users and team as id-and-name
 * pairs, its name, status and closing date, and its timestamps.
 */
namespace obnora.DTO.Global.ListDto.OrganizationDtos
{
    public class ViewActivitiesInOrganizationDto
    {
        public Guid Id { get; set; }

        public string? UserName { get; set; }

        public string Type { get; set; }

        public List<ViewUserInActivitiesOrganizationDto> Users { get; set; }

        public ViewTeamInActivitiesOrganizationDto Team { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The closing date is carried as text rather than a DateTime.
        /// </summary>
        public string ClosingDate { get; set; }

        public string? Status { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// The formatted strings sit beside the raw CreatedAt and UpdatedAt values, so both forms
        /// reach the client.
        /// </summary>
        public string FormattedCreatedAt { get; set; }
        public string FormattedUpdatedAt { get; set; }

        /// <summary>
        /// Nullable, so an activity need not be tied to a deal.
        /// </summary>
        public Guid? DealId { get; set; }
    }

    public class ViewUserInActivitiesOrganizationDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class ViewTeamInActivitiesOrganizationDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
