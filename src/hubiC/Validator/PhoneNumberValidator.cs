/*
 * Fails only when the value cannot be cast to a string. Any string, or null, passes without its
 * content being checked.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.Validator
{
    public class PhoneNumberValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                string validating = (string) value;
            }
            catch
            {
                return new ValidationResult(false, "Numéro de téléphone invalide");
            }

            return new ValidationResult(true, null);
        }
    }
}
