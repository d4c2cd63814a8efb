/*
 * Checks that a value's text parses as a 64-bit integer within an inclusive range, which defaults
 * to the whole long range.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.Validator
{
    class IntegerValidator : ValidationRule
    {
        public long MinValue { get; set; }
        public long MaxValue { get; set; }
        
        public string ErrorMessage { get; set; }
        
        public IntegerValidator()
        {
            MinValue = long.MinValue;
            MaxValue = long.MaxValue;
            ErrorMessage = Translations.FIELD_RANGE;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            long integerValue;
            if(long.TryParse(value.ToString(), out integerValue) && integerValue >= MinValue && integerValue <= MaxValue)
                return new ValidationResult(true, null);
            
            
            // The message is a format string with the minimum as {0} and the maximum as {1}. With
            // MinValue 1 and MaxValue 10, input "12" parses but fails the range, and the message
            // gets both bounds filled in.
            return new ValidationResult(false, string.Format(ErrorMessage, MinValue, MaxValue));
        }
    }
}
