/*
 * Backs the preferences window. The constructor registers field validators, creates the commands,
 * reads the "default" synchronized directory, and subscribes to backup container changes, pause
 * state and global option changes. Every subscription is observed on the WPF dispatcher and tied
 * to a token that Dispose cancels. Edits stay in private fields until the Validate command writes
 * them to GlobalOptions, the default directory, selective sync, owned backups and proxy settings.
 * SetValuesFromModel reloads the fields, and Reset calls it after restoring defaults. Speed limits
 * are shown divided by 1024 and stored multiplied by 1024.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Threading;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Hubic.Sync.ViewModel.SelectiveSync;
using System.Windows.Forms;
using Telmeria.Hubic.Sync.WPF.View;
using System.Windows.Data;
using Telmeria.Hubic.Sync.WPF.View.SelectiveSync;
using Telmeria.Hubic.Sync.ViewModel;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using Telmeria.Hubic.Sync.WPF.Validator;
using Telmeria.Hubic.Sync.WPF.View.HowTo;

namespace Telmeria.Hubic.Sync.WPF.ViewModel.Preferences
{
    public sealed class PreferencesViewModel : AViewModelErrorInfo, IDisposable
    {
        /// <summary>
        /// The window closed by Cancel, Validate, Disconnect and the save error dialog. The backup
        /// change handler also calls it to update the backup menu.
        /// </summary>
        internal PreferencesV2 ParentWindow;
        /// <summary>
        /// Holds pending selective sync edits for the default directory until Validate saves them.
        /// The SynchronizationFolder setter writes to it, so it must exist before that setter runs.
        /// </summary>
        private SelectiveSyncViewModel _selectiveSyncVM;
        
        /// <summary>
        /// Its token is handed to every Subscribe call, so Dispose ends all subscriptions together.
        /// It is null under the design-time constructor, so CancelToken would throw there.
        /// </summary>
        private CancellationTokenSource _cts;
        internal CancellationToken CancelToken
        {
            get
            {
                return _cts.Token;
            }
        }

        public Telmeria.Hubic.Sync.ViewModel.ProxySettings.ProxySettingsViewModel Proxy { get; private set; }

        #region Fields

        private string _timeBetweenSynchronization;
        private bool _allowBalloons;
        private bool _allowOverlay;
        private bool _allowBugReporting;
        private bool _preventGoingToSleep;
        private bool _useRecycleBin;
        private bool _launchOnStartup;
        private string _synchronizationFolder;
        private bool _syncEnabled;
        private bool _hasToLimitUploadSpeed;
        private bool _hasToLimitDownloadSpeed;
        private string _uploadSpeedLimit;
        private string _downloadSpeedLimit;
        private ObservableCollection<BackupViewModel> _backups;

        #endregion

        #region Properties

        /// <summary>
        /// Kept as text so validators can reject empty or non-numeric input (1 to 9999).
        /// ActionValidate parses it with uint.Parse.
        /// </summary>
        public string TimeBetweenSynchronization
        {
            get { return _timeBetweenSynchronization; }
            set
            {
                ChangeProperty("TimeBetweenSynchronization", ref _timeBetweenSynchronization, value);
            }
        }

        public bool AllowBalloons
        {
            get { return _allowBalloons; }
            set
            {
                ChangeProperty("AllowBalloons", ref _allowBalloons, value);
            }
        }

        public bool AllowOverlay
        {
            get { return _allowOverlay; }
            set
            {
                ChangeProperty("AllowOverlay", ref _allowOverlay, value);
            }
        }

        public bool AllowBugReporting
        {
            get { return _allowBugReporting; }
            set
            {
                ChangeProperty("AllowBugReporting", ref _allowBugReporting, value);
            }
        }

        public bool PreventGoingToSleep
        {
            get { return _preventGoingToSleep; }
            set
            {
                ChangeProperty("PreventGoingToSleep", ref _preventGoingToSleep, value);
            }
        }

        public bool UseRecycleBin
        {
            get { return _useRecycleBin; }
            set
            {
                ChangeProperty("UseRecycleBin", ref _useRecycleBin, value);
            }
        }

        public bool LaunchOnStartup
        {
            get { return _launchOnStartup; }
            set
            {
                ChangeProperty("LaunchOnStartup", ref _launchOnStartup, value);
            }
        }

        /// <summary>
        /// Only the folder browser sets this. A real change is also pushed into the selective sync
        /// view model's LocalPath.
        /// </summary>
        public string SynchronizationFolder
        {
            get { return _synchronizationFolder; }
            private set
            {
                if (ChangeProperty("SynchronizationFolder", ref _synchronizationFolder, value))
                    _selectiveSyncVM.LocalPath = value;
            }
        }

        /// <summary>
        /// Raises SynchronizationFolder as well, because the folder's validator returns no error
        /// while sync is disabled.
        /// </summary>
        public bool SyncEnabled
        {
            get { return _syncEnabled; }
            set
            {
                if (ChangeProperty("SyncEnabled", ref _syncEnabled, value))
                    NotifyPropertyChanged("SynchronizationFolder");
            }
        }

        public string AccountLogin { get; private set; }
        public string AccountStatus { get; private set; }

        /// <summary>
        /// Toggling raises UploadSpeedLimit because that getter returns "0" while limiting is off.
        /// </summary>
        public bool HasToLimitUploadSpeed
        {
            get { return _hasToLimitUploadSpeed; }
            set
            {
                if (ChangeProperty("HasToLimitUploadSpeed", ref _hasToLimitUploadSpeed, value))
                    NotifyPropertyChanged("UploadSpeedLimit");
            }
        }

        public bool HasToLimitDownloadSpeed
        {
            get { return _hasToLimitDownloadSpeed; }
            set
            {
                if (ChangeProperty("HasToLimitDownloadSpeed", ref _hasToLimitDownloadSpeed, value))
                    NotifyPropertyChanged("DownloadSpeedLimit");
            }
        }

        /// <summary>
        /// The getter hides the typed value behind "0" while limiting is off. The setter writes the
        /// backing fields directly and derives the flag: "500" turns limiting on, "0" turns it off.
        /// An unticked box keeps the last typed value, which returns when the box is ticked again.
        /// </summary>
        public string UploadSpeedLimit
        {
            get
            {
                if (!HasToLimitUploadSpeed) return "0";
                else return _uploadSpeedLimit.ToString();
            }
            set
            {
                _uploadSpeedLimit = value;
                _hasToLimitUploadSpeed = (value != "0");
                NotifyPropertyChanged("UploadSpeedLimit");
                NotifyPropertyChanged("HasToLimitUploadSpeed");
            }
        }

        /// <summary>
        /// Mirrors UploadSpeedLimit: "0" clears the download flag and any other text sets it.
        /// </summary>
        public string DownloadSpeedLimit
        {
            get
            {
                if (!HasToLimitDownloadSpeed) return "0";
                else return _downloadSpeedLimit.ToString();
            }
            set
            {
                _downloadSpeedLimit = value;
                _hasToLimitDownloadSpeed = (value != "0");
                NotifyPropertyChanged("DownloadSpeedLimit");
                NotifyPropertyChanged("HasToLimitDownloadSpeed");
            }
        }

        public ObservableCollection<BackupViewModel> Backups
        {
            get { return _backups; }
            set { ChangeProperty("Backups", ref _backups, value); }
        }
        /// <summary>
        /// Computed from the collection, so nothing raises it automatically; every path that adds,
        /// removes or clears backups calls NotifyPropertyChanged("HasBackups").
        /// </summary>
        public bool HasBackups
        {
            get { return Backups.Count > 0; }
        }

        /// <summary>
        /// Read live from the state manager. The StateChangedEvent subscription in the constructor
        /// re-raises it.
        /// </summary>
        public bool IsPaused
        {
            get { return Model.Instance.StateManager.IsPaused; }
        }

        #endregion

        #region Commands

        public ICommand Cancel { get; private set; }
        public ICommand Validate { get; private set; }
        public ICommand Reset { get; private set; }
        public ICommand SelectFilters { get; private set; }
        public ICommand SelectFolderToSynchronize { get; private set; }
        public ICommand Disconnect { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves every field, command and the token source null, so only bindings that tolerate
        /// nulls work with it.
        /// </summary>
        [DesignOnly(true)]
        public PreferencesViewModel()
        { }

        public PreferencesViewModel(PreferencesV2 parentWindow)
            : this()
        {

            // Each property can carry several validators; here the interval must be non-empty and
            // an integer from 1 to 9999.
            AddValidator("TimeBetweenSynchronization", new NonEmptyStringValidator());
            AddValidator("TimeBetweenSynchronization", new IntegerValidator
            {
                MinValue = 1,
                MaxValue = 9999
            });

            AddValidator("UploadSpeedLimit", new NonEmptyStringValidator());
            AddValidator("UploadSpeedLimit", new IntegerValidator
            {
                MinValue = 0,
                MaxValue = 9007199254740991,  // Max integer handled in javascript
                ErrorMessage = Translations.FIELD_MIN_VALUE
            });

            AddValidator("DownloadSpeedLimit", new NonEmptyStringValidator());
            AddValidator("DownloadSpeedLimit", new IntegerValidator
            {
                MinValue = 0,
                MaxValue = 9007199254740991,
                ErrorMessage = Translations.FIELD_MIN_VALUE
            });

            // No error while sync is disabled. Otherwise it returns a non-null message when the
            // chosen folder does not exist on disk.
            AddValidator("SynchronizationFolder", new CallbackValidator(_ =>
            {
                if (!SyncEnabled)
                    return null;
                return !System.IO.Directory.Exists(SynchronizationFolder) ? "NAN!" : null;
            }));
            
            ParentWindow = parentWindow;
            _cts = new CancellationTokenSource();
            Cancel = new RelayCommand<object>(ActionCancel);
            Validate = new RelayCommand<object>(ActionValidate);
            Reset = new RelayCommand<Window>(ActionReset);
            SelectFilters = new RelayCommand<Window>(ShowSelectiveSync);
            Disconnect = new RelayCommand<System.Windows.Controls.Button>(ActionDisconnect);
            SelectFolderToSynchronize = new RelayCommand<Window>(ShowSynchronizationFolderSelection);

            SynchronizedDir defaultSyncDir = Model.Instance.PathController.GetSynchronizedDirByName("default");
            // The backing field is written directly because _selectiveSyncVM is still null here,
            // and the property setter would dereference it on a change.
            _synchronizationFolder = defaultSyncDir.LocalPath;
            SyncEnabled = defaultSyncDir.IsActive;
            _selectiveSyncVM = new SelectiveSyncViewModel(Model.Instance.PathController.GetSynchronizedDirByName("default"));

            Proxy = new Telmeria.Hubic.Sync.ViewModel.ProxySettings.ProxySettingsViewModel();
            AddChild(Proxy);

            // Created before the subscriptions and before SetValuesFromModel, which clears and
            // refills it.
            Backups = new ObservableCollection<BackupViewModel>();
            // Only desktop backup containers are handled, on the dispatcher because Backups is
            // bound to the UI. Removed matches the BackupDir instance, while Changed matches by
            // Name.
            Model.Instance.PathController.ContainerChanges
                .Where(c => c.Container.Kind == Interface.ContainerKind.DesktopBackup)
                .ObserveOn(System.Windows.Application.Current.Dispatcher)
                .Subscribe(c =>
                {
                    var backup = (BackupDir)c.Container;
                    switch (c.Kind)
                    {
                        case ContainerChangedEvent.EventKind.Added:
                            Backups.Add(new BackupViewModel(this, backup));
                            NotifyPropertyChanged("HasBackups");
                            break;

                        case ContainerChangedEvent.EventKind.Removed:
                            Backups.RemoveAll(bvm => bvm.Backup == backup);
                            NotifyPropertyChanged("HasBackups");
                            break;

                        case ContainerChangedEvent.EventKind.Changed:
                            BackupViewModel modified = Backups.FirstOrDefault(bvm => bvm.Backup.Name == backup.Name);
                            if (modified != null)
                                modified.Resync();
                            // An item that changed in place raises no collection event, so the
                            // default view is refreshed by hand.
                            CollectionViewSource.GetDefaultView(Backups).Refresh();
                            ParentWindow.UpdateBackupMenuVisibility();
                            break;
                    }
                }, _cts.Token);

            // FromEventPattern attaches the handler on Subscribe and detaches it when the token is
            // cancelled.
            Observable.FromEventPattern<StateChangedEventArgs>(
                    h => Model.Instance.StateManager.StateChangedEvent += h,
                    h => Model.Instance.StateManager.StateChangedEvent -= h)
                .ObserveOn(System.Windows.Application.Current.Dispatcher)
                .Subscribe(e => NotifyPropertyChanged("IsPaused"), _cts.Token);

            // Speed limit changes made elsewhere flow back here. A stored 2048000 shows as "2000",
            // and any non-"0" result also ticks the matching limit box.
            GlobalOptions.Instance.PropertyChanges
                .ObserveOn(System.Windows.Application.Current.Dispatcher)
                .Subscribe(evt =>
                {
                    switch (evt.PropertyName)
                    {
                        case "UploadSpeedLimit":
                            UploadSpeedLimit = (GlobalOptions.Instance.UploadSpeedLimit / 1024).ToString();
                            break;

                        case "DownloadSpeedLimit":
                            DownloadSpeedLimit = (GlobalOptions.Instance.DownloadSpeedLimit / 1024).ToString();
                            break;
                    }
                }, _cts.Token);

            Model.Instance.TriggerResyncContainers();
            // Must run last, since it clears Backups and calls Proxy.SetValuesFromModel, so both
            // must already exist.
            SetValuesFromModel();
        }

        #endregion

        /// <summary>
        /// Most values go through property setters so that bindings refresh. AccountLogin and
        /// AccountStatus have plain setters and raise no change event.
        /// </summary>
        public void SetValuesFromModel()
        {
            TimeBetweenSynchronization = GlobalOptions.Instance.TimeBetweenSynchronization.ToString();
            AllowBalloons = GlobalOptions.Instance.DisplayBalloons;
            AllowOverlay = GlobalOptions.Instance.DisplayOverlay;
            AllowBugReporting = GlobalOptions.Instance.AllowBugReporting;
            PreventGoingToSleep = GlobalOptions.Instance.PreventGoingToSleep;
            UseRecycleBin = GlobalOptions.Instance.UseRecycleBin;
            AccountLogin = Model.Instance.CurrentAccount.Email;
            LaunchOnStartup = GlobalOptions.Instance.LaunchOnStartup;

            QuotaEventArgs quota = Model.Instance.CurrentQuota;
            // Limited accounts show used and total space; other accounts show only used space.
            AccountStatus = quota.Account == QuotaEventArgs.AccountType.Limited ? String.Format(Translations.ACCOUNT_QUOTA_LIMITED, Measure.GetHumanFriendlyValue(quota.Used), Measure.GetHumanFriendlyValue(quota.Total)) : String.Format(Translations.ACCOUNT_QUOTA_UNLIMITED, Measure.GetHumanFriendlyValue(quota.Used));
            // The speed limits come from the current account's bandwidth values, not from
            // GlobalOptions, divided by 1024 for display.
            DownloadSpeedLimit = (Model.Instance.CurrentAccount.DownloadBandwidth / 1024).ToString();
            UploadSpeedLimit = (Model.Instance.CurrentAccount.UploadBandwidth / 1024).ToString();
            // The list is cleared first so that backups already added by the Added subscription
            // are not listed twice.
            Backups.Clear();
            Backups.AddRange(Model.Instance.PathController.BackupDirs.Select(b => new BackupViewModel(this, b)));
            NotifyPropertyChanged("HasBackups");
            Proxy.SetValuesFromModel();
        }

        #region Commands

        private void ActionCancel(object o)
        {
            ParentWindow.Close();
        }

        /// <summary>
        /// The steps run in order, and GlobalOptions is saved before the directory, selective sync,
        /// backups and proxy. A later throw leaves the earlier steps persisted and the window open
        /// behind an error dialog. The command parameter must be the proxy PasswordBox.
        /// </summary>
        private void ActionValidate(object o)
        {
            try
            {
                GlobalOptions.Instance.AllowBugReporting = _allowBugReporting;
                GlobalOptions.Instance.DisplayBalloons = _allowBalloons;
                GlobalOptions.Instance.DisplayOverlay = _allowOverlay;
                // A FormatException or OverflowException from uint.Parse falls to the final catch
                // and shows UNKNOWN_ERROR.
                GlobalOptions.Instance.TimeBetweenSynchronization = uint.Parse(_timeBetweenSynchronization);
                GlobalOptions.Instance.PreventGoingToSleep = _preventGoingToSleep;
                GlobalOptions.Instance.UseRecycleBin = _useRecycleBin;
                // "500" with limiting on stores 512000; limiting off stores 0. The validator
                // maximum times 1024 still fits in a long.
                GlobalOptions.Instance.UploadSpeedLimit = HasToLimitUploadSpeed ? long.Parse(_uploadSpeedLimit) * 1024 : 0;
                GlobalOptions.Instance.DownloadSpeedLimit = HasToLimitDownloadSpeed ? long.Parse(_downloadSpeedLimit) * 1024 : 0;
                GlobalOptions.Instance.LaunchOnStartup = LaunchOnStartup;
                GlobalOptions.Instance.Save();

                SynchronizedDir defDir = Model.Instance.PathController.GetSynchronizedDirByName("default");
                defDir.LocalPath = SynchronizationFolder;
                defDir.IsActive = SyncEnabled;
                // Selective sync rules are saved and all content requeued only when they were
                // edited.
                if (_selectiveSyncVM.HasChanged)
                {
                    _selectiveSyncVM.Save();
                    Model.Instance.QueueEverything();
                }
                defDir.Save();

                // Only backups this machine owns are written back.
                foreach (var backup in Backups.Where((b) => b.Owned))
                    backup.Validate();
                Proxy.Validate((PasswordBox)o);
                ParentWindow.Close();
            }
            catch (RootPathController.NestedSyncException e)
            {
                HandleSaveError(string.Format(Translations.HUB_NESTED_ERROR_MSG, e.Message));
            }
            catch (ApplicationException e)
            {
                Log.Main.Warn("Got exception while saving preferences: {0}", e);
                HandleSaveError(string.Format(Translations.SAVING_ERROR, e.Message));
            }
            catch (ArgumentException e)
            {
                Log.Main.Warn("Got exception while saving preferences: {0}", e);
                HandleSaveError(string.Format(Translations.SAVING_ERROR, e.Message));
            }
            catch (Exception e)
            {
                Log.Main.Error("Got unknown exception while saving preferences: {0}", e);
                HandleSaveError(Translations.UNKNOWN_ERROR);
            }
        }

        /// <summary>
        /// Button index 0 is CLOSE_AND_IGNORE, which closes the window without saving the rest.
        /// BACK, or no button result, keeps the window open for correction. The dialog cannot be
        /// dismissed without choosing a button.
        /// </summary>
        private void HandleSaveError(string details)
        {
            TaskDialogInterop.TaskDialogOptions taskDialogOptions = new TaskDialogInterop.TaskDialogOptions
            {
                Owner = ParentWindow,
                Title = Translations.APP_NAME,
                MainInstruction = Translations.SETTINGS_SAVE_FAILURE,
                Content = details,
                CustomButtons = new[]
                {
                    Translations.CLOSE_AND_IGNORE,
                    Translations.BACK
                },
                MainIcon = TaskDialogInterop.VistaTaskDialogIcon.Warning,
                AllowDialogCancellation = false
            };
            int? simpleResult = TaskDialogInterop.TaskDialog.Show(taskDialogOptions).CustomButtonResult;
            if (simpleResult == 0)
                ParentWindow.Close();
        }

        /// <summary>
        /// After the user confirms, the global options are reset to defaults and every field is
        /// reloaded. The speed limits are reloaded from the account values, not from the defaults.
        /// </summary>
        private void ActionReset(Window parent)
        {
            if (System.Windows.MessageBox.Show(parent, Translations.REINIT_OPTIONS, Translations.APP_NAME, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                GlobalOptions.Instance.LoadDefaultValues();
                SetValuesFromModel();
            }
        }

        /// <summary>
        /// Edits are applied to _selectiveSyncVM only when the dialog returns true. They reach disk
        /// only through Validate.
        /// </summary>
        private void ShowSelectiveSync(Window parent)
        {
            View.SelectiveSync.SelectiveSync s = new View.SelectiveSync.SelectiveSync(_selectiveSyncVM) { Owner = parent };
            if (s.ShowDialog() == true)
                _selectiveSyncVM.Apply();
        }

        /// <summary>
        /// Affiche une fenêtre de sélection du dossier à synchroniser via hubiC
        /// </summary>
        private void ShowSynchronizationFolderSelection(Window parent)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                // Starts at the model's default folder when no folder is chosen yet. The selected
                // path is normalized before it goes through the setter.
                string tmpPath = string.IsNullOrEmpty(SynchronizationFolder) ? Model.Instance.DefaultSynchronizationFolder : SynchronizationFolder;
                dialog.Description = Translations.BROWSER_TITLE;
                dialog.SelectedPath = tmpPath;
                dialog.ShowNewFolderButton = true;

                if (dialog.ShowDialog(new TelmeriaWindowInteropHelper(parent)) == DialogResult.OK)
                    SynchronizationFolder = PathUtils.NormalizedPath(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// The IsEnabled check ignores repeated clicks. The button stays disabled while
        /// disconnecting, and the cursor override ends with the using block. On failure the button
        /// is re-enabled and the window stays open; on success the window closes and the how-to
        /// window opens.
        /// </summary>
        private void ActionDisconnect(System.Windows.Controls.Button btn)
        {
            if (!btn.IsEnabled) return;

            using (ViewUtils.StartMouseOverride())
            {
                try
                {
                    btn.IsEnabled = false;
                    Model.Instance.Disconnect();
                }
                catch (Exception e)
                {
                    Log.Main.Error("Cannot disconnect: {0}", e);
                    btn.IsEnabled = true;
                    return;
                }
            }

            ParentWindow.Close();
            HowToWindow.SpawnWindow();
        }

        #endregion

        /// <summary>
        /// Cancelling the token ends every constructor subscription, so no handler touches this
        /// view model or its window after disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
