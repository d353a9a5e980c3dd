/*
 * Converts each item's CreatedAt and UpdatedAt to the given zone in place and fills the formatted
 * strings, joining dateFormat and timeformat with a space.
 */
namespace obnora.Utils.Helper.TimezoneHelpers
{
    public static class TimezoneHelperExtensions
    {
        public static void ConvertDatesToLocalTime<T>(this List<T> list, ITimezoneHelper timezoneHelper, string timezone, string dateFormat, string timeformat) where T : ITimezoneAware
        {
            foreach (var item in list)
            {
                // The timestamps are overwritten, so running this twice on the same list shifts
                // them twice.
                item.CreatedAt = timezoneHelper.ConvertToLocalTime(item.CreatedAt, timezone);
                item.UpdatedAt = timezoneHelper.ConvertToLocalTime(item.UpdatedAt, timezone);
                item.FormattedCreatedAt = item.CreatedAt.ToString(dateFormat + " " + timeformat);
                item.FormattedUpdatedAt = item.UpdatedAt.ToString(dateFormat + " "+ timeformat);
            }
        }
    }
}
