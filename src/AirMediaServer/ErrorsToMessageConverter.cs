/*
 * Turns a binding's validation error collection into display text, one line per error, for one-way
 * use only.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace AirMediaServer
{
    public sealed class ErrorsToMessageConverter : IValueConverter
    {
        public ErrorsToMessageConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            StringBuilder errorMessageBuilder = new StringBuilder();

            // Anything other than a ReadOnlyCollection of ValidationError, including null, yields
            // an empty string.
            ReadOnlyCollection<ValidationError> errors = value as ReadOnlyCollection<ValidationError>;

            if (errors != null)
            {
                // Errors with null content are skipped. AppendLine leaves a trailing line break
                // after the last message.
                foreach (ValidationError error in errors.Where(error => error.ErrorContent != null))
                {
                    errorMessageBuilder.AppendLine(error.ErrorContent.ToString());
                }
            }

            return errorMessageBuilder.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Text cannot be turned back into errors, so reverse conversion always throws.
            throw new NotSupportedException();
        }
    }
}
