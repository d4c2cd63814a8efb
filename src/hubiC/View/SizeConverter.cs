/*
 * A one-way WPF converter that turns a long byte count into text. Values at or below
 * UnknownThreshold become UnknownString, and any other value is formatted by Measure with two
 * decimals.
 */
using System;
using System.Windows.Data;

namespace Telmeria.Hubic.Sync.WPF.View
{
    class SizeConverter : IValueConverter
    {
        public SizeConverter()
        {
            UnknownThreshold = -1;
            UnknownString = "-";
        }

        public System.Object Convert(System.Object value, System.Type targetType, System.Object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is unboxed as long. With the defaults, -1 or any lower value yields "-",
            // while 0 is formatted normally.
            if ((long)value <= UnknownThreshold)
                return UnknownString;

            // The binding's ConverterParameter, when it is a string, is passed to the formatter as
            // the unit.
            string unit = parameter as string;
            return Miscellaneous.Measure.GetHumanFriendlyValue((long)value, 2, unit);
        }

        public System.Object ConvertBack(System.Object value, System.Type targetType, System.Object parameter, System.Globalization.CultureInfo culture)
        {
            // Only source-to-target binding is supported.
            throw new NotImplementedException();
        }

        public long UnknownThreshold
        {
            get;
            set;
        }

      public string UnknownString { get; set; }
    }
}
