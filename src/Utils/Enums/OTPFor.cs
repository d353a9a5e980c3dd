/*
 * OTP purposes numbered from 1, so a zero value names no member.
 */
namespace obnora.Utils.Enums;

public enum OTPFor
{
    ProfileChangePassword = 1,
    ProfileEmailChangeOldEmailOTP,
    ProfileEmailChangeNewEmailOTP
}
