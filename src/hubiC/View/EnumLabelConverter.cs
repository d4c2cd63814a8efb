/*
 * Wraps an enum value with its translated label, so a list shows the label while bindings keep the
 * value, and measures the widest label of an enum type to size a control. Convert builds a
 * resource name from the format string in parameter and the upper-cased value. It falls back to
 * the value's own text when no such resource exists, and ConvertBack unwraps the value again.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;

namespace Telmeria.Hubic.Sync.WPF.View
{
    internal class EnumLabelConverter : IValueConverter
    {
        public class ConvertedItem
        {
            public readonly string DisplayText;
            public readonly object Value;

            public ConvertedItem(string displayText, object value)
            {
                this.DisplayText = displayText;
                this.Value = value;
            }

            /// <summary>
            /// Returning DisplayText makes controls that render items as text show the label, not
            /// the type name.
            /// </summary>
            public override string ToString()
            {
                return DisplayText;
            }
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value == null) return new ConvertedItem(string.Empty, null);

            // Example: parameter "STATUS_{0}" and value Pending give the resource name
            // STATUS_PENDING. Parameter must be a non-null format string, or string.Format throws.
            string resName = string.Format((string)parameter, value.ToString().ToUpper());
            return new ConvertedItem(Translations.ResourceManager.GetString(resName, Translations.Culture) ?? value.ToString(), value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((ConvertedItem)value).Value;
        }

        /// <summary>
        /// Runs every member of T through Convert and returns the largest rendered width. Max
        /// throws on an enum type with no members.
        /// </summary>
        public double GetWidth<T>(Typeface typeface, double fontSize, CultureInfo culture)
        {
            // The resource name is the upper-cased member name itself.
            return Enum.GetValues(typeof(T)).Cast<T>().Select((member) => new FormattedText(
                Convert(member, null, "{0}", culture).ToString(), culture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black).Width).Max();
        }

        public double GetWidth<T>(Control control, CultureInfo culture)
        {
            return GetWidth<T>(new Typeface(control.FontFamily, control.FontStyle, control.FontWeight, control.FontStretch), control.FontSize, culture);
        }
    }
}
