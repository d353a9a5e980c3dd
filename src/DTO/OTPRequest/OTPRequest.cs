/*
 * Requests and responses for sending and verifying one-time codes, with FluentValidation rules for
 * each request. Each request's ValidateAsync runs its validator through LazyValidator and stores
 * the outcome in ValidationResult, so a caller awaits ValidateAsync before reading that property.
 * Both validators require OTPFor and Channel, then add one channel-specific rule: the Email
 * channel requires a well-formed address, the SMS channel requires a phone number. Verification
 * also requires the code.
 */
using obnora.Utils.Constants;
using obnora.Utils.Enums;
using obnora.Utils.Validations;
using FluentValidation;

namespace obnora.DTO
{
    public class SendOTPRequest : BaseRequestWithValidation
    {
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public OTPFor OTPFor { get; set; }
        public OTPChannels Channel { get; set; }
        public override async Task ValidateAsync()
        {
            // The outcome is assigned, not returned, so the caller reads ValidationResult
            // afterwards to learn whether the request passed.
            ValidationResult = await LazyValidator.ValidateAsync<SendOTPRequestValidator>(this);
        }
    }

    public class VerifyOTPRequest : BaseRequestWithValidation
    {
        public Guid OTPId { get; set; }
        public string? Code { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public OTPFor OTPFor { get; set; }
        public OTPChannels Channel { get; set; }
        public override async Task ValidateAsync()
        {
            ValidationResult = await LazyValidator.ValidateAsync<VerifyOTPRequestValidator>(this);
        }
    }

    public class SendOTPRequestValidator : AbstractValidator<SendOTPRequest>
    {
        public SendOTPRequestValidator()
        {
            // NotEmpty on an enum fails for its default value, so an OTPFor left at zero is
            // rejected; the same holds for Channel below.
            RuleFor(req => req.OTPFor)
                .NotEmpty().WithMessage(MessageResponse.Common.CommonFieldValidator);

            RuleFor(req => req.Channel)
                .NotEmpty().WithMessage(MessageResponse.Common.CommonFieldValidator);

            // Only the chosen channel's field is checked: for Email, PhoneNumber may be empty, and
            // for any channel other than Email or SMS neither contact field is required.
            When(req => req.Channel == OTPChannels.Email, () =>
            {
                RuleFor(req => req.Email)
                    .NotEmpty().WithMessage(MessageResponse.Common.CommonFieldValidator)
                    .EmailAddress();
            });
            When(req => req.Channel == OTPChannels.SMS, () =>
            {
                RuleFor(req => req.PhoneNumber)
                    .NotEmpty().WithMessage(MessageResponse.Common.CommonFieldValidator);
            });
        }
    }

    public class VerifyOTPRequestValidator : AbstractValidator<VerifyOTPRequest>
    {
        public VerifyOTPRequestValidator()
        {
            // Code must be non-empty, while OTPId has no rule, so Guid.Empty passes validation
            // here.
            RuleFor(req => req.Code)
                .NotEmpty().WithMessage(MessageResponse.Common.CommonFieldValidator);

            RuleFor(req => req.OTPFor)
                .NotEmpty().WithMessage(MessageResponse.Common.CommonFieldValidator);

            RuleFor(req => req.Channel)
                .NotEmpty().WithMessage(MessageResponse.Common.CommonFieldValidator);

            When(req => req.Channel == OTPChannels.Email, () =>
            {
                RuleFor(req => req.Email)
                    .NotEmpty().WithMessage(MessageResponse.Common.CommonFieldValidator)
                    .EmailAddress();
            });
            When(req => req.Channel == OTPChannels.SMS, () =>
            {
                RuleFor(req => req.PhoneNumber)
                   .NotEmpty().WithMessage(MessageResponse.Common.CommonFieldValidator);
            });
        }
    }
    /// <summary>
    /// Returned after sending; VerifyOTPRequest carries an OTPId of the same type.
    /// </summary>
    public class SendOTPResponse
    {
        public Guid OTPId { get; set; }
        public OTPChannels Channel { get; set; }
    }

    public class VerifyOTPResponse
    {
        /// <summary>
        /// Verified is text, not a bool.
        /// </summary>
        public String? Verified { get; set; }
        public OTPChannels Channel { get; set; }
    }
}
