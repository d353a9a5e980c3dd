/*
 * Contract for authentication: login, registration including Google sign-in, password reset,
 * account verification and email or phone one-time codes. Most methods return a ResponseType, but
 * GetUserByEmail returns the User entity, IsUserExist is synchronous and RegisterWithGoogle
 * returns an ExpandoObject.
 */
using obnora.DTO.Auth;
using obnora.DTO.Mfa;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using Google.Apis.Auth;
using System.Dynamic;

namespace obnora.Repositories;

public interface IAuthRepo
{
    Task<ResponseType> ForgotPassword(ForgotPasswordDto forgotPasswordDto);
    Task<User> GetUserByEmail(string email);
    bool IsUserExist(string email);
    Task<ResponseType> Login(LoginDto dto);
    Task<ResponseType> Me();
    Task<ResponseType> UpdateNewUser(Guid userId);
    Task<ResponseType> RegisterUser(RegisterDto dto); 
    Task<ResponseType> ResetPassword(ResetPasswordDto dto);
    Task<ExpandoObject> RegisterWithGoogle(string idToken);
    Task<ResponseType> VerifyAccount();
    Task<ResponseType> EnableTwoFactorEmailAuthentication(string Email);
    Task<ResponseType> VerifyEmailOtp(string Emailotp, bool IsEmailEnable);
    Task<ResponseType> VerifyPhoneOtp(string phoneotp);
    Task<ResponseType> PhoneVerification(string phone);

    /// <summary>
    /// Transaction control lets a caller group several of the calls above and then either commit
    /// them or roll them back.
    /// </summary>
    Task BeginTransaction();
    Task CommitTransaction();
    Task RollbackTransaction();
}
