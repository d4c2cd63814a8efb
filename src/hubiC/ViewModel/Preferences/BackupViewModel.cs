/*
 * Edits one backup inside the preferences dialog without changing it until Validate runs. Each
 * editable setting has a nullable pending field, and its getter falls back to the backup's stored
 * value while that field is null. Validate writes only the fields that were set, and an attach or
 * a path change also queues and starts a synchronization. Commands open folder pickers, confirm
 * deletion, open the folder in the shell or queue an immediate backup. Size is fetched
 * asynchronously once and cached, while Resync re-raises notifications for values read live from
 * the backup.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.WPF.View.Backup;
using UserControl = System.Windows.Controls.UserControl;

namespace Telmeria.Hubic.Sync.WPF.ViewModel.Preferences
{
    public sealed class BackupViewModel : AViewModel
    {
        /// <summary>
        /// Read live by the pass-through properties; its settings are written only by Validate.
        /// </summary>
        internal readonly BackupDir Backup;
        private readonly PreferencesViewModel ParentViewModel;
        /// <summary>
        /// Null until Size is first read, 0 while the statistics request runs, then the reported
        /// byte count.
        /// </summary>
        private long? _size = null;

        /// <summary>
        /// Set by the attach action; it makes Owned true and makes Validate attach the backup
        /// instead of only saving a new path.
        /// </summary>
        private bool _hasBeenAttached = false;
        private string _localPath = null;
        private BackupFrequency? _frequency = null;
        private BackupDeletedFilesHandling? _deleteHandling = null;
        private int? _versionsKept = null;

        /// <summary>
        /// After the user confirms one reduction, later reductions made through this view model are
        /// not asked about again.
        /// </summary>
        private bool _userWarnedAboutLowerVersionsKept = false;

        /// <summary>
        /// Leaves Backup, ParentViewModel and the commands null, so getters that read Backup cannot
        /// be used on this instance.
        /// </summary>
        [DesignOnly(true)]
        public BackupViewModel()
        {
        }

        public BackupViewModel(PreferencesViewModel parentViewModel, BackupDir backup)
        {
            Backup = backup;
            TriggerBackup = new RelayCommand<object>(ActionTriggerBackup);
            ChangePath = new RelayCommand<object>(ActionChangePath);
            DownloadToComputer = new RelayCommand<object>(ActionDownloadToComputer);
            AttachToComputer = new RelayCommand<object>(ActionAttachToComputer);
            SeeInExplorer = new RelayCommand<object>(ActionSeeInExplorer);
            DeleteBackup = new RelayCommand<object>(ActionDeleteBackup);
            ParentViewModel = parentViewModel;
        }

        public string Name
        {
            get
            {
                return Backup.DisplayName;
            }
        }
        
        public string LocalPath
        {
            get { return _localPath ?? Backup.LocalPath; }
        }

        public DateTime LastBackup
        {
            get
            {
                // A backup that has never run reports the default DateTime rather than null.
                if (!Backup.LastBackup.HasValue) return default(DateTime);

                return Backup.LastBackup.Value.ToLocalTime();
            }
        }

        public bool Owned
        {
            get { return _hasBeenAttached || Backup.Owned; }
        }

        public bool InProgress
        {
            get { return Backup.InProgress; }
        }

        public BackupFrequency Frequency
        {
            get { return _frequency ?? Backup.Frequency; }
            set { ChangeProperty("Frequency", ref _frequency, value); }
        }

        public int VersionsKept
        {
            get
            {
                var vKept = _versionsKept ?? Backup.VersionsKept;
                // A negative count means keep all versions and is mapped to the converter's
                // keep-all value; for example, a stored -1 reads as KeepAllVersions.
                return vKept < 0 ? VersionsKeptConverter.KeepAllVersions : vKept;
            }

            set
            {
                // Asks only for a non-negative value lower than the stored count, or any value
                // below keep-all when all versions are kept. Raising the count or choosing
                // keep-all sets it with no question.
                if ((value != _versionsKept || !_versionsKept.HasValue) && value >= 0 && value < VersionsKeptConverter.KeepAllVersions && (value < Backup.VersionsKept || Backup.VersionsKept < 0))
                {
                    if (!_userWarnedAboutLowerVersionsKept)
                    {
                        // A value of 0 gets the disable warning; otherwise the warning shows the
                        // old count, or the keep-all text when the stored count is negative, and
                        // the new value, e.g. 10 and 3.
                        var message = value == 0 ? Translations.BACKUP_DISABLE_VERSIONS_WARNING : string.Format(Translations.BACKUP_LOWER_VERSIONS_WARNING, 
                            Backup.VersionsKept >= 0 ? Backup.VersionsKept.ToString() : Translations.BACKUP_VERSIONS_KEPT_ALL, value);
                        MessageBoxResult dialog = MessageBox.Show(ParentViewModel.ParentWindow, message, Translations.APP_NAME, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                        // Any answer other than Yes returns before storing, so the pending value
                        // stays as it was.
                        if (dialog != MessageBoxResult.Yes)
                        {
                            return;
                        }

                        _userWarnedAboutLowerVersionsKept = true;
                    }
                }

                ChangeProperty("VersionsKept", ref _versionsKept, value);
            }
        }

        public bool KeepDeleted
        {
            get
            {
                // Every handling other than Delete counts as keeping deleted files.
                return (_deleteHandling ?? Backup.DeletedFileHandling) != BackupDeletedFilesHandling.Delete;
            }

            set
            {
                // True always stores Keep, even when the backup held another handling that is not
                // Delete.
                ChangeProperty("KeepDeleted", ref _deleteHandling, value ? BackupDeletedFilesHandling.Keep : BackupDeletedFilesHandling.Delete);
            }
        }

        public long Size
        {
            get
            {
                if(_size.HasValue)
                {
                    return _size.Value;
                }

                // Set to 0 before the request so that reads made while it runs return 0 without
                // starting another request.
                _size = 0;
                Backup.GetStatistics(ParentViewModel.CancelToken).ContinueWith(
                    (task) =>
                    {
                        TaskUtils.HandleException(task);

                        // Only a completed request updates and announces the size; a faulted or
                        // cancelled one leaves it at 0 after the task is passed to
                        // HandleException.
                        if (task.Status == TaskStatus.RanToCompletion)
                        {
                            _size = task.Result.BytesUsed;
                            NotifyPropertyChanged("Size");
                        }
                    });
                return 0;
            }
        }

        public long CurrentSize
        {
            get
            {
                return Backup.CurrentFilesSize;
            }
        }

        #region Commands

        public ICommand TriggerBackup { get; private set; }
        public ICommand ChangePath { get; private set; }
        public ICommand DownloadToComputer { get; private set; }
        public ICommand AttachToComputer { get; private set; }
        public ICommand SeeInExplorer { get; private set; }
        public ICommand DeleteBackup { get; private set; }

        #endregion

        #region CommandActions

        private void ActionTriggerBackup(object o)
        {
            Model.Instance.QueueSynchronization(Backup.File);
            Model.Instance.TriggerSynchronization();
        }

        private void ActionDownloadToComputer(object obj)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.Description = Translations.BACKUP_DOWNLOAD_DESC;
                fbd.ShowNewFolderButton = true;

                // The picker reopens after each warning, so a download starts only into an empty
                // folder; cancelling the picker ends the loop with nothing downloaded.
                while (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (Directory.EnumerateFileSystemEntries(fbd.SelectedPath).Count() == 0)
                    {
                        Model.Instance.DownloadBackup(Backup, fbd.SelectedPath.NormalizedPath());
                        return;
                    }
                    else
                    {
                        MessageBox.Show(Translations.EMPTY_FOLDER_REQUIRED, Translations.APP_NAME, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void ActionAttachToComputer(object obj)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.Description = Translations.BACKUP_ATTACH_DESC;
                fbd.ShowNewFolderButton = true;
                // Preselects the current path, pending or stored, when there is one.
                if (!string.IsNullOrEmpty(LocalPath))
                {
                    fbd.SelectedPath = new DirectoryInfo(LocalPath).FullName;
                }

                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Only pending state changes here; the actual attach happens in Validate.
                    _hasBeenAttached = true;
                    _localPath = fbd.SelectedPath.NormalizedPath();

                    NotifyPropertyChanged("Owned");
                    NotifyPropertyChanged("LocalPath");

                    // The parent's backup list view is refreshed so its items are re-read with the
                    // new Owned value, and the window's backup menu visibility is recomputed.
                    CollectionViewSource.GetDefaultView(ParentViewModel.Backups).Refresh();
                    ParentViewModel.ParentWindow.UpdateBackupMenuVisibility();
                }
            }
        }

        private void ActionChangePath(object obj)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.Description = Translations.BACKUP_CHANGE_PATH_DESC;
                // Requires a non-empty LocalPath, since DirectoryInfo throws on an empty or null
                // path.
                fbd.SelectedPath = new DirectoryInfo(LocalPath).FullName;
                fbd.ShowNewFolderButton = true;

                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _localPath = fbd.SelectedPath.NormalizedPath();
                    NotifyPropertyChanged("LocalPath");
                }
            }
        }

        private void ActionSeeInExplorer(object obj)
        {
            try
            {
                // Opens the saved path on the backup, not a pending one. Any failure to start the
                // process is shown in a message box.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("file://" + Backup.LocalPath));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ParentViewModel.ParentWindow, ex.Message, Translations.APP_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ActionDeleteBackup(object obj)
        {
            // The dialog defaults to No, so deletion needs an explicit Yes.
            MessageBoxResult confirm = MessageBox.Show(ParentViewModel.ParentWindow, string.Format(Translations.BACKUP_DELETE_CONFIRM, Backup.DisplayName), Translations.APP_NAME, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (confirm == MessageBoxResult.Yes)
            {
                try
                {
                    Model.Instance.DeleteBackup(Backup);
                }
                catch(InvalidOperationException)
                {
                    // An InvalidOperationException from the model is reported to the user with the
                    // busy message.
                    MessageBox.Show(ParentViewModel.ParentWindow, Translations.BACKUP_DELETE_BUSY, Translations.APP_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion

        internal void Validate()
        {
            // Attaching takes precedence over a plain path change; both branches end by queuing
            // and starting a synchronization.
            if (_hasBeenAttached)
            {
                Model.Instance.PathController.AttachBackupToCurrentComputer(Backup, _localPath, CancellationToken.None);
                ActionTriggerBackup(null);
            }
            else if (_localPath != null)
            {
                Backup.LocalPath = _localPath;
                Backup.Save();
                ActionTriggerBackup(null);
            }

            if (_frequency.HasValue)
            {
                Backup.Frequency = _frequency.Value;
            }

            if (_deleteHandling.HasValue)
            {
                Backup.DeletedFileHandling = _deleteHandling.Value;
            }

            if (_versionsKept.HasValue)
            {
                int vKept;
                // Values at or above the keep-all value are stored as -1; others go through the
                // getter, so a pending 5 is saved as 5.
                if (_versionsKept >= VersionsKeptConverter.KeepAllVersions)
                {
                    vKept = -1;
                }
                else
                {
                    vKept = VersionsKept;
                }

                Backup.VersionsKept = vKept;
            }
        }

        /// <summary>
        /// Raises notifications for the values read live from Backup; Size, LocalPath and the
        /// pending settings are not refreshed here.
        /// </summary>
        internal void Resync()
        {
            NotifyPropertyChanged("Owned");
            NotifyPropertyChanged("LastBackup");
            NotifyPropertyChanged("InProgress");
        }
    }
}
