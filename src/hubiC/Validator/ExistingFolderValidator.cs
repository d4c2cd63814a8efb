/*
 * Accepts a value only when it names a directory that exists on disk at the moment of the check.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.Validator
{
    class ExistingFolderValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // A value that is not a string fails the cast and lands in the catch, giving the same
            // not-found message.
            try
            {
                return new ValidationResult(System.IO.Directory.Exists((string) value),
                    Translations.DIRECTORY_NOT_FOUND);
            }
            catch
            {
                return new ValidationResult(false, Translations.DIRECTORY_NOT_FOUND);
            }
        }
    }
}
