using FluentValidation.Results;

namespace obnora.Utils.Validations
{
    // The failures of a request's FluentValidation check, answered in a 400.
    public class ErrorList(List<ValidationFailure> errors)
    {
        public List<ValidationFailure> ErrorMessages { get; } = errors;
    }
}
