/*
 * Main-window view model that owns the application-level dialogs and reacts to model events. The
 * constructor subscribes to update notifications and to state changes, both observed on the
 * dispatcher. It keeps both subscriptions in one composite disposable that Dispose releases.
 * Preferences and status windows are created on demand, reused while open and forgotten once
 * closed, and a switch into the Busy state closes the status window. Setting IsRunning to false
 * shuts the application down, and ShowAbout builds its dialog from assembly metadata and an
 * embedded text resource.
 */
#region
using System;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Telmeria.AppcastUpdater;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.WPF.View;
using Telmeria.Hubic.Sync.WPF.View.Status;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using UserControl = System.Windows.Controls.UserControl;

#endregion

namespace Telmeria.Hubic.Sync.WPF.ViewModel
{
    public sealed class MainWindowViewModel : AViewModel, IDisposable
    {
        #region Declarations

        #region Commands

        private RelayCommand<Identifiers> _connectCommand;

        #endregion

        #region Fields

        private bool _isRunning;
        private UserControl _currentUserControl;
        private readonly MainWindow _mainWindow;
        private PreferencesV2 _preferencesDialog;
        private Window _statusDialog;
        /// <summary>
        /// Holds both model subscriptions so that a single Dispose call stops them delivering to
        /// this view model.
        /// </summary>
        private CompositeDisposable _disposables;

        #endregion

        #endregion

        #region Constructors

        public MainWindowViewModel(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;

            _disposables = new CompositeDisposable();
            // Storing true only records the flag; the shutdown branch of the setter runs only on
            // false.
            IsRunning = true;
            _disposables.Add(Model.Instance.UpdateNotifications
                                .ObserveOn(DispatcherScheduler.Current)
                                .Subscribe(Updater_NewVersionDetected));

            _disposables.Add(
                Observable.FromEventPattern<StateChangedEventArgs>
                    (h => Model.Instance.StateManager.StateChangedEvent += h,
                     h => Model.Instance.StateManager.StateChangedEvent -= h)
                          .Where(e => e.EventArgs.NewState == StateManager.State.Busy)
                          .ObserveOn(DispatcherScheduler.Current)
                          .Subscribe(e =>
                          {
                              // Closing raises Closed, whose handler from ShowStatus resets the
                              // field to null, so the next ShowStatus builds a fresh dialog.
                              if (_statusDialog != null) _statusDialog.Close();
                          }));
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }

        #endregion

        #region Properties

        public ICommand ConnectCommand
        {
            // Created on first read and cached, and the can-execute check reads the model's login
            // state each time it is queried.
            get { return _connectCommand ?? (_connectCommand = new RelayCommand<Identifiers>(Connect, CanConnect)); }
        }

        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                _isRunning = value;

                // Only false triggers teardown: shutdown is requested, then the main window is
                // disposed and any open preferences dialog is closed.
                if (!_isRunning)
                {
                    System.Windows.Application.Current.Shutdown();
                    _mainWindow.Dispose();

                    if (_preferencesDialog != null)
                    {
                        _preferencesDialog.Close();
                    }
                }
            }
        }

        public UserControl CurrentUserControl
        {
            get { return _currentUserControl; }
            set
            {
                // Assigning the same control again raises no change notification.
                if (_currentUserControl != value)
                {
                    _currentUserControl = value;
                    NotifyPropertyChanged("CurrentUserControl");
                }
            }
        }

        #endregion

        #region Command Actions

        #region Connection

        private void Connect(Identifiers identifiers)
        {
        }

        private bool CanConnect()
        {
            return Model.Instance.IsLogged;
        }

        #endregion

        #endregion

        #region Event Handler

        /// <summary>
        /// An update that was already notified gets only a balloon tip that opens the update window
        /// when clicked. A new one opens that window at once. Both cases add the update item to the
        /// context menu.
        /// </summary>
        private void Updater_NewVersionDetected(NewVersionDescriptor e)
        {
            EventHandler ev = null;

            if (e.HasBeenNotifiedBefore)
            {
                ev = (_s, _e) => { new UpdateViewModel(e).Show(); };
                _mainWindow.ShowBalloonTip(Translations.APP_NAME,
                                           string.Format(Translations.UPDATE_NOTIFICATION, e.NewVersion),
                                           ToolTipIcon.Info, ev);
            }
            else
            {
                new UpdateViewModel(e).Show();
            }

            _mainWindow.HubicContextMenu.ShowUpdateItem(e);
        }

        public void ShowPreferences(PreferencesV2.Tab selectedTab = PreferencesV2.Tab.General)
        {
            if (_preferencesDialog == null)
            {
                _preferencesDialog = new PreferencesV2(this);
                // A closed WPF window cannot be shown again, so clearing the field makes the next
                // call build a new dialog.
                _preferencesDialog.Closed += (sender, args) => { _preferencesDialog = null; };
            }

            _preferencesDialog.Show();
            _preferencesDialog.Focus();
            // The tab is set after Show and Focus, so an already open dialog also switches to the
            // requested tab.
            _preferencesDialog.ActiveTab = selectedTab;
        }

        internal void ShowStatus()
        {
            if (_statusDialog == null)
            {
                _statusDialog = new StatusDialog();
                _statusDialog.Closed += (sender, args) => { _statusDialog = null; };
            }

            _statusDialog.Show();
            _statusDialog.Focus();
        }

        #endregion

        #region AssemblyVariables



        /// <summary>
        /// Returns the first matching attribute, inherited ones included, or null when the assembly
        /// declares none.
        /// </summary>
        private static T GetAssemblyAttribute<T>() where T : class
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), true);

            if (attributes.Length > 0)
            {
                return attributes[0] as T;
            }
            return default(T);
        }

        public void ShowAbout()
        {
            var name = Translations.APP_NAME;
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Requires the assembly to carry an AssemblyCopyrightAttribute, since the helper
            // returns null when none is found.
            var copyright = GetAssemblyAttribute<AssemblyCopyrightAttribute>().Copyright;
            string body;

            using (StreamReader str = new StreamReader(Assembly.GetExecutingAssembly().
                GetManifestResourceStream("Telmeria.Hubic.Sync.WPF.Resources.CopyrightDetails.txt")))
            {
                body = Translations.ABOUT_COPYRIGHT + "\n\n" + str.ReadToEnd();
            }

            new AboutWindow(new
            {
                Title = name + " v" + version,
                Copyright = copyright,
                Body = body,
                ShowTermsCommand = new RelayCommand<object>((o) =>
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Translations.TERMS_AND_CONDITIONS_URL));
                })
            }).ShowDialog();
        }

        #endregion
    }
}
