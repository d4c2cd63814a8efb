/*
 * Code-behind for the selective sync dialog: it binds the given view model, sorts the folder tree
 * by Path once initialized, and closes with DialogResult true when validated.
 */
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
        public SelectiveSync(SelectiveSyncViewModel vm)
        {
            // Attached before InitializeComponent, which raises Initialized.
            Initialized += SelectiveSync_Initialized;
            InitializeComponent();
            // The view model is bound only after InitializeComponent has run.
            DataContext = vm;
        }
        private void SelectiveSync_Initialized(object sender, EventArgs e)
        {
            FoldersTree.Items.SortDescriptions.Add(new SortDescription("Path", ListSortDirection.Ascending));
        }
        
        void ValidateDialog(object sender, RoutedEventArgs e)
        {
            // The dialog result is set before Close, so a caller of ShowDialog sees true.
            DialogResult = true;
            Close();
        }
    }
}
