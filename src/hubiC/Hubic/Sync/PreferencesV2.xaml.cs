/*
 * Code-behind for the preferences window. The constructor builds a PreferencesViewModel around
 * this window and hooks Initialized and Closed before InitializeComponent. Initialized sets the
 * sorting and grouping of the backups list. Closed disposes the view model. Selecting a backup
 * switches which of three detail panels is visible, and ActiveTab reads or sets the selected tab
 * through the Tab enum.
 */
using Telmeria.Hubic.Sync.WPF.ViewModel;
using Telmeria.Hubic.Sync.WPF.ViewModel.Preferences;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// Logique d'interaction pour PreferencesV2.xaml
    /// </summary>
    public partial class PreferencesV2
    {
        /// <summary>
        /// The members are cast to and from MainTabControl.SelectedIndex, so their order must match
        /// the tab order: General 0, Advanced 1, Backups 2.
        /// </summary>
        public enum Tab
        {
            General,
            Advanced,
            Backups
        }

        public PreferencesV2(MainWindowViewModel mainWindowVM)
        {
            // The view model gets this window, not mainWindowVM, which this constructor never
            // uses.
            DataContext = new PreferencesViewModel(this);

            // Subscribed before InitializeComponent, because InitializeComponent raises
            // Initialized and a later handler would not run.
            Initialized += PreferencesV2_Initialized;
            Closed += PreferencesV2_Closed;

            InitializeComponent();
        }

        private void PreferencesV2_Initialized(object sender, EventArgs e)
        {
            // Owned descending puts owned backups (true) before unowned ones, and names sort
            // ascending within each group.
            BackupsListView.Items.SortDescriptions.Add(new SortDescription("Owned", ListSortDirection.Descending));
            BackupsListView.Items.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            BackupsListView.Items.GroupDescriptions.Add(new PropertyGroupDescription("Owned"));
        }

        private void PreferencesV2_Closed(object sender, EventArgs e)
        {
            // The handler unsubscribes itself, so the view model is disposed at most once through
            // this path.
            Closed -= PreferencesV2_Closed;
            var dataContextDisposable = DataContext as IDisposable;
            if (dataContextDisposable != null)
                dataContextDisposable.Dispose();
        }

        public Tab ActiveTab
        {
            // The enum and the tab index convert by plain casts, so no name lookup is involved.
            get { return (Tab) MainTabControl.SelectedIndex;}
            set { MainTabControl.SelectedIndex = (int) value; }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // No current ButtonEx supports a special context menu, that's pathetic
            var button = sender as Button;
            // Opens the button's own context menu anchored on the button, and marks the click
            // handled.
            var cmButton = button.ContextMenu;
            cmButton.PlacementTarget = button;
            cmButton.IsOpen = true;
            e.Handled = true;
        }

        private void BackupsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {            
            UpdateBackupMenuVisibility();
        }

        internal void UpdateBackupMenuVisibility()
        {
            // Before initialization the named controls cannot be relied on, so nothing is changed.
            if (!IsInitialized) return; //Needed for unit tests

            // No selection shows only the description, an owned backup shows only the owned
            // settings, and any other backup shows only the unowned settings.
            var backupVM = BackupsListView.SelectedValue as BackupViewModel;
            if (backupVM == null)
            {
                OwnedBackupSettings.Visibility = Visibility.Hidden;
                UnownedBackupSettings.Visibility = Visibility.Hidden;
                BackupSettingsDesc.Visibility = Visibility.Visible;
            }
            else if (backupVM.Owned)
            {
                OwnedBackupSettings.Visibility = Visibility.Visible;
                UnownedBackupSettings.Visibility = Visibility.Hidden;
                BackupSettingsDesc.Visibility = Visibility.Hidden;
            }
            else
            {
                OwnedBackupSettings.Visibility = Visibility.Hidden;
                UnownedBackupSettings.Visibility = Visibility.Visible;
                BackupSettingsDesc.Visibility = Visibility.Hidden;
            }

        }


     
    }
}
