/*
 * Request carrying an MFA session timeout type, an optional timeout value and a user id as text.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO
{
    public class ConfigureMfaSessionRequest
    {
        public int TimeoutType { get; set; }
        public int? Timeout { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string userId { get; set; } = string.Empty;
       
    }
}
