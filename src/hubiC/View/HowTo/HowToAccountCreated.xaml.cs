/*
 * WPF user control code-behind whose constructor builds the content declared in its XAML markup.
 */
namespace Telmeria.Hubic.Sync.WPF.View.HowTo
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for HowToAccountCreated.xaml.
    /// </summary>
    public partial class HowToAccountCreated : UserControl
    {
        public HowToAccountCreated()
        {
            // Without this call the control's markup-defined elements are never created.
            this.InitializeComponent();
        }
    }
}
