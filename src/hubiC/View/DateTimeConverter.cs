using System;
using System.Windows.Data;

namespace Telmeria.Hubic.Sync.WPF.View
{
    class DateTimeConverter : IValueConverter
    {
        /// <summary>
        /// Gets or sets the text to display when DateTime.Minvalue
        /// </summary>
        public string DefaultText { get; set; }

        /// <summary>
        /// Gets or sets the default format to use when converting a <see cref="DateTime"/> to text
        /// </summary>
        public string DefaultFormat { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a DateTime; any other type throws.
            var dt = (DateTime)value;
            // DateTime.MinValue marks an unset date and shows DefaultText when one is given.
            if(dt == DateTime.MinValue && DefaultText != null) return DefaultText;
            // The binding parameter takes priority over DefaultFormat, and the general "g" format
            // is used when neither is set.
            return dt.ToString((parameter as string) ?? DefaultFormat ?? "g");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
