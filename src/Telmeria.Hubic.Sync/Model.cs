/*
 * Acts as a lazily created singleton that sits between the user interface and the sync back end,
 * handling login, connection state, synchronization, backups and updates. A login first runs
 * OnLogin(connector) on a background task: it waits for the network, checks the greeting, connects
 * the account, saves its token and loads the folders. The caller then moves StateManager to Idle,
 * and StateChangedEvent runs OnLogin() and OnActivate(). OnLogin() sets up per-connection objects
 * and subscriptions, and OnActivate() builds the Synchronizer and BackupScheduler. The merged
 * message and status streams are created once in the constructor, so subscribers keep receiving
 * data across reconnections. Teardown runs in reverse: OnDeactivate stops synchronization, then
 * OnLogout disposes the connection objects and the account.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Telmeria.AppcastUpdater;
using Telmeria.Hubic.Sync.AI;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.Option;
using Telmeria.Utility;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using System.Reflection;
using Telmeria.API.Hubic;
using Telmeria.Hubic.Sync.FileSystem;
using PetaPoco;

namespace Telmeria.Hubic.Sync
{
	/// <summary>
	/// Core model class, serves as front end for the backend
	/// </summary>
	public sealed class Model : IDisposable
	{
		#region Static
        /// <summary>
        /// Holds the single instance, null until the Instance getter is first read.
        /// </summary>
        private static Model model;
		#endregion

        /// <summary>Fired when the account quota is refreshed</summary>
        public event EventHandler<QuotaEventArgs> QuotaEvent;

        /// <summary>Fired when a connection is requested</summary>
        public event EventHandler ConnectionRequested;

        /// <summary>
        /// Stays null when no update channel is configured, when there is no entry assembly, or
        /// when building the Updater threw.
        /// </summary>
        private Updater _updater;

        /// <summary>Cancels pending account requests on logout</summary>
        private CancellationTokenSource _loginCancelTokenSrc;

        /// <summary>Instance</summary>
        public static Model Instance
        {
            get
            {
                // The first read runs the private constructor, which creates the database handler,
                // installs the proxy and sets up the updater on the calling thread.
                if (model == null)
                    model = new Model();

                return model;
            }
        }

        /// <summary>
        /// Exists only between OnActivate and OnDeactivate, which is why the public queueing and
        /// trigger methods check it for null first.
        /// </summary>
        private Synchronizer _synchronizer;

        /// <summary>
        /// A new scheduler is created by each OnActivate and added to _runningDisposables, so
        /// OnDeactivate disposes it along with the running subscriptions.
        /// </summary>
        internal BackupScheduler BackupScheduler;

        /// <summary>
        /// Subscriptions that live from OnLogin() until OnLogout, such as file changes, the
        /// greeting timer and option changes.
        /// </summary>
        private CompositeDisposable _connectedDisposables;
        /// <summary>
        /// Subscriptions that live from OnActivate until OnDeactivate; they are rebuilt whenever a
        /// synchronized folder's path, filters or active flag changes.
        /// </summary>
        private CompositeDisposable _runningDisposables;
        /// <summary>
        /// Subscriptions and Publish connections made in the constructor for the whole life of the
        /// model.
        /// </summary>
        private CompositeDisposable _disposables;
        /// <summary>
        /// True only when NewLogin was called with accountJustCreated. It lets FinishNewLogin show
        /// the first-login message even for an account not yet activated, and Login resets it to
        /// false.
        /// </summary>
        private bool _isFirstConnection;

        #region Message

        /// <summary>Message on publication</summary>
        private MergedObservable<CoreMessage> _aggregatedMessages;
        /// <summary>
        /// Built on Option; its login-state transitions drive OnLogin(), OnActivate() and
        /// OnDeactivate() through StateManager_StateChangedEvent.
        /// </summary>
        public StateManager StateManager { get; private set; }
        /// <summary>
        /// File system changes mark objects dirty, and the set is cleaned up whenever
        /// synchronization goes idle. It is cleared on every connect and logout, and DeleteBackup
        /// refuses a backup whose file is still dirty.
        /// </summary>
        public DirtyObjectManager DirtyObjects { get; private set; }

        /// <summary>
        /// Composite, publish-only list (with default implementation) used to consolidate progressedValues publication (see IProducer)
        /// </summary>
        private MergedObservable<QueueStatus> _synchronizationQueueUpdatesProxy;

        /// <summary>
        /// Composite, publish-only list (with default implementation) used to consolidate progressedValues publication (see IProducer)
        /// </summary>
        private MergedObservable<Operation> _synchronizationOperationsProxy;

        /// <summary>
        /// Composite, publish-only list (with default implementation) used to consolidate progressedValues publication (see IProducer)
        /// </summary>
        private MergedObservable<bool> _indexationStatusProxy;

        /// <summary>
        /// Composite, publish-only list (with default implementation) used to consolidate progressedValues publication (see IProducer)
        /// </summary>
        private MergedObservable<bool> _synchronizationStatusProxy;

        /// <summary>
        /// Indexation and synchronization are now asynchronous, we need a message system to advertise the user of events.
        /// </summary>
        public IObservable<CoreMessage> Messages { get; private set; }

        /// <summary>
        /// Queue, publish-only list (with default implementation) used to consolidate updates from internal Core publications facilities (Indexer, synchronizer, publication, etc.)
        /// </summary>
        private Subject<CoreMessage> _coreMessages;

        #endregion

        #region Root objects

        /// <summary>
        /// Becomes true once the account connects in OnLogin(connector), and false again on a
        /// failed attempt or in OnLogout. Unlike IsConnected, it does not come from persisted
        /// options.
        /// </summary>
        public bool IsLogged { get; private set; }
        /// <summary>
        /// Created in OnLogin() for each connection, then disposed and set to null in OnLogout.
        /// </summary>
        internal FSHandler FSHandler { get; set; }
        /// <summary>
        /// Created once in the constructor and disposed only by Dispose, so it outlives logins and
        /// logouts.
        /// </summary>
        internal DBHandler DBHandler { get; set; }
        /// <summary>
        /// Created once by the platform; its anonymous-report flag tracks AllowBugReporting, both
        /// at construction and through the option subscription made in OnLogin().
        /// </summary>
        public IAccountHandler AccountHandler { get; private set; }
        /// <summary>
        /// Set by the connector during a background login; it is null after a failed attempt or a
        /// logout.
        /// </summary>
        public IAccount CurrentAccount { get; private set; }
        /// <summary>
        /// Created per connection in OnLogin(); its PublicationMessages are merged into Messages.
        /// </summary>
        public Telmeria.Hubic.Sync.AI.Publication Publication { get; private set; }

        /// <summary>
        /// Stores the quota before raising the event, so handlers that read CurrentQuota already
        /// see the new value. The event is raised only when at least one handler is attached.
        /// </summary>
        public void RaiseQuotaEvent(object sender, QuotaEventArgs e)
        {
            CurrentQuota = e;

            if (QuotaEvent != null)
                QuotaEvent(sender, e);
        }

        /// <summary>
        /// Null until the first successful RefreshQuota.
        /// </summary>
        public QuotaEventArgs CurrentQuota { get; private set; }
        /// <summary>
        /// Per-account persisted settings: email, auth token and connected flag.
        /// </summary>
        public Option.Option Option { get; set; }

        #endregion

        #region Managers

        public RootPathController PathController { get; private set; }
        /// <summary>
        /// Exposes the proxy directly, without Publish, so a subscriber only sees operations
        /// produced after it subscribes.
        /// </summary>
        public IObservable<Operation> SynchronizationOperations { get { return _synchronizationOperationsProxy; } }
        /// <summary>
        /// Composite, publish-only list (with default implementation) used to consolidate progressedValues publication (see IProducer)
        /// </summary>
        public IObservable<QueueStatus> SynchronizationQueueUpdates { get; private set; }

        /// <summary>
        /// A published stream seeded with false, so a new subscriber receives the latest indexing
        /// flag immediately.
        /// </summary>
        public IObservable<bool> IndexationStatus { get; private set; }

        /// <summary>
        /// A published stream seeded with false, which replays the latest synchronizing flag to new
        /// subscribers.
        /// </summary>
        public IObservable<bool> SynchronizationStatus { get; private set; }

        /// <summary>
        /// Never emits when no updater could be built.
        /// </summary>
        public IObservable<NewVersionDescriptor> UpdateNotifications { get; private set; }

        #endregion

        #region Connection state

        /// <summary>Are we connected (connected flag set and authentication token present)</summary>
        public bool IsConnected
        {
            get
            {
                // Reads persisted options only and does no network check. For example, after
                // Disconnect clears the token this is false even if the flag were set.
                return Option.IsConnected && !String.IsNullOrEmpty(Option.AuthToken);
            }
        }

        /// <summary>Do we have a valid account (login, default sync directory)</summary>
        public bool HasValidAccount
        {
            get
            {
                // Checks the options first so the database is not queried while disconnected.
                if (!Option.IsConnected || String.IsNullOrEmpty(Option.AuthToken))
                    return false;

                // The default synchronized folder is the row whose Name is "default".
                SynchronizedDir defaultSynchronizedDir = DBHandler.SelectOne<SynchronizedDir>(Sql.Builder.Where("Name = @0", "default"));
                // The account counts as valid only if that row exists, its LocalPath is non-empty,
                // and the path exists on disk and is a folder rather than a file.
                return defaultSynchronizedDir != null && !String.IsNullOrEmpty(defaultSynchronizedDir.LocalPath) && PlatformManager.Instance.FileSystem.Exists(defaultSynchronizedDir.LocalPath) && PlatformManager.Instance.FileSystem.Info(defaultSynchronizedDir.LocalPath).Folder;
            }
        }

        #endregion

        #region Backend redirections

        /// <summary>Account upgrade url, as provided by backend</summary>
        public string UpgradeUrl { get { return CurrentAccount.UpgradeUrl; } }

        /// <summary>Account management url, as provided by backend</summary>
        public string WebAppUrl
        {
            get
            {
                // When not logged in, CurrentAccount may be null, so a fixed fallback address is
                // returned instead.
                if (!IsLogged)
                    return "http://www.cloud-sync.example";

                return CurrentAccount.WebAppUrl;
            }
        }

        /// <summary>Compares regions by their display name</summary>
        private class RegionComparer : IEqualityComparer<RegionInfo>
        {
            /// <summary>
            /// Two regions are equal when their display names compare equal under the current
            /// culture.
            /// </summary>
            public bool Equals(RegionInfo r1, RegionInfo r2)
            {
                return StringComparer.CurrentCulture.Compare(r1.DisplayName, r2.DisplayName) == 0;
            }

            public int GetHashCode(RegionInfo r)
            {
                // Hashes the same DisplayName that equality compares, so Distinct groups regions
                // by that name.
                return r.DisplayName.GetHashCode();
            }
        }

        /// <summary>
        /// Forwards the static system filters used by the API producer.
        /// </summary>
        public IChangeFilter SystemFilters { get { return HubicApiProducer.SystemFilters; } }

        public IEnumerable<RegionInfo> AvailableCountries
        {
            get
            {
                // Creates one RegionInfo per specific culture, so several cultures of one country,
                // such as en-US and es-US, give duplicates; Distinct collapses them by display
                // name. Two region codes are then removed from the result.
                return (from ci in CultureInfo.GetCultures(CultureTypes.SpecificCultures) select new RegionInfo(ci.LCID)).Distinct(new RegionComparer()).Where(ri => ri.Name != "KP" && ri.Name != "IR");
            }
        }

        #endregion

        /// <summary>Set web Proxy if options specify it</summary>
        public void InstallProxy()
        {
            // Changes the process-wide default proxy used by WebRequest; the constructor calls
            // this before any network access.
            if (GlobalOptions.Instance.ProxyEnabled)
            {
                WebProxy proxy = new WebProxy(GlobalOptions.Instance.ProxyHost, GlobalOptions.Instance.ProxyPort);
                if (!String.IsNullOrEmpty(GlobalOptions.Instance.ProxyUsername))
                {
                    // The using block disposes the SecureString returned by the option once the
                    // credential has been built from it.
                    using (SecureString pass = GlobalOptions.Instance.ProxyPassword)
                    {
                        proxy.Credentials = PlatformManager.Instance.CreateNetworkCredential(GlobalOptions.Instance.ProxyUsername, pass);
                    }
                }

                WebRequest.DefaultWebProxy = proxy;
            }
            else
            {
                // A null default proxy means requests go direct. It also makes
                // WaitForInternetConnectivity retry without limit.
                WebRequest.DefaultWebProxy = null;
            }
        }

        /// <summary>Default location for synchronized folder (My documents on windows, USER on linux)</summary>
        public string DefaultSynchronizationFolder
        {
            get
            {
				// Picks the base folder by platform: Personal for the older Windows families,
				// Personal for NT before major version 6, and UserProfile for NT 6 and later and
				// for every non-Windows platform.
				System.OperatingSystem os = System.Environment.OSVersion;
                Environment.SpecialFolder defaultFolderConstant;
                
                switch (os.Platform)
                {
                    // Windows
                    case PlatformID.Win32Windows:
                    case PlatformID.Win32S:
                    case PlatformID.WinCE:
                        defaultFolderConstant = Environment.SpecialFolder.Personal;
                        break;

                    case PlatformID.Win32NT:
                        defaultFolderConstant = os.Version.Major < 6 ? Environment.SpecialFolder.Personal : Environment.SpecialFolder.UserProfile;
                        break;

                    // Linux or Mac
                    default:
                        defaultFolderConstant = Environment.SpecialFolder.UserProfile;
                        break;
                }
                
                // Resolves the chosen special folder to an actual path for the current user.
                string baseSyncFolder = System.Environment.GetFolderPath(defaultFolderConstant);
                
                // Prefers an existing folder named after the application, then an existing folder
                // with the second fixed name. If neither exists, the application-named path is
                // returned even though it does not exist yet.
                if (PlatformManager.Instance.FileSystem.Exists(PathUtils.Combine(baseSyncFolder, Translations.APP_NAME)))
                    return PathUtils.Combine(baseSyncFolder, Translations.APP_NAME);

                if (PlatformManager.Instance.FileSystem.Exists(PathUtils.Combine(baseSyncFolder, "Mon hubiC")))
                    return PathUtils.Combine(baseSyncFolder, "Mon hubiC");
        
                return PathUtils.Combine(baseSyncFolder, Translations.APP_NAME);
            }
        }

        /// <summary>Create an intance of Model</summary>
        private Model()
        {
			// Allow 20 connections for each IP server.
            ServicePointManager.DefaultConnectionLimit = 20;

            // Starts logged out; only a successful OnLogin(connector) sets this.
            IsLogged = false;

            #region Init Root obj
            // Option must exist first because StateManager is constructed from it.
            Option = new Option.Option();
            StateManager = new StateManager(Option);
            DBHandler = new DBHandler();
            // The platform builds the account back end used for connect, reconnect, greetings and
            // connectivity tests.
            AccountHandler = PlatformManager.Instance.MakeBackend();
            AccountHandler.EnableAnonymousReports = GlobalOptions.Instance.AllowBugReporting;
            DirtyObjects = new DirtyObjectManager();
            PathController = new RootPathController();

            #endregion

            // Holds constructor-level subscriptions for the model's lifetime.
            _disposables = new CompositeDisposable();

            // The model's own messages (authentication, welcome, errors) are pushed into this
            // subject.
            _coreMessages = new Subject<CoreMessage>();

            // The merged streams are created once so that later AddObservable calls from
            // Publication and each new Synchronizer feed the same public observables.
            _aggregatedMessages = new MergedObservable<CoreMessage>(false);
            _synchronizationOperationsProxy = new MergedObservable<Operation>(false);
            _synchronizationQueueUpdatesProxy = new MergedObservable<QueueStatus>(false);
            _synchronizationStatusProxy = new MergedObservable<bool>(false);
            _indexationStatusProxy = new MergedObservable<bool>(false);

            // Messages combines the model's own messages with the path controller's; publication
            // and synchronizer messages are added on connect and activate.
            _aggregatedMessages.AddObservable(_coreMessages);
            _aggregatedMessages.AddObservable(PathController.CoreMessages);

            Messages = _aggregatedMessages;

            InstallProxy();

            // Any UpgradeNeeded message, from any merged source, logs out without publishing the
            // Disconnected message.
            _disposables.Add(Messages.Where(m => m.MessageKind == CoreMessage.WellKnownMessages.UpgradeNeeded).Subscribe(m => OnLogout(false)));

            // Publish with a seed replays the latest queue status, starting at all zeros, to each
            // new subscriber. Connecting now makes the latest value tracked even before anyone
            // subscribes.
            IConnectableObservable<QueueStatus> connectedQueueUpdates = _synchronizationQueueUpdatesProxy.Publish(new QueueStatus(0, 0, 0, 0, 0));
            SynchronizationQueueUpdates = connectedQueueUpdates;
            _disposables.Add(connectedQueueUpdates.Connect());

            // The same replay-latest pattern for the synchronizing flag, seeded with false.
            IConnectableObservable<bool> connectedSync = _synchronizationStatusProxy.Publish(false);
            SynchronizationStatus = connectedSync;
            _disposables.Add(connectedSync.Connect());

            // The same replay-latest pattern for the indexing flag, seeded with false.
            IConnectableObservable<bool> connectedIndex = _indexationStatusProxy.Publish(false);
            IndexationStatus = connectedIndex;
            _disposables.Add(connectedIndex.Connect());

            // From here on, every login-state transition runs the connect, activate and deactivate
            // logic.
            StateManager.StateChangedEvent += StateManager_StateChangedEvent;

            #region Updates
            // A channel in the global options overrides the platform's default; if both are empty,
            // updates stay disabled.
            string updateChannel = GlobalOptions.Instance.UpdateChannel ?? PlatformManager.Instance.UpdateChannel;
            UpdateNotifications = Observable.Never<NewVersionDescriptor>();
            // The entry assembly can be null, and its version is needed by the Updater, so updates
            // stay disabled in that case.
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (!String.IsNullOrEmpty(updateChannel) && entryAssembly != null)
            {
                // Reads the embedded public key resource and passes it to the Updater.
                string pubKey; using (StreamReader s = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Telmeria.Hubic.Sync.Resources.dsa_pub.xml"))) pubKey = s.ReadToEnd();

                try
                {
                    // Passes the channel, the running version, the global options and a 12-hour
                    // interval to the Updater.
                    _updater = new Updater(new Uri(updateChannel), entryAssembly.GetName().Version, GlobalOptions.Instance, TimeSpan.FromHours(12), pubKey, false);

                    UpdateNotifications = _updater.NewVersions;
                }
                catch (Exception ex)
                {
                    // A failing updater disables updates instead of making model construction
                    // fail.
                    Log.Main.Error("Failed to initialize updater, disable updates: {0}", ex);
                    _updater = null;
                    UpdateNotifications = Observable.Never<NewVersionDescriptor>();
                }
            }
            #endregion
        }

        #region Connections

        /// <summary>
        /// Log Client in Synchronizer
        /// </summary>
        /// <returns></returns>
        public Task<bool> Login()
        {
            // Any existing session is torn down first, keeping the stored email and token that the
            // reconnect below needs.
            if (IsLogged)
                OnLogout();

			_coreMessages.OnNext(CoreMessage.Info(Translations.AUTHENTICATING));

            // A reconnect with stored credentials is never treated as a first connection.
            _isFirstConnection = false;
            Log.Main.Info("Log in with existing setup on account {0}.", Option.AccountEmail);
            // Reconnects with the email and refresh token that OnLogin(connector) saved on an
            // earlier successful login.
            return OnLogin(() => AccountHandler.Reconnect(Option.AccountEmail, Option.AuthToken))
                .ContinueWith(task =>
                    {
                        // Switching to Idle runs OnLogin() and OnActivate() through the state
                        // handler. An exception there faults this continuation and is handled by
                        // the next one.
                        if (task.Status == TaskStatus.RanToCompletion && task.Result)
                        {
                            // The connected flag is persisted only after the background login
                            // succeeded.
                            Option.IsConnected = true;

                            StateManager.SetLoginState(StateManager.State.Idle);

                            // An unactivated account still connects, but gets a warning that
                            // publication is not available.
                            if (CurrentAccount.Activated)
                                _coreMessages.OnNext(CoreMessage.Info(String.Format(Translations.WELCOME, CurrentAccount.Email)));
                            else
                                _coreMessages.OnNext(CoreMessage.Warning(Translations.ACCOUNT_NOT_ACTIVATED, CoreMessage.WellKnownMessages.PublicationNotAvailable));

                            return true;
                        }
                        else
                            return false;
                    })
                .ContinueWith(task =>
                    {
                        // Catches faults thrown by the previous continuation, for example the
                        // ApplicationException OnLogin() raises when the active default folder is
                        // missing. Each exception publishes a LoginFailure message and logs out
                        // without a Disconnected message.
                        if (task.IsFaulted)
                        {
                            task.HandleException(e =>
                                {
                                    if (e is ApplicationException)
                                    {
                                        Log.Main.Warn("Can't connect: {0}", e);
                                        _coreMessages.OnNext(CoreMessage.Error(e.Message, CoreMessage.WellKnownMessages.LoginFailure));
                                    }
                                    else
                                    {
                                        Log.Main.Error("Can't connect: {0}", e);
                                        _coreMessages.OnNext(CoreMessage.Warning(e.Message, CoreMessage.WellKnownMessages.LoginFailure));
                                    }

                                    OnLogout(false);
                                    return true;
                                });
                        }

                        // A faulted or cancelled chain reports false to the caller.
                        if (task.Status != TaskStatus.RanToCompletion)
                            return false;
                        
                        return task.Result;
                    });
        }

        /// <summary>
        /// Tries with timeouts of 1, 1.5, 2.25, 3.375, 5.06 and 7.59 seconds, sleeping out any
        /// unused time of each attempt. With a proxy set, the next value (11.39) ends the loop
        /// after about 21 seconds. With no default proxy it keeps retrying, with timeouts capped at
        /// 30 seconds, until a test succeeds.
        /// </summary>
        bool WaitForInternetConnectivity()
        {
            for (double timeout = 1; timeout <= 10 || WebRequest.DefaultWebProxy == null; timeout = Math.Min(timeout * 1.5, 30))
            {
                Stopwatch sw = Stopwatch.StartNew();
                Log.Main.Debug("Checking for Internet connectivity...");
                try
                {
                    // The timeout is rounded up to whole seconds, so the attempts pass 1, 2, 3, 4,
                    // 6 and 8.
                    if (AccountHandler.TestInternetConnection((int)Math.Ceiling(timeout), CancellationToken.None))
                        return true;
                }
                catch (Exception ex)
                {
                    // An exception from the test counts as connected, so login goes on and any
                    // real network error surfaces later.
                    Log.Main.Error("Cannot test for Internet connection, assume we're connected: {0}", ex);
                    return true;
                }

                // Pads each attempt to its full timeout, so a fast failure does not cause
                // back-to-back retries.
                double remainingTime = timeout * 1000 - sw.ElapsedMilliseconds;
                if (remainingTime > 0)
                    Thread.Sleep((int)remainingTime);
            }

            return false;
        }

        /// <summary>
        /// Launch new login procedure
        /// </summary>
        /// <param name="identifiers">Account login and password</param>
        /// <param name="accountJustCreated">True if the account has just been created</param>
        /// <returns>True if login succeed</returns>
        public Task<bool> NewLogin(Miscellaneous.Identifiers identifiers, bool accountJustCreated)
        {
            // Disconnect, unlike Login's OnLogout, also wipes the stored email and token, since
            // new credentials replace them.
            if (IsLogged)
                Disconnect();

            // Purge everything before we really begin. Avoids deadlocks in Synchronizer because dirty objects seem valid otherwise.
            DBHandler.Clean<SyncFile>();
            DBHandler.Clean<BackupFile>();
            DBHandler.Clean<SynchronizedDir>();
            DBHandler.Clean<BackupDir>();

            // Options are reset and saved before connecting, so a failed new login leaves no old
            // account settings behind.
            Option.Reset();
            Option.Save();

            _isFirstConnection = accountJustCreated;
            Log.Main.Info("Log in with new configuration on account {0}.", identifiers.Login);

			// Only connects and loads folders; the move to Idle that starts synchronization waits
			// for FinishNewLogin.
			return OnLogin(() =>
            {
                IntPtr bstrMem = IntPtr.Zero;
                try
                {
                    // Copies the SecureString into an unmanaged BSTR to get a plain string for
                    // Connect; the finally block frees the BSTR on every path.
                    bstrMem = Marshal.SecureStringToBSTR(identifiers.DecryptedPassword);
                    // A zero pointer from the conversion is turned into an exception, which
                    // OnLogin(connector) catches as a login failure.
                    if (bstrMem == IntPtr.Zero)
                        throw new ArgumentNullException("bstr");

                    string password = Marshal.PtrToStringBSTR(bstrMem);
                    return AccountHandler.Connect(identifiers.Login, password);
                }
                finally
                {
                    if (bstrMem != IntPtr.Zero)
                        Marshal.FreeBSTR(bstrMem);
                }
            });
        }

        /// <summary>
        /// Meant to follow a successful NewLogin. It creates the platform links, enables launch on
        /// startup and moves to Idle, which runs OnLogin() and OnActivate().
        /// </summary>
        public void FinishNewLogin()
        {
            ILink link = PlatformManager.Instance.Link;

            SynchronizedDir localContainer = PathController.GetSynchronizedDirByName("default");
            // Link is null on platforms without link support, and an inactive default folder gets
            // no links.
            if (link != null && localContainer.IsActive)
            {
                link.CreateLinks(localContainer.LocalPath);
            }

            // Now just after first login, we want to automaticaly start sync at each startup
            GlobalOptions.Instance.LaunchOnStartup = true;
            try
            {
                // The connected flag is saved before the state change, so the transition handlers
                // see a connected account.
                Option.IsConnected = true;
                StateManager.SetLoginState(StateManager.State.Idle);

                // A brand-new account gets the first-login message even if it is not yet
                // activated.
                if (CurrentAccount.Activated || _isFirstConnection)
                    _coreMessages.OnNext(CoreMessage.Info(Translations.FIRST_LOGIN, CoreMessage.WellKnownMessages.FirstLoginSucceeded));
                else
                    _coreMessages.OnNext(CoreMessage.Warning(Translations.ACCOUNT_NOT_ACTIVATED, CoreMessage.WellKnownMessages.PublicationNotAvailable));
            }
            catch
            {
                // If the transition handlers throw, for example because the default folder is
                // missing, the state returns to NotConnected before the exception reaches the
                // caller.
                StateManager.SetLoginState(StateManager.State.NotConnected);

                throw;
            }
        }    

        /// <summary>Fetch account statistics and publish the current quota</summary>
        private void RefreshQuota()
        {
            try
            {
                // Uses the login cancellation token, so OnLogout cancels a pending statistics
                // request.
                AccountStatistics stats = CurrentAccount.GetAccountStatistics(_loginCancelTokenSrc.Token);
                // A negative quota means unlimited and zero or more means limited. For example, a
                // quota of -1 gives Unlimited, while 0 gives Limited with a zero cap.
                RaiseQuotaEvent(this, new QuotaEventArgs(stats.Quota >= 0 ? QuotaEventArgs.AccountType.Limited : QuotaEventArgs.AccountType.Unlimited, Convert.ToDouble(stats.BytesUsed), Convert.ToDouble(stats.Quota)));
            }
            catch (Exception e)
            {
                // Quota failures are only logged; the previous CurrentQuota stays as it was.
                Log.Main.Error(e.ToString());
            }
        }

        /// <summary>
        /// Show Synchronized dir (explorer, finder, etc.) if application is connected.
        /// If not connected, raise ConnectionRequested event, and store state.
        /// When Login is successfull, association is made with FileAssocationRequested event, and opened.
        /// </summary>
        public bool ShowSynchronizedDir(bool showWhenAvailable = true)
        {
            // States are ordered, so Idle and every later state count as active.
            if (StateManager.CurrentState >= StateManager.State.Idle)
            {
                LocalContainer container = PathController.GetContainerByName("default");
                // If the folder is missing, nothing opens, but true is still returned and no retry
                // is registered.
                if (Directory.Exists(container.LocalPath))
                {
                    // Opens the folder through the shell as a file URL; failures are only logged.
                    try { Process.Start("file://" + container.LocalPath); }
                    catch (Exception e)
                    {
                        Log.Main.Error("Failed to start sync dir: {0}", e);
                    }
                }

                return true;
            }

            else if (StateManager.CurrentState == StateManager.State.NotConnected)
                RaiseConnectionRequested();

            // Registers a handler that retries on every state change until the folder can be
            // shown.
            if (showWhenAvailable)
                StateManager.StateChangedEvent += ShowSynchronizedDirWhenAvailable;

            return false;
        }

        void ShowSynchronizedDirWhenAvailable(object sender, StateChangedEventArgs e)
        {
            // Passes false so that the retry does not register yet another handler, and
            // unsubscribes once the folder is shown.
            if (ShowSynchronizedDir(false))
                StateManager.StateChangedEvent -= ShowSynchronizedDirWhenAvailable;
        }

        /// <summary>
        /// Disconnects user from ops server
        /// </summary>
        public void Disconnect()
        {
            // Tears down the session, then clears the stored credentials so Login can no longer
            // reconnect silently.
            OnLogout();

            // clean setup
            Option.AccountEmail = null;
            Option.AuthToken = null;
            Option.IsConnected = false;
            Option.Save();

            // Stops launching at startup once the user has disconnected.
            GlobalOptions.Instance.LaunchOnStartup = false;
        }

       
        #endregion

        /// <summary>Called when remote account has become invalid</summary>
        void CurrentAccount_OnDisconnected(object sender, EventArgs e)
        {
            // Raised by the account when its connection is revoked; the user gets an error message
            // and the session is torn down without the Disconnected message.
            Log.Main.Warn("Conection on account {0} is not valid anymore. Drop it.", CurrentAccount.Email);
            _coreMessages.OnNext(CoreMessage.Error(Translations.LOGIN_REVOKED, CoreMessage.WellKnownMessages.AccountRevoked));
            OnLogout(false);
        }

        /// <summary>
        /// Returns false only when a greeting arrives with CanContinue false; a null greeting lets
        /// login go on. Runs during each login attempt and every 30 minutes while connected.
        /// </summary>
        bool GetGreetings()
        {
            HubicGreeting greetings = AccountHandler.GetGreetings(CultureInfo.CurrentCulture);
            if (greetings != null && (!greetings.CanContinue || !String.IsNullOrEmpty(greetings.FlashMessage)))
            {
                // A flash message while continuation is allowed is a warning; a blocked client is
                // an error.
                CoreMessage.eLevel level = greetings.CanContinue ? CoreMessage.eLevel.Warning : CoreMessage.eLevel.Error;
                string message = greetings.FlashMessage;
                // A blocked client with no flash message still gets the version error text.
                if (!greetings.CanContinue && String.IsNullOrEmpty(message))
                    message = Translations.VERSION_ERROR;

                if (!String.IsNullOrEmpty(message))
                    _coreMessages.OnNext(new CoreMessage(level, message, CoreMessage.WellKnownMessages.Greeting));

                // If the client is blocked while logged in, for example on the 30-minute check,
                // the session is ended.
                if (!greetings.CanContinue && IsLogged)
                {
                    Log.Main.Warn("This application has been revoked, disconnect account.");
                    OnLogout();
                }
            }

            return greetings == null || greetings.CanContinue;
        }

        /// <summary>Connects the account in background, returns true on success</summary>
        private Task<bool> OnLogin(Func<IAccount> connector)
        {
            // Runs the whole attempt on a thread-pool task and reports success as the task result.
            return Task.Factory.StartNew(() =>
            {
                StateManager.SetLoginState(StateManager.State.Connecting);

                // If connectivity is never found, the method returns false before any account
                // object is created.
                if (!WaitForInternetConnectivity())
                {
                    StateManager.SetLoginState(StateManager.State.NotConnected);
                    _coreMessages.OnNext(CoreMessage.Error(String.Format(Translations.CONNECTION_ERROR_MSG, Translations.CHECK_PROXY_SETTINGS_MSG), CoreMessage.WellKnownMessages.LoginFailure));
                    return false;
                }

                // A fresh source for each attempt; OnLogout cancels it to abort folder loading and
                // quota requests still in progress.
                _loginCancelTokenSrc = new CancellationTokenSource();

                try
                {
                    // A blocked client is turned into an ApplicationException so it takes the same
                    // failure path as a bad login.
                    if (!GetGreetings())
                        throw new ApplicationException(Translations.VERSION_ERROR);

                    CurrentAccount = connector();
                    // The cache, bandwidth limits and disconnect handler are attached before the
                    // account is used for anything else.
                    CurrentAccount.CacheHelper = new DBCacheHelper<RemoteCacheEntry>(CurrentAccount);
                    CurrentAccount.UploadBandwidth = GlobalOptions.Instance.UploadSpeedLimit;
                    CurrentAccount.DownloadBandwidth = GlobalOptions.Instance.DownloadSpeedLimit;
                    CurrentAccount.OnDisconnected += CurrentAccount_OnDisconnected;

                    IsLogged = true;

                    // Persists the email and refresh token so that Login can later reconnect
                    // without a password.
                    Option.AccountEmail = CurrentAccount.Email;
                    Option.AuthToken = CurrentAccount.RefreshToken;
                    Option.Save();

                    try
                    {
                        // Failing to set the startup launcher is logged only and does not fail the
                        // login.
                        PlatformManager.Instance.SetStartupLauncher(GlobalOptions.Instance.LaunchOnStartup);
                    }
                    catch (Exception ex)
                    {
                        Log.Main.Error("Cannot {0} up startup link: {1}", GlobalOptions.Instance.LaunchOnStartup ? "install" : "uninstall", ex);
                    }

                    // Loads the synchronized folders for this account; this can be cancelled
                    // through the login token.
                    PathController.InitializeSynchronizedDirs(_loginCancelTokenSrc.Token);
                    return true;
                }
                catch (HubicException e)
                {
                    Log.Main.Warn("Can't connect: {0}", e);
                    _coreMessages.OnNext(CoreMessage.Error(e.LocalizedMessage ?? e.Message, CoreMessage.WellKnownMessages.LoginFailure));
                }
                catch (ApplicationException e)
                {
                    Log.Main.Warn("Can't connect: {0}", e);
                    _coreMessages.OnNext(CoreMessage.Error(e.Message, CoreMessage.WellKnownMessages.LoginFailure));
                }
                catch (FormatException)
                {
                    _coreMessages.OnNext(CoreMessage.Error(Translations.IDENT_READ_ERROR, CoreMessage.WellKnownMessages.LoginFailure));
                }
                catch (Exception e)
                {
                    Log.Main.Error("Can't connect: {0}", e);
                    _coreMessages.OnNext(CoreMessage.Error(e.Message, CoreMessage.WellKnownMessages.LoginFailure));
                }

                // Every caught failure ends here, back in NotConnected and not logged in, with the
                // account created by this attempt unhooked and disposed.
                StateManager.SetLoginState(StateManager.State.NotConnected);
                IsLogged = false;
                if (CurrentAccount != null)
                {
                    CurrentAccount.OnDisconnected -= CurrentAccount_OnDisconnected;
                    CurrentAccount.Dispose();
                    CurrentAccount = null;
                }
                // IsLogged is false here, so every caught failure returns false.
                return IsLogged;
            });
        }

        /// <summary>Called at model activation</summary>
        private void OnLogin()
        {
            // Runs from the state handler when the login state rises past Connecting.
            Log.Main.Debug("Connect...");

            // Stale dirty marks from an earlier session would block operations, so they are
            // dropped first.
            DirtyObjects.Clear();
            _connectedDisposables = new CompositeDisposable();

            #region Initialise FSHandler

            SynchronizedDir syncDir = PathController.GetSynchronizedDirByName("default");
            // Only an active default folder must exist on disk. The exception goes up through
            // SetLoginState to the caller of the transition.
            if (syncDir.IsActive && !Directory.Exists(syncDir.LocalPath))
            {
                Log.Main.Warn("Synchronized dir {0} does not exist. Abort.", syncDir.LocalPath);
                throw new ApplicationException(String.Format(Translations.SYNCFOLDER_NOT_FOUND, syncDir.LocalPath));
            }

            FSHandler = new FSHandler();
            #endregion

            Publication = new Publication(CurrentAccount);
            _aggregatedMessages.AddObservable(Publication.PublicationMessages);

            // Every file system change marks its object dirty; errors in the stream are suppressed
            // so the subscription stays alive.
            _connectedDisposables.Add(FSHandler.Changes.SubscribeHideErrors(DirtyObjects.MarkAsDirty));
            // For publication messages that have a target, passes the target's path and its
            // container's path to the platform file system notifier.
            _connectedDisposables.Add(Publication.PublicationMessages.Where(m => null != m.Target).Subscribe(m => PlatformManager.Instance.FileSystem.Notify(m.Target.LocalPath, m.Target.Container.LocalPath)));

            // Rechecks the greeting every 30 minutes while connected, which can end the session.
            _connectedDisposables.Add(Observable.Interval(TimeSpan.FromMinutes(30)).Subscribe(i => GetGreetings()));

            // Applies bandwidth and bug-report option changes to the live account without
            // reconnecting.
            _connectedDisposables.Add(GlobalOptions.Instance.PropertyChanges.Subscribe(evt =>
                {
                    switch (evt.PropertyName)
                    {
                        case "UploadSpeedLimit":
                            CurrentAccount.UploadBandwidth = GlobalOptions.Instance.UploadSpeedLimit;
                            break;
                        case "DownloadSpeedLimit":
                            CurrentAccount.DownloadBandwidth = GlobalOptions.Instance.DownloadSpeedLimit;
                            break;
                        case "AllowBugReporting":
                            AccountHandler.EnableAnonymousReports = GlobalOptions.Instance.AllowBugReporting;
                            break;
                    }
                }));

            // Keeps the platform links pointing at the default folder when its LocalPath changes.
            _connectedDisposables.Add(PathController.ContainerChanges.Where(e => PlatformManager.Instance.Link != null && e.Kind == ContainerChangedEvent.EventKind.Changed && e.Container.Name == "default" && e.Field == "LocalPath").Subscribe(e => PlatformManager.Instance.Link.UpdateLinks(e.Container.LocalPath)));
            RefreshQuota();
        }

        /// <summary>Actual synchronization is initialized</summary>
        private void OnActivate()
        {
            // Runs when the state rises past Paused, always after OnLogin(), because the
            // subscriptions below use FSHandler.
            _runningDisposables = new CompositeDisposable();

            // Each activation gets a new Synchronizer; the previous one was disposed in
            // OnDeactivate.
            _synchronizer = new Synchronizer();

            BackupScheduler = new BackupScheduler();
            _runningDisposables.Add(BackupScheduler);

            // Mirrors the synchronizer's flags into StateManager, which reads them as its busy
            // state.
            _runningDisposables.Add(_synchronizer.IndexationStatus.Subscribe(s => StateManager.IsIndexing = s));
            _runningDisposables.Add(_synchronizer.SynchronizationStatus.Subscribe(s => StateManager.IsSynchronizing = s));
            // Each time synchronization goes idle, the quota is refreshed three minutes later.
            _runningDisposables.Add(_synchronizer.SynchronizationStatus.Where(s => s == false).Delay(TimeSpan.FromMinutes(3)).Subscribe(s => RefreshQuota()));
            // Dirty objects are cleaned up each time synchronization goes idle.
            _runningDisposables.Add(_synchronizer.SynchronizationStatus.Where(s => s == false).Subscribe(s => DirtyObjects.Cleanup()));

            // Queues every active synchronized folder, so a new activation rescans all of them.
            QueueEverything();

            // Changing a folder's path, filters or active flag restarts activation completely, so
            // the new settings get a fresh synchronizer and a full requeue.
            _runningDisposables.Add(PathController.ContainerChanges
                .Where(e => e.Kind == ContainerChangedEvent.EventKind.Changed && e.Container is SynchronizedDir && (e.Field == "LocalPath" || e.Field == "Filters" || e.Field == "IsActive"))
                .Subscribe(e =>
                {
                    OnDeactivate();
                    OnActivate();
                }));
            
			// Skips changes made by the synchronizer's own local writes, so downloads do not
			// bounce back as uploads.
			_runningDisposables.Add(FSHandler.Changes.Where(o => !_synchronizer.IsLocallySyncing(o)).SubscribeHideErrors(_synchronizer.QueueSynchronization));

            // Backups are scheduled only after the synchronizer exists, since they run through it.
            BackupScheduler.ScheduleAllBackups();

            // Each completed backup schedules its next run.
            _runningDisposables.Add(_synchronizer.BackupsDone.SubscribeHideErrors(BackupScheduler.ScheduleNextBackup));

            // A changed backup frequency reschedules only that backup.
            _runningDisposables.Add(PathController.ContainerChanges
                .Where(e => (e.Container as BackupDir) != null && e.Kind == ContainerChangedEvent.EventKind.Changed && e.Field == "Frequency")
                .Subscribe(e => BackupScheduler.ScheduleNextBackup(e.Container as BackupDir)));

            // Three minutes after a backup completes, its versions are queued for indexation.
            _runningDisposables.Add(_synchronizer.BackupsDone.Delay(TimeSpan.FromMinutes(3)).Subscribe(PathController.QueueBackupVersionIndexation));

            // Plugs the new synchronizer's streams into the long-lived proxies, so existing
            // subscribers keep receiving data.
            _aggregatedMessages.AddObservable(_synchronizer.SynchronizationMessages);
            _synchronizationOperationsProxy.AddObservable(_synchronizer.Operations);
            _synchronizationQueueUpdatesProxy.AddObservable(_synchronizer.QueueUpdates);
            _synchronizationStatusProxy.AddObservable(_synchronizer.SynchronizationStatus);
            _indexationStatusProxy.AddObservable(_synchronizer.IndexationStatus);
            
            // delete all backup requested while disconnected
            foreach (BackupDir bak in PathController.BackupDeletionQueue)
                _synchronizer.DeleteBackup(bak);
            // Deletions queued while no synchronizer existed are replayed above and then cleared
            // so they run only once.
            PathController.BackupDeletionQueue.Clear();
        }

        /// <summary>Actual synchronization is stopped</summary>
        private void OnDeactivate()
        {
            // The null checks let this run when nothing is active, such as from OnLogout after a
            // failed login.
            if (_runningDisposables != null)
            {
                _runningDisposables.Dispose();
                _runningDisposables = null;
            }

            if (_synchronizer != null)
            {
                _synchronizer.Dispose();
                _synchronizer = null;
            }

            // The flags are reset because the status subscriptions that maintained them are gone.
            StateManager.IsIndexing = false;
            StateManager.IsSynchronizing = false;
        }

        /// <summary>Called on logout</summary>
        private void OnLogout(bool fireDisconnectMessage = true)
        {
            // Synchronization stops before the file watcher, publication and account it depends on
            // are disposed.
            OnDeactivate();
            StateManager.SetLoginState(StateManager.State.NotConnected);

            // The Disconnected message is sent only if a session actually existed.
            if (IsLogged)
            {
                IsLogged = false;
                if (fireDisconnectMessage)
                    _coreMessages.OnNext(CoreMessage.Info(Translations.DISCONNECTED, CoreMessage.WellKnownMessages.Disconnected));
            }

            DirtyObjects.Clear();
            PathController.Clear();

            if (_connectedDisposables != null)
            {
                _connectedDisposables.Dispose();
                _connectedDisposables = null;
            }

            // Cancels any folder loading or quota request still running from the login.
            if (_loginCancelTokenSrc != null)
                _loginCancelTokenSrc.Cancel();

            if (FSHandler != null)
            {
                FSHandler.Dispose();
                FSHandler = null;
            }

            if (Publication != null)
            {
                Publication.Dispose();
                Publication = null;
            }

            // Disposing the account ends the session; Login can still reconnect with the saved
            // token.
            if (CurrentAccount != null)
            {
                CurrentAccount.Dispose();
                CurrentAccount.OnDisconnected -= CurrentAccount_OnDisconnected;
                CurrentAccount = null;
            }

        }

        /// <summary>
        /// Logs out, publishing Disconnected if logged in, then closes the database handler.
        /// </summary>
        public void Dispose()
        {
            OnLogout();
            DBHandler.Dispose();
        }

        /// <summary>Connects, activates or deactivates the model according to state transitions</summary>
        void StateManager_StateChangedEvent(object sender, StateChangedEventArgs e)
        {
            // States are ordered. Rising past Connecting runs OnLogin(), and rising past Paused runs
            // OnActivate(). A single jump from below Connecting to Idle or Busy runs both, in that
            // order, which OnActivate() relies on because it uses FSHandler.
            if (e.OldState <= StateManager.State.Connecting && e.NewState > StateManager.State.Connecting)
                OnLogin();

            // Falling back to Paused or below only deactivates. Tearing down the connection is left
            // to OnLogout.
            if (e.OldState <= StateManager.State.Paused && e.NewState > StateManager.State.Paused)
                OnActivate();
            else if (e.OldState > StateManager.State.Paused && e.NewState <= StateManager.State.Paused)
                OnDeactivate();
        }

        #region Events
        /// <summary>
        /// Fire connection requested event. Called by ShowSynchronizedDir when application is not logged.
        /// </summary>
        private void RaiseConnectionRequested()
        {
            // The event is raised only when at least one handler is attached.
            if (ConnectionRequested != null)
                ConnectionRequested(this, new EventArgs());
        }

        #endregion

        /// <summary>
        /// Does nothing while synchronization is inactive.
        /// </summary>
        public void QueueSynchronization(IStorableObject file)
        {
            if (_synchronizer != null)
            { 
                // Only sync and backup containers can be queued. Other kinds are logged and
                // dropped.
                switch (file.IContainer.Kind)
                { 
                    case ContainerKind.Synchronization:
                    case ContainerKind.DesktopBackup:
                        _synchronizer.QueueSynchronization(file);
                        break;
                    default:
                        // Only sync and desktop-backup containers reach the synchronizer; any
                        // other kind is logged and ignored.
                        Log.Main.Error("Unable to queue {0}, cannot handle {1} containers.", file.GetFullPath(), file.IContainer.Kind);
                        break;
                }
            }
        }

        /// <summary>
        /// Queues only active synchronized folders; backup folders are not queued here.
        /// </summary>
        public void QueueEverything()
        {
            if (_synchronizer != null)
            {
                // Locks the folder list so that code locking the same object cannot change it
                // during the loop.
                lock (PathController.SynchronizedDirs)
                {
                    foreach (SynchronizedDir sd in PathController.SynchronizedDirs)
                    {
                        if (sd.IsActive)
                            _synchronizer.QueueSynchronization(sd.File);
                    }
                }
            }
        }

        // Use this method to tell the Sync module that the list of synchronized files may have been updated, and must be resynchronized
        // !!! Mostly unusefull, since QueueSynchronization(IStorableObject) works just fine. This is the old legacy (v0.8) way
        // to relaunch synchronisation from Forms.
        public void TriggerResyncContainers()
        {
            // Runs on the thread pool; any error is logged and marked handled so the task has no
            // unobserved fault.
            Task.Factory.StartNew(() => PathController.ResyncContainers(CancellationToken.None)).ContinueWith(t => t.HandleException(e => { Log.Main.Error("Got error while resyncing containers: {0}", e); return true; }));
        }

        public void DownloadBackup(BackupDir backup, string localPath)
        {
            // Downloads all files of the backup in the background. Errors are reported as messages
            // instead of being thrown to the caller.
            Task.Factory.StartNew(() => _synchronizer.DownloadFilesFromRemote(backup.File, localPath)).ContinueWith(t => t.HandleException(e =>
            {
                StorageError storageErr = e as StorageError;
                // A missing remote file or container means the local list is stale, so containers
                // are resynced after the user is told.
                if (storageErr != null && (storageErr.Kind == StorageError.ErrorKind.FileNotFound || storageErr.Kind == StorageError.ErrorKind.ContainerMissing))
                {
                    Log.Main.Warn("Got error while downloading {0} to {1}: {2}", backup.Name, localPath, e);
                    _coreMessages.OnNext(CoreMessage.Error(String.Format(Translations.BACKUP_MISSING_CONTAINER, backup.DisplayName), CoreMessage.WellKnownMessages.SynchronizationError, backup.File));
                    TriggerResyncContainers();
                }
                else
                {
                    Log.Main.Error("Got error while downloading {0} to {1}: {2}", backup.Name, localPath, e);
                    _coreMessages.OnNext(CoreMessage.Error(e.Message, CoreMessage.WellKnownMessages.SynchronizationError, backup.File));
                }

                // Returning true marks the exception as handled.
                return true;
            }));
        }

        public void DownloadOlderVersion(FrozenFile f, string localTarget)
        {
            // The target path is normalized before the download starts.
            Task.Factory.StartNew(() => _synchronizer.DownloadFileFromRemote(f, localTarget.NormalizedPath())).ContinueWith(t => t.HandleException(e =>
            {
                Log.Main.Error("Got error while downloading {0} to {1}: {2}", f.GetFullPath(), localTarget, e);
                _coreMessages.OnNext(CoreMessage.Error(e.Message, CoreMessage.WellKnownMessages.SynchronizationError, f));

                return true;
            }));
        }

        // Delete backup :
        // - Locally, delete db entry
        // - In sync mode, delete remote directory to keep sync going
        public void DeleteBackup(BackupDir backup)
        {
            // Refused while the backup still has operations in progress. Without an active
            // synchronizer the remote deletion waits in BackupDeletionQueue for the next activation.
            if (DirtyObjects.IsDirty(backup.File))
                throw new InvalidOperationException("Operations in progress");
            // Removes the backup from the path controller and the database before any remote
            // deletion starts.
            PathController.DeleteBackup(backup);
            DBHandler.Delete(backup);
            if (_synchronizer != null)
                _synchronizer.DeleteBackup(backup);
            else
                PathController.BackupDeletionQueue.Add(backup);
        }

        /// <summary>Force local changes scan</summary>
        public void TriggerSynchronization()
        {
            // Does nothing while synchronization is inactive.
            if (_synchronizer != null)
                _synchronizer.TriggerSynchronization();
        }

        /// <summary>
        /// Force Resynchronization / indexation
        /// Use Indexer.IsIndexingNeeded before calling, unless you know that something user only changes need to be delivered on server
        /// </summary>
        public void SynchronizeNow()
        {
            // Queues all active folders first, then forces a scan so they are processed right
            // away.
            QueueEverything();
            TriggerSynchronization();
        }
    }
}
