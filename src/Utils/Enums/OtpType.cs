/*
 * Kinds of one-time code, covering email and phone verification, password reset, two-factor and
 * MFA; values run 0 to 4, with matching Display names.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;
    public enum OtpType
    {
        [Display(Name="EmailVerification")]
        EmailVerification,
        
        [Display(Name="PasswordReset")]
        PasswordReset,
        
        [Display(Name="TwoFactorAuth")]
        TwoFactorAuth,
        
        [Display(Name="MFAOTP")]
        MFAOTP,
        
        [Display(Name="PhoneVerification")]
        PhoneVerification
    } 
