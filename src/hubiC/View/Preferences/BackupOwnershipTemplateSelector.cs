/*
 * Chooses the row template for a backup item from its Owned flag. Owned backups get
 * OwnedBackupTemplate and all other backups get UnownedBackupTemplate.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.View.Preferences
{
    class BackupOwnershipTemplateSelector : DataTemplateSelector
    {
        public DataTemplate OwnedBackupTemplate { get; set; }
        public DataTemplate UnownedBackupTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The item is cast directly, so any item that is not a BackupViewModel throws
            // InvalidCastException.
            bool owned = ((ViewModel.Preferences.BackupViewModel)item).Owned;
            if (!owned)
                return UnownedBackupTemplate;

            return OwnedBackupTemplate;
        }
    }
}
