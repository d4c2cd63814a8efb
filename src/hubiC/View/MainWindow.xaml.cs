/*
 * Runs the app's main window as a hidden host for a system tray icon. Initialization builds the
 * view model, the tray icon and its menu, then subscribes to the state manager and core messages.
 * State changes swap or animate the tray icon and set whether the machine may sleep. Core messages
 * become balloon tips, whose optional click actions are attached one at a time. Closing the window
 * only hides it, and a left click on the tray icon opens either the how-to window or the
 * synchronized folder.
 */
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.WPF.ViewModel;
using Telmeria.Utility;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace Telmeria.Hubic.Sync.WPF.View
{
	/// <summary>
	/// Code behind for main window
	/// </summary>
    public sealed partial class MainWindow : IDisposable
	{
		private AnimatedNotifyIcon _animatedIcon;
		internal Systray.SystrayContextMenu HubicContextMenu;
		private ViewModel.MainWindowViewModel _mainWindowViewModel;
		private System.Drawing.Icon IconNotConnected;
		private System.Drawing.Icon IconConnected;
		private System.Drawing.Icon IconPause;
		private System.Drawing.Icon IconConflict;
		private System.Drawing.Icon IconWarning;
		/// <summary>
		/// Holds the click action of the current balloon so the next balloon can detach it before
		/// attaching its own.
		/// </summary>
		private static readonly object WarnEventLock = new object();
		private EventHandler _balloonClickedHandler = null;
		private System.Reactive.Disposables.CompositeDisposable _subscriptions;

		public MainWindow()
		{
			// Subscribed before InitializeComponent so that all setup in MainWindow_Initialized
			// runs when WPF raises Initialized.
			this.Initialized += MainWindow_Initialized;
			InitializeComponent();
        }

		/// <summary>
		/// Requires MainWindow_Initialized to have run, since every field touched here is assigned
		/// there.
		/// </summary>
		public void Dispose()
		{
		    _animatedIcon.Icon.BalloonTipClicked -= Icon_BalloonTipClicked;
		    _animatedIcon.Icon.MouseClick -= Systray_MouseClick;
		    _animatedIcon.Icon.MouseDoubleClick -= Systray_MouseClick;
		    Closing -= MainWindow_Closing;
		    _mainWindowViewModel.Dispose();
		    _animatedIcon.Dispose();
		    _subscriptions.Dispose();

		    IconNotConnected.Dispose();
		    IconConnected.Dispose();
		    IconPause.Dispose();
		    IconConflict.Dispose();
		    IconWarning.Dispose();
		}

		private void MainWindow_Initialized(object sender, EventArgs e)
        {
		    WindowState = WindowState.Minimized;		    
            _mainWindowViewModel = new ViewModel.MainWindowViewModel(this);
            var animationIcons = new System.Drawing.Icon[] { 
			    Properties.Resources.hbc_systr_syn01, 
				Properties.Resources.hbc_systr_syn02, 
				Properties.Resources.hbc_systr_syn03
            };
			IconConnected = Properties.Resources.hbc_systr_hbcok;
			IconNotConnected = Properties.Resources.hbc_systr_ncntd;		    		    
			IconPause = Properties.Resources.hbc_systr_hbcok_pause;
			IconConflict = Properties.Resources.hbc_systr_unsyn;
			IconWarning = Properties.Resources.hbc_systr_wrning;

			_animatedIcon = new AnimatedNotifyIcon(
				IconNotConnected,
				animationIcons,
				Translations.BALLOON_DISCONNECTED,
				Translations.APP_NAME,
				"",
				0.5f / animationIcons.Length * 1000); // wait a little
			_animatedIcon.Icon.BalloonTipClicked += Icon_BalloonTipClicked;
			HubicContextMenu = new Systray.SystrayContextMenu(_mainWindowViewModel);
			_animatedIcon.Icon.ContextMenu = HubicContextMenu;
			_animatedIcon.Icon.MouseClick += Systray_MouseClick;
			_animatedIcon.Icon.MouseDoubleClick += Systray_MouseClick;

			HideWindow();
            // Applies the current state now, because the subscription below only reacts to later
            // changes.
            StateManager_StateChangedEvent(Model.Instance.StateManager.CurrentState);

            _subscriptions = new CompositeDisposable();
            _subscriptions.Add(
                Observable.FromEventPattern<StateChangedEventArgs>(
                    h => Model.Instance.StateManager.StateChangedEvent += h,
                    h => Model.Instance.StateManager.StateChangedEvent -= h
                ).ObserveOn(System.Reactive.Concurrency.DispatcherScheduler.Current)
                 .Subscribe(evt => StateManager_StateChangedEvent(evt.EventArgs.NewState))
            );
            _subscriptions.Add(Model.Instance.Messages.ObserveOn(System.Reactive.Concurrency.DispatcherScheduler.Current)
                               .Subscribe(HandleCoreMessage));
            

            if (!Model.Instance.IsConnected)
            {
                HowTo.HowToWindow.SpawnWindow();
            }
            else
            {
                // While login runs, the text of the last Warning-or-higher message is kept so the
                // how-to window can show it. It stays null if no such message arrives.
                string errorMessage = null;
                var subscription = Model.Instance.Messages.Where(m => m.Level >= CoreMessage.eLevel.Warning)
                    .Subscribe(m => errorMessage = string.Format(Translations.CONNECTION_ERROR_MSG, m.Message));

                // The continuation runs on the UI synchronization context. It opens the how-to
                // window if login faulted, was cancelled or returned false. Result is read only
                // after RanToCompletion is confirmed.
                Model.Instance.Login().ContinueWith(task =>
                {
                    subscription.Dispose();
                    if (task.IsFaulted)
                    {
						TaskUtils.HandleException(task);
                    }
                    if (task.Status != TaskStatus.RanToCompletion || !task.Result)
                    {
                        HowTo.HowToWindow.SpawnWindow(errorMessage);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
					
			Closing += MainWindow_Closing;
			Model.Instance.ConnectionRequested += delegate(object s, EventArgs _e)
			{
				HowTo.HowToWindow.SpawnWindow();
			};
			ShellExtensionIPC.StartServer();
		}

        /// <summary>
        /// Busy starts the animation and keeps the current master icon. Every other state stops it
        /// and sets a fixed icon and tooltip. Sleep is blocked only when PreventGoingToSleep is on
        /// and the state is Busy: true and Busy gives !true || !true = false.
        /// </summary>
        private void StateManager_StateChangedEvent(StateManager.State newState)
        {
            bool allowSleep = false;
            switch (newState)
            {
                case StateManager.State.NotConnected:
                    _animatedIcon.StopAnimation();
                    _animatedIcon.Icon.Text = Translations.BALLOON_DISCONNECTED;
                    _animatedIcon.MasterIcon = IconNotConnected;
                    break;
                case StateManager.State.Paused:
                    _animatedIcon.StopAnimation();
                    _animatedIcon.Icon.Text = Translations.BALLOON_SYNC_STOP;
                    _animatedIcon.MasterIcon = IconPause;
                    break;
                case StateManager.State.Idle:
                    _animatedIcon.StopAnimation();
                    _animatedIcon.Icon.Text = Translations.APP_NAME;
                    _animatedIcon.MasterIcon = IconConnected;
                    break;
                case StateManager.State.Busy:
                    allowSleep = true;
                    _animatedIcon.StartAnimation();
                    _animatedIcon.Icon.Text = Translations.SYNCHRONIZING;
                    break;
            }
            ShellIntegration.AllowSleepMode(!GlobalOptions.Instance.PreventGoingToSleep || !allowSleep);
        }

		/// <summary>
		/// Treats any balloon click like a left click on the tray icon. A per-message action
		/// attached by ShowBalloonTip also fires.
		/// </summary>
		void Icon_BalloonTipClicked(object sender, EventArgs e)
		{
			Systray_MouseClick(null, new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
		}

		private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			HideWindow();
			// Cancelling keeps the window alive, so it can be reopened from the tray.
			e.Cancel = true;
		}

		private void HandleCoreMessage(CoreMessage m)
		{
			EventHandler action = null;

			string title = Translations.APP_NAME;
			// Conflict messages get a conflict title. PublicationNotAvailable gets a
			// resend-activation-mail click action.
			switch (m.MessageKind)
			{
			    case CoreMessage.WellKnownMessages.SolvedConflict:
			    case CoreMessage.WellKnownMessages.UnsolvedConflict:
			        title = Translations.CONFLICT_DETECTED;
			        break;
			    case CoreMessage.WellKnownMessages.PublicationNotAvailable:
                    action = ResendActivationMail_Clicked;
                    break;
			    default: break;
			}

			switch (m.Level)
			{
			    case CoreMessage.eLevel.Info:
			        ShowBalloonTip(title, m.Message, ToolTipIcon.Info, action);
			        break;
			    case CoreMessage.eLevel.Warning:
			        ShowBalloonTip(title, m.Message, ToolTipIcon.Warning, action);
			        break;
			    case CoreMessage.eLevel.Error:
			        ShowBalloonTip(title, m.Message, ToolTipIcon.Error, action);
			        break;
			    // A level other than Info, Warning or Error gets a modal message box instead of a
			    // balloon.
			    default:
			        System.Windows.Forms.MessageBox.Show(
			            m.Message, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
			        break;
			}

		}

		/// <summary>
		/// Failures are only logged, and the user is shown nothing.
		/// </summary>
		void ResendActivationMail_Clicked(object sender, EventArgs args)
		{
			try
			{
				Model.Instance.CurrentAccount.ResendActivationEmail();
				System.Windows.Forms.MessageBox.Show(
					Translations.ACTIVATION_MAIL_RESENT, Translations.APP_NAME, 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
			}
			catch (Exception e)
			{
                Log.Main.Error("Got unexpected exception: {0}", e);
			}
		}

		/// <summary>
		/// Display a balloon tip on the changeover Systray icon
		/// </summary>
		/// <param name="title"></param>
		/// <param name="message"></param>
		/// <param name="icon"></param>
		/// <param name="action"></param>
		public void ShowBalloonTip(string title, string message, ToolTipIcon icon, EventHandler action = null)
		{
			// Only one click action is attached at a time, so an older balloon's action cannot
			// fire on a newer balloon.
			if (_balloonClickedHandler != null)
			{
				_animatedIcon.Icon.BalloonTipClicked -= _balloonClickedHandler;
			}

			int time = 0;
			switch (icon)
			{
			    case ToolTipIcon.Error:
			        // Errors and warnings also show the warning icon for as long as the balloon
			        // lasts.
			        _animatedIcon.OverrideIcon(IconWarning, TimeSpan.FromSeconds(15));
			        time = 15 * 1000;
			        break;
			    case ToolTipIcon.Warning:
			        _animatedIcon.OverrideIcon(IconWarning, TimeSpan.FromSeconds(10));
			        time = 10 * 1000;
			        break;
			    case ToolTipIcon.None:
			    case ToolTipIcon.Info:
			        // Returns before the handler is replaced. An earlier action has already been
			        // detached above.
			        if (!GlobalOptions.Instance.DisplayBalloons)
			            return; // balloon tips for informative content are disabled
			        time = 5 * 1000;
			        break;
			    default:
			        break;
			}
			_balloonClickedHandler = action;
			if (_balloonClickedHandler != null)
			{
				// A clickable balloon stays at least ten seconds. An Info tip with an action goes
				// from 5000 to Max(5000, 10000) = 10000.
				time = Math.Max(time, 10 * 1000);
				_animatedIcon.Icon.BalloonTipClicked += _balloonClickedHandler;
			}
			_animatedIcon.Icon.ShowBalloonTip(time, title, message, icon);
		}

		/// <summary>
		/// Hide the window and remove it from the taskbar
		/// </summary>
		public void HideWindow()
		{
			Hide();
			ShowInTaskbar = false;
		}

		public void OpenWindow()
		{
			ShowInTaskbar = true;
			ShowActivated = true;
			// Topmost is set and then cleared to bring the window to the front without pinning it
			// above others.
			Topmost = true;

			Activate();
			WindowState = WindowState.Normal;
			Show();

			Topmost = false;
		}

		/// <summary>
		/// Do something when the user left-clicks the icon in the SysTray
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void Systray_MouseClick(object sender,
			System.Windows.Forms.MouseEventArgs e)
		{
			// Only the left button acts. Right clicks are left to the context menu.
			if (e.Button == MouseButtons.Left)
			{
                try
                {
                    switch (Model.Instance.StateManager.CurrentState)
                    {
                        case StateManager.State.NotConnected:
                            HowTo.HowToWindow.SpawnWindow();
                            break;
                        default:
                            Model.Instance.ShowSynchronizedDir(true);
                            break;
                    }
                }
                catch (RootPathController.SynchronizationDirNotFoundException) { }
			    catch (Exception e2)
				{
                    Log.Main.Error(e2.ToString());
				}
			}
		}
	}
}
