using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Validations
{
    // An uploaded file must be non-empty and end in one of the given extensions (the import uploads).
    [AttributeUsage(AttributeTargets.Property)]
    public class FileFormatAttribute(params string[] extensions) : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext context)
        {
            if (value is not IFormFile file) return ValidationResult.Success;
            if (file.Length == 0) return new ValidationResult($"The {context.DisplayName} file is empty.");
            return extensions.Contains(Path.GetExtension(file.FileName).ToLowerInvariant())
                ? ValidationResult.Success
                : new ValidationResult($"The {context.DisplayName} must be a {string.Join(", ", extensions)} file.");
        }
    }
}
