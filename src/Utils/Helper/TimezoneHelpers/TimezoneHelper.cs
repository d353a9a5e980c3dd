/*
 * Converts between UTC and a user's regional time. GetTimezone reads the user's saved zone and
 * GetUserRegionalNow reads it from the JWT, both falling back to America/Los_Angeles. Conversions
 * in both directions go through ExpressTimeZone. ConvertStringToUtcNow turns an HH:mm clock time
 * into a UTC instant on the user's current local date.
 */
using obnora.Configurations;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using ExpressTimezone;

namespace obnora.Utils.Helper.TimezoneHelpers
{

    public class TimezoneHelper : ITimezoneHelper
    {
        private readonly IJwtToken _jwtToken;

        public TimezoneHelper(IJwtToken _jwtToken)
        {
            this._jwtToken = _jwtToken;
        }
        public async Task<string> GetTimezone(Guid userId, DatabaseContext dbContext)
        {
            // A missing user, Setting or TimeZone all fall through the null-conditional chain to
            // the default.
            string? timezone = (await dbContext.Users
                                        .Include(u => u.Setting)
                                        .Where(u => u.Id == userId)
                                        .FirstOrDefaultAsync())?.Setting?.TimeZone ?? "America/Los_Angeles";
            return timezone;
        }

        public DateTime ConvertToLocalTime(DateTime dateTime, string userTimezone = "America/Los_Angeles")
        {
            return ExpressTimeZone.UTCToRegionalTime(dateTime, userTimezone);
        }

        public DateTime ConvertToUtc(DateTime dateTime, string userTimezone = "America/Los_Angeles")
        {
           return ExpressTimeZone.RegionalTimeToUTC(dateTime,userTimezone);
        }

        public DateTime ConvertStringToUtcNow(string timeString, string userTimezone = "America/Los_Angeles")
        {
            // Today is taken in the user's zone, so near midnight it can differ from the UTC date.
            // An unknown zone id throws here. The string must be exactly HH:mm: "09:30" in a zone
            // at UTC−7 gives 16:30 UTC, and any other format throws FormatException.
            var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(userTimezone)).Date;
            var dateTimeString = today.ToString("yyyy-MM-dd") + " " + timeString;
            
            if (DateTime.TryParseExact(dateTimeString, "yyyy-MM-dd HH:mm", 
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var localTime))
            {
                var timezone = TimeZoneInfo.FindSystemTimeZoneById(userTimezone);
                // The parsed time has an unspecified Kind, so it is read as local to the zone.
                // ConvertTimeToUtc throws for a time skipped by a daylight-saving change.
                var utcTime = TimeZoneInfo.ConvertTimeToUtc(localTime, timezone).ToUniversalTime();
                return utcTime;
            }
            
            throw new FormatException("Invalid time string format");
        }

        public DateTime GetUserRegionalNow()
        {
            string userTimezone = _jwtToken.ExtractTimezone() ?? "America/Los_Angeles";
            return ConvertToLocalTime(DateTime.UtcNow, userTimezone);
        }




    }
}
