/*
 * Backs the dialog that creates a backup of one local folder. The constructor fills defaults from
 * the folder path and the current quota. It also starts a folder-size scan whose running total
 * updates FolderSize until Dispose ends it. CreateBackup runs the backup creation on a pool thread
 * and queues the result for synchronization, then a continuation on the caller's thread closes the
 * window or shows the error. CancelBackup and the creation task share one cancellation source, so
 * cancelling reaches a creation in progress.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.ViewModel;
using Telmeria.Hubic.Sync.WPF.View.Backup;
using Telmeria.Hubic.Sync.WPF.ViewModel;

namespace Telmeria.Hubic.Sync.WPF.ViewModel.Backup
{
    class CreateBackupViewModel : AViewModelErrorInfo
    {
        #region Variables
        /// <summary>
        /// Separate from the base class's subscriptions. It holds the folder-size scan and is
        /// released in Dispose after the base's subscriptions.
        /// </summary>
        private CompositeDisposable _disposables;
        /// <summary>
        /// Shared by CancelBackup and the creation task; its token goes both to the task start and
        /// to the backup call.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _statusMessage;
        private string _backupName;
        private string _backupPath;
        /// <summary>
        /// Holds the latest sampled total, or -1 after the scan reports an error.
        /// </summary>
        private long _folderSize;
        /// <summary>
        /// Computed once in the constructor from the quota and not refreshed afterwards.
        /// </summary>
        private long _freeSpace;
        private BackupFrequency _frequency;
        private int _versionsKept;
        private bool _keepDeleted;

        #endregion

        #region Properties

        /// <summary>
        /// Status message
        /// </summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            set { ChangeProperty("StatusMessage", ref _statusMessage, value); }
        }

        public string BackupName
        {
            get { return _backupName; }
            set { ChangeProperty("BackupName", ref _backupName, value); }
        }

        public string BackupPath
        {
            get { return _backupPath; }
            set { ChangeProperty("BackupPath", ref _backupPath, value); }
        }

        public long FolderSize
        {
            get { return _folderSize; }
            private set { ChangeProperty("FolderSize", ref _folderSize, value); }
        }

        public long FreeSpace
        {
            get { return _freeSpace; }
            private set { ChangeProperty("FreeSpace", ref _freeSpace, value); }
        }

        public BackupFrequency Frequency
        {
            get { return _frequency; }
            // The extra argument tells ChangeProperty whether the value is a defined
            // BackupFrequency member.
            set { ChangeProperty("Frequency", ref _frequency, value, Enum.IsDefined(typeof (BackupFrequency), value)); }
        }

        public int VersionsKept
        {
            get { return _versionsKept; }
            set { ChangeProperty("VersionsKept", ref _versionsKept, value); }
        }

        public bool KeepDeleted
        {
            get { return _keepDeleted; }
            set { ChangeProperty("KeepDeleted", ref _keepDeleted, value); }
        }

        public ICommand CreateBackup { get; private set; }
        public ICommand CancelBackup { get; private set; }
        #endregion

        #region Constructors

        //Initialization
        public CreateBackupViewModel(string path)
        {
            // Example: a quota with Total 100 and Used 40 gives FreeSpace 60, with the difference
            // cast to long.
            QuotaEventArgs quota = Model.Instance.CurrentQuota;
            FreeSpace = (long)(quota.Total - quota.Used);
            FolderSize = 0;
            // The folder's own name becomes the default backup name, and it stays editable through
            // the public setter.
            BackupName = PathUtils.GetFileName(path);
            BackupPath = path;
            // Starts on a daily backup; the user may pick another frequency.
            Frequency = BackupFrequency.Daily;
            VersionsKept = 3;
            KeepDeleted = true;

            CreateBackup = new RelayCommand<object>(DoCreateBackup);
            CancelBackup = new RelayCommand<object>(DoCancelBackup);
            StatusMessage = string.Empty;
            _disposables = new CompositeDisposable();

            // Sample passes on only the newest size once per third of a second and drops the
            // values in between, so a fast scan does not flood the view with notices.
            _disposables.Add(FolderSizer.SizeFolder(path)
                .Sample(TimeSpan.FromSeconds(1.0/3.0))
                .Subscribe(s =>
                {
                    FolderSize = s;
                },
                e =>
                {
                    // An access error gets its own message; any other error's message includes the
                    // exception text.
                    if (e is UnauthorizedAccessException)
                        StatusMessage = Translations.BACKUP_UNAUTHORIZED;
                    else
                        StatusMessage = string.Format(Translations.BACKUP_BROWSE_ERROR, e.Message);
                        // No braces follow the if/else, so this runs after either branch and marks
                        // the size as unknown with -1.
                        FolderSize = -1;
                }));

            _cts = new CancellationTokenSource();
        }

        void DoCancelBackup(object o)
        {
            // The command parameter must be the dialog window; any other object makes the cast
            // throw.
            var window = (Window) o;
            // Cancelling first lets a running creation see the token before the window closes.
            _cts.Cancel();
            window.Close();
        }


        /// <summary>
        /// Create a backup
        /// </summary>
        public void DoCreateBackup(object o)
        {
            var window = (Window) o;
            // Disabling the window blocks a second submission while the task runs; the Faulted
            // branch re-enables it.
            window.IsEnabled = false;
            StatusMessage = Translations.BACKUP_CREATING;
            // The work runs on the default pool scheduler. Passing _cts.Token means a cancel
            // before the task starts ends it as Canceled without running the body.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
                                                         {
                                                             // Any count at or above
                                                             // VersionsKeptConverter.KeepAllVersions becomes -1
                                                             // for CreateBackup, while smaller counts pass
                                                             // unchanged, so the default 3 stays 3.
                                                             int versionKept = VersionsKept >= VersionsKeptConverter.KeepAllVersions
                                                                               ? -1
                                                                               : VersionsKept;
                                                             BackupDeletedFilesHandling deleteFileHandling = KeepDeleted
                                                                                                             ? BackupDeletedFilesHandling
                                                                                                                .Keep
                                                                                                             : BackupDeletedFilesHandling
                                                                                                                .Delete;
                                                             // Properties are read on the pool thread when this
                                                             // line runs, so the values current at that moment
                                                             // are the ones used.
                                                             BackupDir backup = Model.Instance.PathController.CreateBackup(BackupName, BackupPath, Frequency, versionKept, deleteFileHandling, _cts.Token);
                                                             // Reached only if CreateBackup returned, so a failed
                                                             // creation queues nothing.
                                                             Model.Instance.QueueSynchronization(backup.File);
                                                         }, _cts.Token, System.Threading.Tasks.TaskCreationOptions.None, System.Threading.Tasks.TaskScheduler.Default)
                              .ContinueWith(task =>
                                            {
                                                // The continuation runs on the synchronization
                                                // context captured when DoCreateBackup was called.
                                                // DoCreateBackup must therefore be called from the
                                                // UI thread for the window calls here to work.
                                                switch(task.Status)
                                                {
                                                    case System.Threading.Tasks.TaskStatus.RanToCompletion:
                                                        // Setting DialogResult closes a window shown with
                                                        // ShowDialog; WPF throws if the window was not
                                                        // opened that way.
                                                        window.DialogResult = true;
                                                        window.Close();
                                                        break;
                                                    case System.Threading.Tasks.TaskStatus.Faulted:
                                                        // The handler shows the chosen message and returns
                                                        // true, reporting the exception as handled.
                                                        task.HandleException(e =>
                                                                             {
                                                                                 string errorMsg = string.Format(Translations.BACKUP_CREATION_FAILED, e.Message);
                                                                                 // A StorageError of kind AlreadyExists or
                                                                                 // IllegalName replaces the generic text; any other
                                                                                 // exception keeps the generic message with its own
                                                                                 // text.
                                                                                 if (e is StorageError && ((StorageError)e).Kind == StorageError.ErrorKind.AlreadyExists)
                                                                                     errorMsg = Translations.BACKUP_ALREADY_EXISTS;
                                                                                 if (e is StorageError && ((StorageError)e).Kind == StorageError.ErrorKind.IllegalName)
                                                                                     errorMsg = Translations.CONTAINER_NAME_ILLEGAL;
                                                                                 MessageBox.Show(window, errorMsg, Translations.APP_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
                                                                                 return true;
                                                                             });
                                                        // Clearing the status and re-enabling the window
                                                        // lets the user change the fields and try again.
                                                        StatusMessage = string.Empty;
                                                        window.IsEnabled = true;
                                                        break;
                                                    case System.Threading.Tasks.TaskStatus.Canceled:
                                                        // A cancelled creation closes the dialog with a
                                                        // false result.
                                                        window.DialogResult = false;
                                                        window.Close();
                                                        break;
                                                }
                                            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }


        public override void Dispose()
        {
            // Both subscription sets are released: the base's child subscriptions first, then the
            // folder scan.
            base.Dispose();
            _disposables.Dispose();
        }

        #endregion
    }
}
