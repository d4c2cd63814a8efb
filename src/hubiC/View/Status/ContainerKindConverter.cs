/*
 * Maps a ContainerKind value to a status icon. Synchronization gives the sync icon and
 * DesktopBackup gives the backup icon. Any other kind, or a value that is not a ContainerKind,
 * gives null. Both bitmaps are loaded once per converter instance from relative pack URIs and are
 * shared by every conversion. Conversion back is not supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media.Imaging;
using Telmeria.Hubic.Interface;

namespace Telmeria.Hubic.Sync.WPF.View.Status
{
    class ContainerKindConverter : IValueConverter
    {
        public ContainerKindConverter()
        {
            this.BackupIcon = new BitmapImage(new Uri("/hubiC;component/Resources/images/status_icon_backup.png", UriKind.Relative));
            this.SynchronizedIcon = new BitmapImage(new Uri("/hubiC;component/Resources/images/status_icon_sync.png", UriKind.Relative));
        }

        BitmapImage BackupIcon;
        BitmapImage SynchronizedIcon;

        #region IValueConverter members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as-cast yields an empty nullable for null or for any other boxed type, so those
            // values fall through to null.
            ContainerKind? kind = value as ContainerKind?;
            if (kind.HasValue)
            {
                if (kind == ContainerKind.Synchronization)
                    return SynchronizedIcon;
                if (kind == ContainerKind.DesktopBackup)
                    return BackupIcon;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
