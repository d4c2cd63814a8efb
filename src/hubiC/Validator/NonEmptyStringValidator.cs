/*
 * Rejects values whose text is empty or only whitespace. The message defaults to the
 * required-field text and can be replaced.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.Validator
{
    public class NonEmptyStringValidator : ValidationRule
    {
        public string ErrorMessage { get; set; }

        public NonEmptyStringValidator()
        {
            ErrorMessage = Translations.FIELD_REQUIRED;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Works on the ToString of any value, so "  " fails while 0 or false pass.
            if (!string.IsNullOrWhiteSpace(value.ToString()))
                return new ValidationResult(true, null);

            return new ValidationResult(false, ErrorMessage);
        }
    }
}
