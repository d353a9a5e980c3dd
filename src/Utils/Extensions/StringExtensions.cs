/*
 * Makes a string usable as an Excel worksheet name.
 */
namespace obnora.Utils.Extensions
{
    public static class StringExtensions
    {
        public static string SanitizeSheetName(this string name)
        {
            char[] invalidChars = ['\\', '/', '*', '?', '[', ']', ':'];
            // Splitting with RemoveEmptyEntries turns each run of forbidden characters into one
            // underscore and drops any at the ends. For example, "Q1/Q2: Sales" becomes "Q1_Q2_
            // Sales".
            string sanitized = string.Join("_", name.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));

            return sanitized.Length > 31 ? sanitized[..31] : sanitized; // Excel sheet name max length is 31 chars
        }
    }
}
