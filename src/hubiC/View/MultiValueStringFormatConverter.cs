/*
 * Formats the first bound value as a format string, using the remaining values as its arguments.
 */
using System;

using System.Linq;
using System.Windows.Data;

namespace Telmeria.Hubic.Sync.WPF.View
{
	public class MultiValueStringFormatConverter : IMultiValueConverter
	{

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Values {"{0} of {1}", 3, 10} give "3 of 10".
			return string.Format(values[0].ToString(), values.Skip(1).ToArray());
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
