/*
 * Validation rule that accepts a value only when it is a non-empty string naming a directory that
 * exists at the moment of validation.
 */
using System.IO;
using System.Windows.Controls;
using System.Globalization;

namespace AirMediaServer
{
    public sealed class DirectoryValidationRule : ValidationRule
    {
        public DirectoryValidationRule()
        {
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Non-string values become null here and fail with the first message.
            string directory = value as string;

            if (string.IsNullOrEmpty(directory))
            {
                return new ValidationResult(false, "Please enter a valid path.");
            }
            else if (!Directory.Exists(directory))
            {
                return new ValidationResult(false, "Please enter a path that exists.");
            }
            else
            {
                return new ValidationResult(true, null);
            }
        }
    }
}
