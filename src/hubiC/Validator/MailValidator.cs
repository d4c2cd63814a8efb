/*
 * Delegates e-mail checking to RegexUtilities and turns its answer into a validation result
 * carrying the invalid-address message.
 */
using System.Globalization;
using System.Windows.Controls;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.WPF.Validator
{
    public class MailValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // A non-string value, or any exception from the check, is reported as invalid instead
            // of escaping.
            try
            {
                return new ValidationResult(new RegexUtilities().IsValidEmail((string)value), Translations.INVALID_EMAIL);
            }
            catch
            {
                return new ValidationResult(false, Translations.INVALID_EMAIL);
            }
        }
    }
}
