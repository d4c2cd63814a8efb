using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Telmeria.Hubic.Sync.ViewModel.SelectiveSync;

namespace Telmeria.Hubic.Sync.WPF.View.SelectiveSync
{
    /// <summary>
    /// Logique d'interaction pour SelectiveSync.xaml
    /// </summary>
    public partial class SelectiveSync
    {
        /// <summary>
        /// The window does not create or dispose its view model; the caller owns it.
        /// </summary>
        public SelectiveSync(SelectiveSyncViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            // Attached after InitializeComponent, so this handler only runs if Initialized has not
            // already fired.
            Initialized += SelectiveSync_Initialized;
        }
        private void SelectiveSync_Initialized(object sender, EventArgs e)
        {
            FoldersTree.Items.SortDescriptions.Add(new SortDescription("Path", ListSortDirection.Ascending));
        }
        
        void ValidateDialog(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works on a window opened with ShowDialog and already
            // closes it.
            DialogResult = true;
            Close();
        }
    }
}
