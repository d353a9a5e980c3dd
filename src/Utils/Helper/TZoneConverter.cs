/*
 * Converts a DateTime, read as UTC, into the zone named by targetTimezone.
 */
namespace obnora.Utils.Helper
{
    public static class TZoneConverter
    {
        public static DateTime ConvertToTimezone(DateTime date, string targetTimezone)
        {
            try
            {
                TimeZoneInfo utcZone = TimeZoneInfo.Utc;
                // An unknown or unreadable zone id is caught below, logged to the console, and the
                // input is returned unchanged. A date whose Kind is Local makes ConvertTime throw
                // an ArgumentException, which is not caught.
                TimeZoneInfo localZone = TimeZoneInfo.FindSystemTimeZoneById(targetTimezone);
                DateTime localTime = TimeZoneInfo.ConvertTime(date, utcZone, localZone);
                return localTime;
            }
            catch (TimeZoneNotFoundException)
            {
                Console.WriteLine("The registry does not define the " + targetTimezone + " timezone.");
                return date;
            }
            catch (InvalidTimeZoneException)
            {
                Console.WriteLine("Registry data on the " + targetTimezone + " timezone has been corrupted.");
                return date;
            }
        }
    }
}
