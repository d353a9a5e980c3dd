// Stand-in for the ExpressTimezone package, which no registry here serves: the two conversions
// that TimezoneHelper calls, done with the system's time-zone database (IANA or Windows ids).
namespace ExpressTimezone
{
    public static class ExpressTimeZone
    {
        public static DateTime UTCToRegionalTime(DateTime utc, string timezone)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById(timezone));
        }

        public static DateTime RegionalTimeToUTC(DateTime regional, string timezone)
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(regional, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(timezone));
        }
    }
}
