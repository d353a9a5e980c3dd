/*
 * Validation attribute that passes an uploaded IFormFile only when its byte length is within a
 * limit set in the constructor; a missing value fails too.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Validations
{
    public class MaxFileSizeAttribute : ValidationAttribute
    {
        private int _maxFileSize;
        public MaxFileSizeAttribute(int maxSize)
        {
            _maxFileSize = maxSize;
        }
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var file = value as IFormFile;
            // A null value, or any value that is not an IFormFile, fails here.
            if (file is null) return new ValidationResult("Invalid file! The provided file in invalid.");
            // The limit is inclusive and in bytes; the error text uses integer division, so
            // 1,500,000 bytes shows as 1 MB.
            if (file.Length <= _maxFileSize) return ValidationResult.Success!;
            else return new ValidationResult($"The file size cannot exceed {_maxFileSize / 1024 / 1024} MB.");
            
        }
    }
}
