/*
 * Reads a user's timezone through a DatabaseContext, converts times between UTC and local, and
 * gives the user's regional current time.
 */
using obnora.Configurations;

using Microsoft.EntityFrameworkCore;

namespace obnora.Utils.Helper.TimezoneHelpers;

public interface ITimezoneHelper
{
	Task<string> GetTimezone(Guid userId, DatabaseContext dbContext);
	/// <summary>
	/// When userTimezone is omitted, both conversions assume America/Los_Angeles.
	/// </summary>
	DateTime ConvertToLocalTime(DateTime dateTime, string userTimezone = "America/Los_Angeles");
	DateTime ConvertToUtc(DateTime dateTime, string userTimezone = "America/Los_Angeles");
	DateTime GetUserRegionalNow();
}
