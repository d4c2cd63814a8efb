/*
 * A one-way WPF value converter that applies one arithmetic step to a double binding value. The
 * converter parameter gives the operator as its first character and the operand after it. For
 * example, a value of 50 with the parameter "-10" becomes 40.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Telmeria.Hubic.Sync.WPF.View
{
    class MathConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a boxed double and the parameter a string of at least two
            // characters, or the casts and Substring throw.
            double doubleValue = (double)value;
            string stringParam = (string)parameter;
            char operation = stringParam[0];
            // Parsed with the invariant culture, as XAML writes it.
            double operand = Double.Parse(stringParam.Substring(1), CultureInfo.InvariantCulture);
            // An operator other than the four listed leaves the value unchanged. A "/0" parameter
            // yields infinity by IEEE rules instead of throwing.
            switch (operation)
            {
                case '+':
                    doubleValue += operand;
                    break;

                case '-':
                    doubleValue -= operand;
                    break;

                case '*':
                    doubleValue *= operand;
                    break;

                case '/':
                    doubleValue /= operand;
                    break;
            }
            return doubleValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
