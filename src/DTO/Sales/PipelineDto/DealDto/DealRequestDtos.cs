using FluentValidation;
using FluentValidation.Results;

// Request types that DealController, IDealRepo, IReasonRepo and the deal DTOs name; written from their callers.
namespace obnora.DTO.Sales.PipelineDto.DealDto.Request
{
    // PUT api/deals/{dealId}: the fields of a new deal, and whether the contact gets the board's auto-reply.
    public class UpdateDealRequestDto : CreateDealRequestDto
    {
        public bool SendAutoReply { get; set; }
    }
}

namespace obnora.DTO
{
    // A request that checks itself with its FluentValidation validator before the repository works on it.
    public abstract class BaseRequestWithValidation
    {
        public ValidationResult ValidationResult { get; set; } = new();
        public bool IsValid => ValidationResult.IsValid;
        public virtual Task ValidateAsync() => Task.CompletedTask;
    }

    public static class LazyValidator
    {
        public static Task<ValidationResult> ValidateAsync<TValidator>(object request) where TValidator : IValidator, new() =>
            new TValidator().ValidateAsync(new ValidationContext<object>(request));
    }
}

namespace obnora.DTO.Sales.ConfigDto
{
    public class AddReasonDto
    {
        public string Title { get; set; } = string.Empty;
        public obnora.Utils.Enums.ReasonType ReasonType { get; set; }
    }

    public class AddRemarkDto
    {
        public Guid ReasonId { get; set; }
        public string Remark { get; set; } = string.Empty;
    }
}

namespace obnora.DTO.Sales.PipelineDto.DealNoteDto
{
    // A file attached to a deal (DealAttachmentController POST, form data).
    public class AddDealAttachmentDto
    {
        public string DealId { get; set; } = string.Empty;
        public string? Description { get; set; }
        public IFormFile File { get; set; } = null!;
        public bool TakeOwnership { get; set; }
    }

    // A deal's attachment replaced or described anew (DealAttachmentController PUT, form data).
    public class UpdateDealAttachment
    {
        public string Id { get; set; } = string.Empty;
        public string DealId { get; set; } = string.Empty;
        public string? Description { get; set; }
        public IFormFile File { get; set; } = null!;
    }
}
