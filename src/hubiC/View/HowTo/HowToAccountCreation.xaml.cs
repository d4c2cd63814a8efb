using Telmeria.Hubic.Sync.WPF.ViewModel.HowTo;

namespace Telmeria.Hubic.Sync.WPF.View.HowTo
{
    /// <summary>
    /// Wizard page: create an account.
    /// </summary>
    public partial class HowToAccountCreation
    {
        public HowToAccountCreation(HowToWindowViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
