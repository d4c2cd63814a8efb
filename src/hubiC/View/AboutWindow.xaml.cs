using System.Windows;

namespace Telmeria.Hubic.Sync.WPF.View
{
    /// <summary>
    /// The about box; it shows the Title, Copyright, Body and ShowTermsCommand of its data context.
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow(object dataContext)
        {
            InitializeComponent();
            DataContext = dataContext;
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
