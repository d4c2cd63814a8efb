/*
 * Drives a setup wizard window that leads from an account choice through account creation, login
 * or password recovery, optional proxy settings and the choice of synchronization mode and folder,
 * ending with a slideshow. Navigation uses two stacks: replacing the page pushes the old
 * UserControl onto one, advancing a step pushes SelectedIndex onto the other, and Previous unwinds
 * the index stack before the page stack. Login and account creation run as tasks whose
 * continuations come back on the UI thread, while StartLoading's counted handles keep the window
 * disabled. A successful login builds the selective-sync view model and may start a slideshow
 * prefetch, both used by the synchronization step.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Security;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.ViewModel.ProxySettings;
using Telmeria.Hubic.Sync.WPF.UserControls;
using Telmeria.Hubic.Sync.WPF.View;
using Telmeria.Hubic.Sync.WPF.View.HowTo;
using Telmeria.Hubic.Sync.WPF.View.SelectiveSync;
using Telmeria.Hubic.Sync.ViewModel.SelectiveSync;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;
using UserControl = System.Windows.Controls.UserControl;

namespace Telmeria.Hubic.Sync.WPF.ViewModel.HowTo
{
    public class HowToWindowViewModel : AViewModel
    {
        /// <summary>
        /// Sets up the starting state: empty navigation stacks, loading count zero, the default
        /// folder with Classic mode, step 0 and the account-choice page. If the model is already
        /// connected, the wizard starts in Reconnect mode with the ExistingConfig layout; otherwise
        /// it starts in NewAccount mode.
        /// </summary>
        public HowToWindowViewModel(HowToWindow window)
        {
            this._userControlStack = new Stack<UserControl>();
            this._selectedIndexStack = new Stack<int>();
            this._window = window;

            this._loadingLevel = 0;

            this.SynchronizationFolder = Model.Instance.DefaultSynchronizationFolder;
            this.Configuration = ConfigurationType.Classic;

            this.SelectedIndex = 0;

            this.LastName = "";
            this.FirstName = "";

            this._ws = Model.Instance.AccountHandler;
            this.ConnectPageLayout = ConnectPageLayout.NewConfig;

            // The saved account email is used when one exists, with an empty string in its place
            // otherwise, so the Length and email checks in the can-execute methods start from a
            // non-null value.
            this.Mail = Model.Instance.Option.AccountEmail ?? string.Empty;
            this.PreviousPassword = null;
            this.Proxy = new ProxySettingsViewModel();
            // Proxy fields start from the model's current settings, so the proxy page shows what
            // is already configured.
            this.Proxy.SetValuesFromModel();
            if (Model.Instance.IsConnected)
            {
                this.ConnectMode = ConnectChoice.Reconnect;
                this.ConnectPageLayout = ConnectPageLayout.ExistingConfig;
            }
            else
            {
                this.ConnectMode = ConnectChoice.NewAccount;
            }
            this.Country = RegionInfo.CurrentRegion;
            this.CurrentUserControl = new HowToAccountChoice(this);

            // One handler on the window receives RequestNavigate from every Hyperlink in any page
            // hosted by it, so the pages themselves need no navigation code.
            window.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(this.ActionNavigateUri));
        }

        /// <summary>
        /// History of replaced pages; Previous pops from it once the index stack is empty.
        /// </summary>
        private readonly Stack<UserControl> _userControlStack;
        /// <summary>
        /// History of SelectedIndex values, pushed just before each step advance so that Previous
        /// can restore the exact earlier step.
        /// </summary>
        private readonly Stack<int> _selectedIndexStack;
        private readonly HowToWindow _window;
        /// <summary>
        /// Started only by a login that was given identifiers, then passed to the slideshow in the
        /// synchronization step; it stays null after a Reconnect login.
        /// </summary>
        private Task<IEnumerable<PrefetchedImage>> _prefetchSlideshowTask;
        /// <summary>
        /// Created after each successful login for the "default" synchronized directory; kept in
        /// step with SynchronizationFolder and saved only in Advanced mode.
        /// </summary>
        private SelectiveSyncViewModel _selectiveSyncVM;
        /// <summary>
        /// Count of StartLoading handles that have not been disposed yet; the window is disabled
        /// while it is above zero.
        /// </summary>
        private int _loadingLevel;
        private readonly IAccountHandler _ws;

        public ProxySettingsViewModel Proxy { get; private set; }

        #region Variables

        private UserControl _currentUserControl;

        private ConnectChoice _connectMode;

        private ConnectPageLayout _connectPageLayout;

        private string _lastName;

        private string _firstName;

        private string _mail;

        private string _synchronizationFolder;

        private int _selectedIndex;

        private string _miscInfo;

        private bool _acceptConditions;

        private string _informationLabel;

        private string _errorLabel;

        private ConfigurationType _configuration;

        private RegionInfo _country;

        #endregion

        #region Properties

        /// <summary>
        /// Like most setters here, it raises change notification on every assignment, even when the
        /// value is the same.
        /// </summary>
        public UserControl CurrentUserControl
        {
            get { return this._currentUserControl; }
            set
            {
                if (this._currentUserControl != value)
                {
                    this._currentUserControl = value;
                }
                NotifyPropertyChanged("CurrentUserControl");
            }
        }

        public ConnectChoice ConnectMode
        {
            get { return this._connectMode; }
            set { if (this.ChangeProperty("ConnectMode", ref _connectMode, value)) {} }
        }

        public ConnectPageLayout ConnectPageLayout
        {
            get { return this._connectPageLayout; }
            set { if (this.ChangeProperty("ConnectPageLayout", ref _connectPageLayout, value)) {} }
        }

        public string LastName
        {
            get { return this._lastName; }
            set
            {
                if (this._lastName != value)
                {
                    this._lastName = value;
                }
                NotifyPropertyChanged("LastName");
            }
        }

        public string FirstName
        {
            get { return this._firstName; }
            set
            {
                if (this._firstName != value)
                {
                    this._firstName = value;
                }
                NotifyPropertyChanged("FirstName");
            }
        }

        public string Mail
        {
            get { return this._mail; }
            set
            {
                if (this._mail != value)
                {
                    this._mail = value;
                }
                NotifyPropertyChanged("Mail");
            }
        }

        public SecureString PreviousPassword { get; private set; }

        /// <summary>
        /// Unlike the other setters, it notifies only on a real change, and it also passes the new
        /// path to the selective-sync view model once a login has created it, so both views stay on
        /// the same folder.
        /// </summary>
        public string SynchronizationFolder
        {
            get { return this._synchronizationFolder; }
            set
            {
                if (this._synchronizationFolder != value)
                {
                    this._synchronizationFolder = value;
                    NotifyPropertyChanged("SynchronizationFolder");
                    if (_selectiveSyncVM != null)
                        _selectiveSyncVM.LocalPath = value;
                }
            }
        }

        public int SelectedIndex
        {
            get { return this._selectedIndex; }
            set
            {
                if (this._selectedIndex != value)
                {
                    this._selectedIndex = value;
                }
                NotifyPropertyChanged("SelectedIndex");
            }
        }

        public string MiscInfo
        {
            get { return this._miscInfo; }
            set
            {
                if (this._miscInfo != value)
                {
                    this._miscInfo = value;
                }
                NotifyPropertyChanged("MiscInfo");
            }
        }

        public bool AcceptConditions
        {
            get { return this._acceptConditions; }
            set
            {
                if (this._acceptConditions != value)
                {
                    this._acceptConditions = value;
                }
                NotifyPropertyChanged("AcceptConditions");
            }
        }

        public string InformationLabel
        {
            get { return this._informationLabel; }
            set
            {
                if (this._informationLabel != value)
                {
                    this._informationLabel = value;
                }
                NotifyPropertyChanged("InformationLabel");
            }
        }

        /// <summary>
        /// Derived from ErrorLabel and notified by ErrorLabel's setter. Hidden rather than
        /// Collapsed keeps the error area's layout space when there is no message.
        /// </summary>
        public Visibility ErrorVisibility
        {
            get 
            {
                if (!string.IsNullOrEmpty(ErrorLabel))
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }

        public string ErrorLabel
        {
            get { return this._errorLabel; }
            // When ChangeProperty reports a change, ErrorVisibility is re-notified too, because
            // the view reads it as a separate property.
            set { if (this.ChangeProperty("ErrorLabel", ref _errorLabel, value)) NotifyPropertyChanged("ErrorVisibility"); }
        }

        public ConfigurationType Configuration
        {
            get { return this._configuration; }
            set { if (this.ChangeProperty("Configuration", ref _configuration, value)) {} }
        }

        public IEnumerable<RegionInfo> Countries { get { return Model.Instance.AvailableCountries; } }
        public RegionInfo Country
        {
            get { return this._country; }
            set { if (this.ChangeProperty("Country", ref _country, value)) { } }
        }

        #endregion

        #region Commands

        private ICommand _accountChoiceNextStep;
        /// <summary>
        /// Each command below is created on first access and then reused. Those given a second
        /// method are enabled only while that predicate returns true.
        /// </summary>
        public ICommand AccountChoiceNextStep
        {
            get
            {
                if (this._accountChoiceNextStep == null)
                {
                    this._accountChoiceNextStep = new RelayCommand<object>(this.ActionAccountChoiceNextStep);
                }
                return this._accountChoiceNextStep;
            }
        }

        private ICommand _accountCreationNextStep;
        /// <summary>
        /// Takes the PasswordBox itself as its parameter, so the password is read from the control
        /// when needed rather than kept in a bound string.
        /// </summary>
        public ICommand AccountCreationNextStep
        {
            get
            {
                if (this._accountCreationNextStep == null)
                {
                    this._accountCreationNextStep = new RelayCommand<PasswordBox>(this.ActionAccountCreationNextStep, this.CanAccountCreationNextStep);
                }
                return this._accountCreationNextStep;
            }
        }

        private ICommand _accountCreatedNextStep;
        public ICommand AccountCreatedNextStep
        {
            get
            {
                if (this._accountCreatedNextStep == null)
                {
                    this._accountCreatedNextStep = new RelayCommand<object>(this.ActionAccountCreatedNextStep);
                }
                return this._accountCreatedNextStep;
            }
        }

        private ICommand _openHubicWebsite;
        public ICommand OpenHubicWebsite
        {
            get
            {
                if (this._openHubicWebsite == null)
                {
                    this._openHubicWebsite = new RelayCommand<object>(this.ActionOpenHubicWebsite);
                }
                return this._openHubicWebsite;
            }
        }

        private RelayCommand<PasswordBox> _accountLoginNextStep;
        public ICommand AccountLoginNextStep
        {
            get { return (_accountLoginNextStep = _accountLoginNextStep ?? new RelayCommand<PasswordBox>(ActionLogin, CanAccountLoginNextStep)); }
        }

        private ICommand _cancelConfiguration;
        public ICommand CancelConfiguration
        {
            get { return (_cancelConfiguration = _cancelConfiguration ?? new RelayCommand<object>(ActionCancelConfiguration)); }
        }

        private ICommand _previousCommand;
        public ICommand Previous
        {
            get
            {
                if (this._previousCommand == null)
                {
                    this._previousCommand = new RelayCommand<object>(this.ActionPreviousCommand, this.CanPreviousCommand);
                }
                return this._previousCommand;
            }
        }

        private ICommand _accountCreation;
        public ICommand AccountCreation
        {
            get
            {
                if (_accountCreation == null)
                {
                    this._accountCreation = new RelayCommand<object>(this.ActionAccountCreation);
                }
                return this._accountCreation;
            }
        }

        private ICommand _forgetPassword;
        public ICommand ForgetPassword
        {
            get
            {
                if (this._forgetPassword == null)
                {
                    this._forgetPassword = new RelayCommand<object>(this.ActionForgetPassword);
                }
                return this._forgetPassword;
            }
        }

        private ICommand _recoverPassword;
        public ICommand RecoverPassword
        {
            get
            {
                if (this._recoverPassword == null)
                {
                    this._recoverPassword = new RelayCommand<object>(this.ActionRecoverPassword, this.CanRecoverPassword);
                }
                return this._recoverPassword;
            }
        }

        private ICommand _passwordSent;
        public ICommand PasswordSent
        {
            get
            {
                if (this._passwordSent == null)
                {
                    this._passwordSent = new RelayCommand<object>(this.ActionPasswordSent);
                }
                return this._passwordSent;
            }
        }

        private RelayCommand<Window> _changeSynchronizationFolder;
        public ICommand ChangeSynchronizationFolder
        {
            get { return (_changeSynchronizationFolder = _changeSynchronizationFolder ?? new RelayCommand<Window>(ActionChangeSynchronizationFolder)); }
        }

        private ICommand _synchronizationNextStep;
        public ICommand SynchronizationNextStep
        {
            get { return (_synchronizationNextStep = _synchronizationNextStep ?? new RelayCommand<object>(ActionSynchronizationNextStep, CanSynchronizationNextStep)); }
        }

        private ICommand _validateInformation;
        public ICommand ValidateInformation
        {
            get
            {
                if (this._validateInformation == null)
                {
                    this._validateInformation = new RelayCommand<object>(this.ActionValidateInformation, this.CanValidateInformation);
                }
                return this._validateInformation;
            }
        }

        private ICommand _closeWindow;
        public ICommand CloseWindow
        {
            get
            {
                if (this._closeWindow == null)
                {
                    this._closeWindow = new RelayCommand<object>(this.ActionCloseWindow);
                }
                return this._closeWindow;
            }
        }

        private ICommand _openToS;
        public ICommand OpenToS
        {
            get
            {
                if (this._openToS == null)
                {
                    this._openToS = new RelayCommand<object>(this.OpenToSWindow);
                }
                return this._openToS;
            }
        }

        private RelayCommand<Window> _selectFolderToSynchronize;
        public ICommand SelectFolderToSynchronize
        {
            get { return (_selectFolderToSynchronize = _selectFolderToSynchronize ?? new RelayCommand<Window>(ActionSelectFolderToSynchronize)); }
        }

        private ICommand _openProxySettings;

        public ICommand OpenProxySettings { get { return _openProxySettings = _openProxySettings ?? new RelayCommand<object>(ActionOpenProxySettings); } }

        private RelayCommand<PasswordBox> _validateProxySettings;

        public ICommand ValidateProxySettings { get { return _validateProxySettings = _validateProxySettings ?? new RelayCommand<PasswordBox>(ActionValidateProxySettings); } }

        /// <summary>
        /// NewAccount and ExistingAccount clear the credentials and error, push the choice page and
        /// show the matching page. Reconnect stays on this page: it logs in with the stored session
        /// and closes the window only if the login succeeds.
        /// </summary>
        private void ActionAccountChoiceNextStep(object a)
        {
            switch (this.ConnectMode)
            {
                case ConnectChoice.NewAccount:
                    this.Mail = "";
                    this.PreviousPassword = null;
                    this.ErrorLabel = "";
                    this._userControlStack.Push(this._currentUserControl);
                    this.CurrentUserControl = new HowToAccountCreation(this);
                    break;

                case ConnectChoice.ExistingAccount:
                    this.Mail = "";
                    this.PreviousPassword = null;
                    this.ErrorLabel = "";
                    this._userControlStack.Push(this._currentUserControl);
                    this.CurrentUserControl = new HowToAccountLogin(this);
                    break;

                case ConnectChoice.Reconnect:
                    DoLogin().ContinueWith(t => { if (t.Result) _window.Close(); }, TaskScheduler.FromCurrentSynchronizationContext());
                    break;
            }
        }

        /// <summary>
        /// All five conditions are needed. With both names filled in, a valid email and a password,
        /// the command stays disabled until the conditions box is ticked; a whitespace-only name
        /// also keeps it off.
        /// </summary>
        private bool CanAccountCreationNextStep(PasswordBox password)
        {
            return !string.IsNullOrWhiteSpace(_lastName)
                   && !string.IsNullOrWhiteSpace(_firstName)
                   && password.SecurePassword.Length > 0
                   && _acceptConditions && new Miscellaneous.RegexUtilities().IsValidEmail(_mail);
		}

        /// <summary>
        /// Only checks that both fields are non-empty. The address is not validated here.
        /// </summary>
        private bool CanAccountLoginNextStep(PasswordBox password)
        {
            return _mail.Length > 0 && password.SecurePassword.Length > 0;
        }

        /// <summary>
        /// Creates the account on a worker thread, then handles the result on the UI thread. If
        /// creation fails, every inner exception is marked handled: a ServiceError shows its
        /// localized text (or the generic message when it has none), and anything else shows the
        /// generic message and is logged. On success it logs in with the same credentials, flagged
        /// as just created, and shows the account-created page. The loading handle is held across
        /// both stages, so the count goes 1, 2 (inside DoLogin), 1, 0, and the window stays
        /// disabled until the login finishes.
        /// </summary>
        private void ActionAccountCreationNextStep(PasswordBox box)
        {
            var loadingOverride = StartLoading();
            Task.Factory.StartNew(() =>
            {
                _ws.CreateAccount(_mail, _firstName, _lastName, box.Password, Country, CultureInfo.CurrentCulture);
                Log.Main.Info("Account created.");
            }).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    t.Exception.Handle(e =>
                    {
                        ServiceError cerr = e as ServiceError;
                        if (cerr != null)
                        {
                            InformationLabel = "";
                            ErrorLabel = cerr.LocalizedMessage ?? Translations.ACCOUNT_CREATION_ERROR_BUGREPORTED;
                        }
                        else
                        {
                            ErrorLabel = Translations.ACCOUNT_CREATION_ERROR_BUGREPORTED;
                            InformationLabel = "";
                            Log.Main.Error("Account creation fail : " + e);
                        }
                        return true;
                    });
                    loadingOverride.Dispose();
                    return;
                }
                DoLogin(new Identifiers(_mail, box.SecurePassword), true).ContinueWith(subt =>
                {
                    if (subt.Result)
                    {
                        _userControlStack.Push(_currentUserControl);
                        CurrentUserControl = new HowToAccountCreated();
                    }
                    loadingOverride.Dispose();
                });
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ActionOpenHubicWebsite(object o)
        {
            Process.Start(new ProcessStartInfo("https://www.storage.example"));
        }

        /// <summary>
        /// Advances one step and keeps the old index for Previous: from step 0 the stack holds [0]
        /// and SelectedIndex becomes 1.
        /// </summary>
        private void ActionAccountCreatedNextStep(object o)
        {
            this._selectedIndexStack.Push(this._selectedIndex);
            this.SelectedIndex++;
        }

        /// <summary>
        /// After the user confirms, any session opened during the wizard is ended before the window
        /// closes. Answering No leaves everything as it was.
        /// </summary>
        private void ActionCancelConfiguration(object o)
        {
            if (System.Windows.Forms.MessageBox.Show(Translations.ACTION_STOP_CONF, Translations.APP_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                if (Model.Instance.IsLogged)
                    Model.Instance.Disconnect();
                _window.Close();
            }
        }

        /// <summary>
        /// Step history is undone before page history. For example, after logging in from the
        /// account-choice page, the page stack holds [choice] and the index stack holds [0]. The
        /// first Previous returns to step 0 and stays on the login page; the second brings back the
        /// choice page. Both labels are cleared so that messages from the page being left do not
        /// carry over.
        /// </summary>
        private void ActionPreviousCommand(object o)
        {
            if (this._selectedIndexStack.Count == 0)
            {
                this.CurrentUserControl = this._userControlStack.Pop();
            }
            else
            {
                this.SelectedIndex = this._selectedIndexStack.Pop();
            }

            this.InformationLabel = "";
            this.ErrorLabel = "";
        }

        /// <summary>
        /// Keeps Previous disabled when both stacks are empty, which also stops the Pop calls above
        /// from running on an empty stack.
        /// </summary>
        private bool CanPreviousCommand()
        {
            return this._userControlStack.Count > 0 || this._selectedIndexStack.Count > 0;
        }

        /// <summary>
        /// Opens account creation from another page and remembers that page for Previous.
        /// </summary>
        private void ActionAccountCreation(object o)
        {
            this._userControlStack.Push(this.CurrentUserControl);
            this.CurrentUserControl = new HowToAccountCreation(this);

            this.InformationLabel = "";
            this.ErrorLabel = "";
        }

        private bool CanLogin()
        {
            return new Miscellaneous.RegexUtilities().IsValidEmail(_mail);
        }

        /// <summary>
        /// Shared by the Reconnect, login and post-creation paths; the returned task gives true
        /// only when the model reports a successful login. It holds a loading handle and, while the
        /// login runs, subscribes to model messages at Error level or above so each one is shown in
        /// ErrorLabel. Both are disposed first in the continuation, whatever the outcome.
        /// </summary>
        private Task<bool> DoLogin(Identifiers ids = null, bool accountJustCreated = false)
        {
            Action<CoreMessage> updateInfos = m =>
            {
                InformationLabel = "";
                ErrorLabel = string.Format(Translations.CONNECTION_ERROR_MSG, m.Message);
            };
            var loadingOverride = StartLoading();
            var messages = Model.Instance.Messages.Where(m => m.Level >= CoreMessage.eLevel.Error).Subscribe(updateInfos);
            // With no identifiers this reuses the stored session (Reconnect path); with
            // identifiers it performs a first login, flagged as new when it follows the account's
            // creation.
            return ((ids == null) ? Model.Instance.Login() : Model.Instance.NewLogin(ids, accountJustCreated)).ContinueWith(t =>
            {
                loadingOverride.Dispose();
                messages.Dispose();
                // The fault is checked before t.Result is read, because reading Result on a
                // faulted task would throw again. Handling each exception turns any failure into a
                // false result with a generic message.
                if (t.IsFaulted)
                {
                    t.Exception.Handle(e =>
                    {
                        InformationLabel = "";
                        ErrorLabel = Translations.CONNECTION_ERROR;
                        Log.Main.Error("Can't log in : " + e);
                        return true;
                    });
                    return false;
                }
                if (!t.Result)
                    return false;

                // Selective sync needs a logged-in session, so its view model is built only here.
                // It starts from the current SynchronizationFolder, and later folder changes reach
                // it through that property's setter.
                _selectiveSyncVM = new SelectiveSyncViewModel(Model.Instance.PathController.GetSynchronizedDirByName("default"), SynchronizationFolder);
                InformationLabel = "";
                ErrorLabel = "";
                // With identifiers, the slideshow images are prefetched on a worker thread while
                // the user sets up synchronization. The manifest is fetched in the UI culture
                // chosen for Translations, or the system UI culture when that is null, and the
                // manifest object is disposed once it has been read.
                if (ids != null)
                    _prefetchSlideshowTask = Task.Factory.StartNew(() => { using (var manifest = _ws.GetSlideshowManifest(Translations.Culture ?? CultureInfo.CurrentUICulture)) return SlideshowManifest.Fetch(manifest).Images.Select(i => new PrefetchedImage(i)); });
                return t.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// A successful login advances one step with the index pushed for Previous; on failure,
        /// DoLogin has already set the error message.
        /// </summary>
        private void ActionLogin(PasswordBox box)
        {
            DoLogin(new Identifiers(_mail, box.SecurePassword)).ContinueWith(t =>
            {
                if (t.Result)
                {
                    this._selectedIndexStack.Push(this._selectedIndex);
                    this.SelectedIndex++;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Opens password recovery and remembers the current page for Previous.
        /// </summary>
        private void ActionForgetPassword(object o)
        {
            this._userControlStack.Push(this.CurrentUserControl);
            this.CurrentUserControl = new HowToRecoverPassword(this);

            this.ErrorLabel = "";
            this.InformationLabel = "";
        }

        private bool CanRecoverPassword()
        {
            return true;
        }

        /// <summary>
        /// Runs synchronously on the UI thread; the using block restores the window even when the
        /// service call throws. Specific catches come first: service and network errors show their
        /// own localized text (or a fixed message when they have none), and any other exception is
        /// logged and shown generically. Each failure clears InformationLabel so only the error is
        /// visible.
        /// </summary>
        private void ActionRecoverPassword(object o)
        {
            using (StartLoading())
            {
                try
                {
                    if (new RegexUtilities().IsValidEmail(_mail))
                    {
                        _ws.RecoverPasswordFromEmail(_mail);
                        InformationLabel = Translations.PASSWORD_SEND_SUCCESS;
                        ErrorLabel = string.Empty;
                        // Returns to the page that opened recovery; the success message stays on
                        // InformationLabel there. An invalid address shows an error.
                        this.CurrentUserControl = this._userControlStack.Pop();
                    }
                    else ErrorLabel = Translations.INVALID_EMAIL;
                }
                catch (ServiceError e)
                {
                    ErrorLabel = e.LocalizedMessage ?? Translations.PASSWORD_SEND_FAILURE;
                    InformationLabel = string.Empty;
                }
                catch (NetworkError e)
                {
                    ErrorLabel = e.LocalizedMessage ?? Translations.NETWORK_ERROR;
                    InformationLabel = string.Empty;
                }
                catch (Exception e)
                {
                    Telmeria.Utility.Log.Main.Error("Password recover failed : {0}", e);
                    ErrorLabel = Translations.PASSWORD_SEND_FAILURE;
                    InformationLabel = string.Empty;
                }
            }
        }

        /// <summary>
        /// Resets page history so that after the confirmation the login page is shown, and Previous
        /// from there leads to a new account-creation page instead of back into recovery.
        /// </summary>
        private void ActionPasswordSent(object o)
        {
            this._userControlStack.Clear();
            this._userControlStack.Push(new HowToAccountCreation(this));
            this.CurrentUserControl = new HowToAccountLogin(this);
        }

        private void ActionChangeSynchronizationFolder(Window parent)
        {
            // Change synchronization folder

            using (var openFileDlg = new FolderBrowserDialog())
            {
                openFileDlg.Description = Translations.BROWSER_TITLE;
                openFileDlg.SelectedPath = this.SynchronizationFolder;
                openFileDlg.ShowNewFolderButton = true;
                // ShowDialog takes a Windows Forms owner, so the WPF window is passed through
                // TelmeriaWindowInteropHelper to make the dialog modal to it.
                DialogResult result = openFileDlg.ShowDialog(new TelmeriaWindowInteropHelper(parent));

                // Only OK changes the folder, and that goes through the property, so the
                // selective-sync view model gets the new path too. Cancel leaves everything as it
                // was.
                if (result == DialogResult.OK)
                {
                    this.SynchronizationFolder = openFileDlg.SelectedPath;
                }
            }
        }

        private bool CanSynchronizationNextStep()
        {
            return true;
        }

        /// <summary>
        /// Commits the chosen mode, in order: Classic resets the folder to the default and creates
        /// it; the "default" directory record is then updated and saved; Advanced also saves the
        /// per-folder choices; then the model finishes the new login, and only after that does the
        /// wizard advance. Any exception before the advance leaves the step unchanged and shows the
        /// error in SAVING_ERROR.
        /// </summary>
        private void ActionSynchronizationNextStep(object o)
        {
            using (StartLoading())
            {
                try
                {
                    // Classic ignores any folder the user picked and always uses the default one,
                    // creating it when no folder exists at that path.
                    if (Configuration == ConfigurationType.Classic)
                    {
                        this.SynchronizationFolder = Model.Instance.DefaultSynchronizationFolder;
                        // Create synchronization folder if not exists
                        var fs = PlatformManager.Instance.FileSystem;
                        var fi = fs.Info(SynchronizationFolder);
                        if (!fi.Exists || !fi.Folder)
                            fs.Mkdir(SynchronizationFolder);
                    }

                    // Save synchronization folder parameters
                    var mainDir = Model.Instance.PathController.GetSynchronizedDirByName("default");
                    // NoSync clears the local path and turns the directory off. Classic and
                    // Advanced both store the current folder and turn it on.
                    if (Configuration == ConfigurationType.NoSync)
                    {
                        mainDir.LocalPath = null;
                        mainDir.IsActive = false;
                    }
                    else
                    {
                        mainDir.LocalPath = SynchronizationFolder;
                        mainDir.IsActive = true;
                    }
                    mainDir.Save();

                    // save selected syncnhronization
                    if (Configuration == ConfigurationType.Advanced)
                    {
                        this._selectiveSyncVM.Save();
                    }
                    Model.Instance.FinishNewLogin();

                    this._selectedIndexStack.Push(this._selectedIndex);
                    this.SelectedIndex++;

                    // The slideshow runs inside its own try block, so a failure there is only
                    // logged and does not turn a completed setup into a saving error.
                    try
                    {
                        _window.SlideShow.Run(_prefetchSlideshowTask);
                    }
                    catch (Exception e)
                    {
                        Log.Main.Error("Error trying to run the slideshow: {0}", e);
                    }

                    this.InformationLabel = "";
                    this.ErrorLabel = "";
                }
                catch (Exception e)
                {
                    this.ErrorLabel = string.Format(Translations.SAVING_ERROR, e.Message);
                    this.InformationLabel = "";
                    // ArgumentException is logged as a warning and anything else as an error; the
                    // user sees the message in both cases.
                    Log.Main.Message(e is ArgumentException ? LogLevel.WARN : LogLevel.ERROR, "Synchronization setup fail: {0}", e);
                }
            }
        }

        private void ActionOpenProxySettings(object a)
        {
            this._userControlStack.Push(CurrentUserControl);
            // The proxy page is built without arguments and receives this view model as its
            // DataContext, so it binds through the Proxy property.
            CurrentUserControl = new HowToProxySettings() { DataContext = this };
        }

        /// <summary>
        /// Applies the proxy values, including the password read from the PasswordBox, then reuses
        /// Previous to return to the page that opened the proxy settings.
        /// </summary>
        private void ActionValidateProxySettings(PasswordBox box)
        {
            Proxy.Validate(box);
            ActionPreviousCommand(null);
        }

        private bool CanValidateInformation()
        {
            return true;
        }

        private void ActionValidateInformation(object o)
        {
        }

        /// <summary>
        /// The window is closed first, then the model is asked to show the synchronized directory.
        /// </summary>
        private void ActionCloseWindow(object o)
        {
            this._window.Close();
            Model.Instance.ShowSynchronizedDir(true);
        }

        /// <summary>
        /// The agreement text is fetched through a delegate, so the request uses the Country
        /// selected when that delegate runs. The terms window is modal.
        /// </summary>
        private void OpenToSWindow(object o)
        {
            var tosWindow = new ToSWindow();
            new ToSWindowViewModel(tosWindow, () => _ws.GetHubicAgreements(Country).Agreement);
            tosWindow.ShowDialog();
        }

        /// <summary>
        /// Relies on the view model built by the last successful login. The selection is applied
        /// only when the dialog returns true; any other result discards the changes.
        /// </summary>
        private void ActionSelectFolderToSynchronize(Window parent)
        {
            // Open Selective Synchronization window

            var selWindow = new SelectiveSync(_selectiveSyncVM) { Owner = parent };
            if (selWindow.ShowDialog() == true)
            {
                _selectiveSyncVM.Apply();
            }
        }

        /// <summary>
        /// http and https links open through the shell; any other scheme, such as mailto or file,
        /// is not opened and is logged as unhandled.
        /// </summary>
        private void ActionNavigateUri(object sender, RequestNavigateEventArgs e)
        {
            switch (e.Uri.Scheme)
            {
                case "http":
                case "https":
                    Process.Start(new ProcessStartInfo(e.Uri.ToString()));
                    return;
            }
            Log.Main.Error("Unhandled uri: {0}", e.Uri);
        }

        private void PaymentDone(object sender, NavigatingCancelEventArgs e)
        {
            if (e.Uri.Scheme == "hubic-app")
                e.Cancel = true;
        }

        /// <summary>
        /// Reference-counted busy state: only the first caller sets the wait cursor and disables
        /// the window, and only the last dispose restores them. Nested calls (account creation
        /// starts loading, then DoLogin starts its own) therefore keep the window locked until
        /// both finish. Every returned handle must be disposed exactly once, or the window stays
        /// disabled; a second dispose of the same handle would drop the count below the real number
        /// of holders.
        /// </summary>
        private IDisposable StartLoading()
        {
            // The pre-increment means only the 0 to 1 transition changes the cursor and disables
            // the window; a nested call only moves the count from 1 to 2.
            if (++_loadingLevel == 1)
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                _window.IsEnabled = false;
            }
            return Disposable.Create(() =>
            {
                // Mirrors the increment: only the last handle, taking the count from 1 to 0,
                // clears the cursor override and re-enables the window.
                if (--_loadingLevel == 0)
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    _window.IsEnabled = true;
                }
            });
        }
        #endregion
    }
}
