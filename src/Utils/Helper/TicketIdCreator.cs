/*
 * Produces the next sequential ticket id from the previous one.
 */
using System.Text.RegularExpressions;

namespace obnora.Utils.Helper
{
    public class TicketIdCreator
    {
        public static string GenerateTicketId(string ticketId)
        {
            if (!string.IsNullOrEmpty(ticketId))
            {
                // The pattern is unanchored, so the first "TK-" followed by digits anywhere in the
                // string is used. "TK-000041" returns "TK-000042", and since D6 only pads, 999999
                // becomes "TK-1000000". Null, empty or non-matching input starts at "TK-000001".
                var match = Regex.Match(ticketId, @"TK-(\d+)");
                if (match.Success)
                {
                    var number = int.Parse(match.Groups[1].Value);
                    return $"TK-{(number + 1):D6}";
                }
                else
                {
                    return "TK-000001";
                }
            }
            else
            {
                return "TK-000001";
            }


        }
    }
}
