/*
 * Carries a request for a user to take ownership of a deal and checks it with FluentValidation.
 * ValidateAsync passes the instance to LazyValidator with TakeDealOwnershipRequestValidator and
 * stores the outcome in ValidationResult.
 */
#nullable enable
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using FluentValidation;

namespace obnora.DTO.Sales.PipelineDto.DealDto.Request;

public class TakeDealOwnershipDto: BaseRequestWithValidation
{
    [Required] public Guid DealId { get; set; }
    
    [Required] public Guid UserId { get; set; }
    
    [Required] public OwnershipTakenAt OwnershipTakenAt { get; set; }
    
    public Guid MovedFromBoardId { get; set; }
    public Guid MovedToBoardId { get; set; }
    
    
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<TakeDealOwnershipRequestValidator>(this);
    }
}

public class TakeDealOwnershipRequestValidator : AbstractValidator<TakeDealOwnershipDto>
{
    public TakeDealOwnershipRequestValidator()
    {
        // NotEmpty rejects Guid.Empty, which [Required] lets through on a non-nullable Guid.
        RuleFor(req => req.DealId).NotEmpty().WithMessage("{PropertyName} is required.");
        RuleFor(req => req.UserId).NotEmpty().WithMessage("{PropertyName} is required.");
        
        // Both board ids are checked only when OwnershipTakenAt is MovedToAnotherBoard. For any
        // other value, Guid.Empty is accepted for both.
        RuleFor(req => req.MovedFromBoardId)
            .NotEqual(Guid.Empty).WithMessage("MovedFromBoardId must be a valid GUID when OwnershipTakenAt is MovedToAnotherBoard")
            .When(x => x.OwnershipTakenAt == OwnershipTakenAt.MovedToAnotherBoard);

        RuleFor(req => req.MovedToBoardId)
            .NotEqual(Guid.Empty).WithMessage("MovedToBoardId must be a valid GUID when OwnershipTakenAt is MovedToAnotherBoard")
            .When(x => x.OwnershipTakenAt == OwnershipTakenAt.MovedToAnotherBoard);
        
    }
}
