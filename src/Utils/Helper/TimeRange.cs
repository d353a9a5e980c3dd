/*
 * Inclusive range check on calendar dates that ignores the time of day.
 */
namespace obnora.Utils.Helper
{
    public static class TimeRange
    {
        public static bool IsWithinDateRange(this DateTime date, DateTime start, DateTime end)
        {
           return date.Date >= start.Date && date.Date <= end.Date;
        }
  
    }

}
