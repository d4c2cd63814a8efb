/*
 * Turns a count of kept versions into display text for a one-way binding; counts of 11 or more all
 * read as "all versions".
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Telmeria.Hubic.Sync.WPF.View.Backup
{
    class VersionsKeptConverter : IValueConverter
    {
        /// <summary>
        /// 11 is the threshold for the all-versions label; KeepAllVersionsDouble exposes the same
        /// threshold as a double.
        /// </summary>
        public static int KeepAllVersions { get { return 11; } }
        public static double KeepAllVersionsDouble { get { return KeepAllVersions; } }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws unless value is a boxed int. Example: 5 gives VERSIONING_MULTIPLE
            // formatted with 5, 12 gives VERSIONING_ALL, and negative counts fall through to the
            // multiple format.
            int i = (int) value;
            if(i == 0) return Translations.VERSIONING_NONE;
            if(i == 1) return Translations.VERSIONING_ONE;
            if(i >= KeepAllVersions) return Translations.VERSIONING_ALL;

            return string.Format(Translations.VERSIONING_MULTIPLE, i);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
