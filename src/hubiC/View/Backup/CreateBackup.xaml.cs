namespace Telmeria.Hubic.Sync.WPF.View.Backup
{
    /// <summary>
    /// Dialog that creates a backup of a folder; its DataContext is a CreateBackupViewModel.
    /// </summary>
    public partial class CreateBackup
    {
        public CreateBackup()
        {
            InitializeComponent();
        }
    }
}
