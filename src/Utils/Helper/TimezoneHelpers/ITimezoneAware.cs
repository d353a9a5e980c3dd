/*
 * Pairs created and updated timestamps with formatted string versions for display in a user's
 * timezone.
 */
namespace obnora.Utils.Helper.TimezoneHelpers
{
	public interface ITimezoneAware
	{
		DateTime CreatedAt { get; set; }
		DateTime UpdatedAt { get; set; }
		string FormattedCreatedAt { get; set; }
		string FormattedUpdatedAt { get; set; }
	}
}
