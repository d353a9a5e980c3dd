/*
 * Request bodies for one-time codes. Sending names the target mode and purpose, and verifying adds
 * the received code.
 */
using obnora.Utils.Enums;

namespace obnora.DTO.Otp
{
    public class SendOtpRequest
    {
        public OtpTargetType Mode { get; set; }
        public OtpType Type { get; set; }
    }

    public class VerifyOtpRequest
    {
        public OtpTargetType Mode { get; set; }
        public OtpType Type { get; set; }
        public string Code { get; set; } = string.Empty;
    }
}
