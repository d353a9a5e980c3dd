/*
 * Sends and checks six-digit one-time codes for a logged-in user. SendOTP makes a random code,
 * fills an HTML email template through GetEmailSubjectBody, mails it, and only after the mail
 * succeeds stores an OTP row that expires five minutes later. The caller gets back the row's Id.
 * VerifyOTP loads that row by Id and compares the code, the channel address, the purpose, the
 * expiry and the used flag. Each failed check raises the row's Attempts count until MaxOTPAttempts
 * blocks further checks.
 */
using obnora.Configurations;
using obnora.DTO;
using obnora.Exceptions;
using obnora.Models;
using obnora.Repositories;
using obnora.Repositories.Contracts;
using obnora.Utils.Enums;
using obnora.Utils.Mails;
using obnora.Utils.TokenClaims;
using obnora.Utils.Wrappers;
using FluentValidation.Results;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace obnora.Services
{
	public class OTPService : IOTPService
	{
		private readonly DatabaseContext _context;
		private readonly IMailSender _emailSender;
		private readonly Microsoft.Extensions.Logging.ILogger<OTPService> _logger;
		private readonly IJwtToken _jwt;
		/// <summary>
		/// Checked before any comparison, so once five failures are recorded even the correct code
		/// is refused. For example, Attempts 4 plus one wrong code makes 5, and the next call is
		/// rejected.
		/// </summary>
		private const int MaxOTPAttempts = 5;
		public OTPService(DatabaseContext context, IMailSender emailSender, Microsoft.Extensions.Logging.ILogger<OTPService> logger, IJwtToken jwt)
        {
			this._context = context;
			this._emailSender = emailSender;
			this._logger = logger;
			_jwt = jwt;
		}

		public async Task<ApiResult<SendOTPResponse>> SendOTP(SendOTPRequest request)
		{
			try
			{
				await request.ValidateAsync();
				if(!request.IsValid)
				{
					var errors = (List<ValidationFailure>)request.ValidationResult.Errors;
					return ApiResult.ResponseBadRequest(new Utils.Validations.ErrorList(errors));
				}
				// The token's user id only has to match an existing user; the stored OTP row below
				// holds no user reference.
				var user_in_session = _jwt.ExtractUserId();
				var user = await _context.Users.Where(query => query.Id == user_in_session).FirstOrDefaultAsync();
				if (user == null)
				{
					return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
				}
				string to = request.Email;
				// The upper bound is exclusive, so the code is between 100000 and 999999 and
				// always has six digits.
				var otp = RandomNumberGenerator.GetInt32(100000, 1000000);
				var (subject, body) = await GetEmailSubjectBody(request.OTPFor, otp.ToString());
                // The mail is sent before anything is saved, so a failed send returns an error and
                // leaves no OTP row behind.
                try
                {
					await _emailSender.SendEmail(to, subject, body);
				}
                catch (Exception e)
                {
					_logger.LogInformation(e.InnerException != null ? e.InnerException.Message : e.Message);
					return ApiResult.ResponseServerError(e.InnerException != null ? e.InnerException.Message : e.Message);
                }
				// Expiry uses the local clock, and VerifyOTP compares it against DateTime.Now, so
				// both sides must keep using the same clock kind.
				var time_now = DateTime.Now;
				var model = new OTP
				{
					Channel = request.Channel,
					Code = otp.ToString(),
					Email = request.Email,
					IsUsed = false,
					PhoneNumber = request.PhoneNumber,
					ExpiryTime = time_now.AddMinutes(5),
					OTPFor = request.OTPFor	
				};

                _context.OTP.Add(model);
                await _context.SaveChangesAsync();
				// model.Id is read after SaveChangesAsync, when EF Core has filled in the
				// generated key; the client passes it back to VerifyOTP.
				var response = new SendOTPResponse
				{
					Channel = OTPChannels.Email,
					OTPId = model.Id
				};
                return ApiResult.ResponseSuccess(response, "OTP Sent Successfully!");
            }
			catch (Exception ex)
			{
				// Reports the inner exception's message when there is one, for example a database
				// error wrapped by EF Core.
				return ApiResult.ResponseServerError(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
			}
		}

		public async Task<ApiResult<VerifyOTPResponse>> VerifyOTP(VerifyOTPRequest request)
        {
			try
			{
                await request.ValidateAsync();
				if(!request.IsValid) 
				{
					var errors = (List<ValidationFailure>)request.ValidationResult.Errors;
					return ApiResult.ResponseBadRequest(new Utils.Validations.ErrorList(errors));
				}
				// The request's OTPId is the only lookup key; every other field is compared
				// against this row.
				var db_otp = _context.OTP.FirstOrDefault(otp => otp.Id == request.OTPId);
                if (db_otp == null)
                {
					return ApiResult.ResponseBadRequest("No OTP Found against this Id!");
                }
				if (db_otp.Attempts >= MaxOTPAttempts)
				{
					return ApiResult.ResponseBadRequest("Too many attempts! Please request a new OTP.");
				}
				// For the Email channel only the email is compared; for any other channel only the
				// phone number is compared.
				var channel_verification = request.Channel == OTPChannels.Email ? db_otp.Email == request.Email : db_otp.PhoneNumber == request.PhoneNumber;
                // All five conditions must hold for success. A successful match is saved as used,
                // so a second call with the same code falls to the failure branches.
                if (db_otp.Code == request.Code && channel_verification && request.OTPFor == db_otp.OTPFor && db_otp.ExpiryTime > DateTime.Now && !db_otp.IsUsed)
                {
					db_otp.IsUsed = true;
					_context.OTP.Update(db_otp);
					await _context.SaveChangesAsync();
					var result = new VerifyOTPResponse
					{
						Channel = db_otp.Channel,
						Verified = true.ToString()
					};
					return ApiResult.ResponseSuccess(result, "OTP Verified Successfully!");
                }
                else
                {
                    // The first matching cause decides the message: expiry is checked first, then
                    // a wrong code or purpose, then reuse. A mismatch only in the channel address
                    // reaches the final else. An ExpiryTime exactly equal to now is not caught
                    // here.
                    if (db_otp.ExpiryTime < DateTime.Now)
                    {
						db_otp.Attempts++;
                        _context.OTP.Update(db_otp);
                        await _context.SaveChangesAsync();
                        return ApiResult.ResponseBadRequest("OTP is Expired!");
                    }
					else if (db_otp.Code != request.Code || db_otp.OTPFor != request.OTPFor)
					{
						db_otp.Attempts++;
                        _context.OTP.Update(db_otp);
                        await _context.SaveChangesAsync();
                        return ApiResult.ResponseBadRequest("Invalid OTP!");
					}
					else if(db_otp.IsUsed)
					{
						db_otp.Attempts++;
                        _context.OTP.Update(db_otp);
                        await _context.SaveChangesAsync();
                        return ApiResult.ResponseBadRequest("OTP Already Used!");
					}
					else
					{
						db_otp.Attempts++;
						_context.OTP.Update(db_otp);
						await _context.SaveChangesAsync();
						return ApiResult.ResponseBadRequest("Invalid OTP!");
						
					}
                }
            }
			catch (Exception ex)
			{
				return ApiResult.ResponseServerError(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
			}
        }

		/// <summary>
		/// Returns a fixed subject and a body read from a template in the assembly's folder, chosen
		/// by the purpose. A missing file throws, and SendOTP's outer catch turns that into a
		/// server error.
		/// </summary>
		public async Task<(string,string)> GetEmailSubjectBody(OTPFor oTPFor, string otp)
        {
			var path_for_dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var email_path = Path.Combine(path_for_dir, "Utils/Templates/EmailTemplates/OTP");
            string subject = "Your verification code for CRM", content = "", file_path = "";
            switch (oTPFor)
            {
                case OTPFor.ProfileChangePassword:
					file_path = Path.Combine(email_path, "ProfileChangePasswordOTP.html");
					content = await File.ReadAllTextAsync(file_path);
                    // Replace already substitutes every occurrence in one pass. The loop runs
                    // again only if the result still holds the placeholder, which digits cannot
                    // produce.
                    while (content.Contains("{{otp}}"))
                    {
						content = content.Replace("{{otp}}", otp);
                    }
					break;

				case OTPFor.ProfileEmailChangeOldEmailOTP:
                    file_path = Path.Combine(email_path,"ProfileEmailChangeOldEmailOTP.html");
					content = await File.ReadAllTextAsync(file_path);
					while (content.Contains("{{otp}}"))
					{
						content = content.Replace("{{otp}}", otp);
					}
					break;

				case OTPFor.ProfileEmailChangeNewEmailOTP:
					file_path = Path.Combine(email_path, "ProfileEmailChangeNewEmailOTP.html");
					content = await File.ReadAllTextAsync(file_path);
					while (content.Contains("{{otp}}"))
					{
						content = content.Replace("{{otp}}", otp);
					}
					break;
			}
			// For any purpose without a case, content is never assigned a template, so the body
			// comes back as the empty string it started with.
			return (subject, content);
		}
	}
}
