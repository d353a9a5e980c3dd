/*
 * Read shapes for a contact's activity list. Each activity carries its type, user name, assigned
 * users, an optional team, status, closing date and timestamps. Two small types give just an Id
 * and name for each user and for the team.
 */
namespace obnora.DTO.Global.ListDto.ContactDtos
{
    public class ViewActivitiesInContactDto

    {
        public Guid Id { get; set; }

        public string? UserName { get; set; }

        public string? Type { get; set; }

        public List<ViewUserInActivitiesContactDto>? Users { get; set; }

        public ViewTeamInActivitiesContactDto? Team { get; set; }

        public string? Name { get; set; }

        /// <summary>
        /// The closing date is a string here, not a DateTime.
        /// </summary>
        public string? ClosingDate { get; set; }

        public string? Status { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// The Formatted fields are strings kept beside the raw DateTime values above.
        /// </summary>
        public string? FormattedCreatedAt { get; set; }

        public string? FormattedUpdatedAt { get; set; }

        /// <summary>
        /// Nullable, so an activity need not belong to a deal.
        /// </summary>
        public Guid? DealId { get; set; }
    }

    public class ViewUserInActivitiesContactDto

    {
        public Guid Id { get; set; }

        public string? Name { get; set; }
    }

    public class ViewTeamInActivitiesContactDto

    {
        public Guid Id { get; set; }

        public string? Name { get; set; }
    }
}
