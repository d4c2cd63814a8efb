/*
 * Code-behind for the status dialog. It creates and owns a StatusViewModel, disposes it when the
 * window closes, and on Initialized sorts running changes by Total descending. It also fixes the
 * widths of the upload and download speed labels, then starts the view model.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

using Telmeria.Hubic.Sync.WPF.ViewModel.Status;

namespace Telmeria.Hubic.Sync.WPF.View.Status
{
    /// <summary>
    /// Logique d'interaction pour StatusDialog.xaml
    /// </summary>
    public partial class StatusDialog
    {
        public StatusDialog()
        {
            var viewModel = new StatusViewModel();
            DataContext = viewModel;
            Initialized += StatusDialog_Initialized;
            // The closure keeps the view model it created, so disposal does not depend on
            // DataContext still holding it.
            Closed += (sender, e) => viewModel.Dispose();
            InitializeComponent();
        }

        private void StatusDialog_Initialized(object sender, EventArgs e)
        {
            RunningChangesView.Items.SortDescriptions.Add(new SortDescription("Total", ListSortDirection.Descending));

            // Hack to allow stable measuring of BDLs, result in StatusUpload and StatusDownload width
            var culture = CultureInfo.CurrentUICulture;
            var typeface = new Typeface(StatusUpload.FontFamily, StatusUpload.FontStyle, StatusUpload.FontWeight, StatusUpload.FontStretch);
            // The width is measured from a sample value with every digit position filled, in the
            // label's own font, so the label keeps a fixed width as the speed text changes.
            StatusUpload.Width = new FormattedText(string.Format(Translations.UPLOAD_SPEED, "0000.00 W" + Translations.BYTES_PER_SECOND_UNIT), culture, FlowDirection.LeftToRight, typeface, StatusUpload.FontSize, Brushes.Black).Width; // [sic] UX
            StatusDownload.Width = new FormattedText(string.Format(Translations.DOWNLOAD_SPEED, "0000.00 W" + Translations.BYTES_PER_SECOND_UNIT), culture, FlowDirection.LeftToRight, typeface, StatusDownload.FontSize, Brushes.Black).Width; // [sic] UX
            ((StatusViewModel) DataContext).Start();
        }
    }
}
