using Telmeria.Hubic.Sync.WPF.ViewModel.HowTo;

namespace Telmeria.Hubic.Sync.WPF.View.HowTo
{
    /// <summary>
    /// Wizard page: sign in with an e-mail and a password.
    /// </summary>
    public partial class HowToAccountLogin
    {
        public HowToAccountLogin(HowToWindowViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
