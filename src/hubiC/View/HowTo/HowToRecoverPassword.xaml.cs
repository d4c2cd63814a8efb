using Telmeria.Hubic.Sync.WPF.ViewModel.HowTo;

namespace Telmeria.Hubic.Sync.WPF.View.HowTo
{
    /// <summary>
    /// Wizard page: have a password reset e-mail sent.
    /// </summary>
    public partial class HowToRecoverPassword
    {
        public HowToRecoverPassword(HowToWindowViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
