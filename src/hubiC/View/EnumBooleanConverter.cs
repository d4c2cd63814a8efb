using System;
using System.Windows.Data;

namespace Telmeria.Hubic.Sync.WPF.View
{
    /// <summary>
    /// Checks a radio button when the bound enum equals the member named by the parameter, and
    /// sets that member when the button gets checked.
    /// </summary>
    class EnumBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value != null && value.ToString() == (string)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Equals(value, true) ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
        }
    }
}
