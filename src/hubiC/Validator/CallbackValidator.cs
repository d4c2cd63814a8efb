/*
 * Turns a function into a validation rule whose result depends only on what the function returns
 * for the value.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.Validator
{
    internal class CallbackValidator : ValidationRule
    {
        public Func<object, string> Callback { get; set; }

        public CallbackValidator(Func<object, string> validator)
        {
            Callback = validator;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string validationResult = Callback(value);

            // Any non-null return marks the value invalid and becomes the error content, even an
            // empty string.
            return new ValidationResult(validationResult == null, validationResult);
        }
    }
}
