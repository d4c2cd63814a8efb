/*
 * Builds tooltip text for a container. Synchronization containers get a fixed string, and desktop
 * backups get a format filled with the container's DisplayName. Any other kind, or a value that is
 * not an IContainer, gives null.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.ComponentModel;
using Telmeria.Hubic.Interface;
using IContainer = Telmeria.Hubic.Interface.IContainer;

namespace Telmeria.Hubic.Sync.WPF.View.Status
{
    class ContainerTooltipConverter : IValueConverter
    {
        #region IValueConverter members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The alias at the top makes IContainer the hubiC interface rather than
            // System.ComponentModel.IContainer, which the ComponentModel import would otherwise
            // make ambiguous.
            IContainer container = value as IContainer;
            if (container == null)
                return null;

            if (container.Kind == ContainerKind.Synchronization)
                return Translations.STATUS_SYNCHRONIZED_ITEM;
            if (container.Kind == ContainerKind.DesktopBackup)
                return String.Format(Translations.STATUS_BACKUP_ITEM, container.DisplayName);
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
