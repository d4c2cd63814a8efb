/*
 * Maps a boolean to one of two configured objects, and maps back by checking equality with
 * WhenTrue.
 */
using System;
using System.Windows.Data;

namespace Telmeria.Hubic.Sync.WPF.View
{
    class TernaryConverter : IValueConverter
    {
        public object WhenTrue { get; set; }
        public object WhenFalse { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value throws. Any value not equal to true, including a non-boolean, yields
            // WhenFalse.
            return value.Equals(true) ? WhenTrue : WhenFalse;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return object.Equals(value, WhenTrue);
        }
    }
}
