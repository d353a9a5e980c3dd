namespace obnora.DTO.Mfa
{
    // Code that proves the user: the e-mail OTP sent through api/OTP/send-otp, or the authenticator's TOTP.
    public class EnableDisableMfaRequest
    {
        public string Code { get; set; } = string.Empty;
    }

    public class Update2FaEnabledRequest
    {
        public bool Is2FaEnabled { get; set; }
    }
}
