using Telmeria.Hubic.Sync.WPF.ViewModel.HowTo;

namespace Telmeria.Hubic.Sync.WPF.View.HowTo
{
    /// <summary>
    /// First wizard page: create an account, sign in, or reconnect with the stored session.
    /// </summary>
    public partial class HowToAccountChoice
    {
        public HowToAccountChoice(HowToWindowViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
