/*
 * A WPF user control that only loads its XAML-defined content at construction.
 */
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.View.HowTo
{
    /// <summary>
    /// Logique d'interaction pour HowToProxySettings.xaml
    /// </summary>
    public partial class HowToProxySettings : UserControl
    {
        public HowToProxySettings()
        {
            // Loads the paired XAML markup; without this call the control has no content.
            InitializeComponent();
        }
    }
}
