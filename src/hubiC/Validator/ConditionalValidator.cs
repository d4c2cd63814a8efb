/*
 * Runs an inner validation rule only while a condition holds, and passes every value while it does
 * not.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.Validator
{
    internal class ConditionalValidator : ValidationRule
    {
        private readonly ValidationRule _validator;
        private Func<bool> _enabledCallback;

        public ConditionalValidator(Func<bool> enabledCallback, ValidationRule validator)
        {
            _validator = validator;
            _enabledCallback = enabledCallback;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // The condition is asked on every call, so switching it takes effect at the next
            // validation without rebuilding the rule.
            if(_enabledCallback())
                return _validator.Validate(value, cultureInfo);
            
            return new ValidationResult(true, null);
        }
    }
}
