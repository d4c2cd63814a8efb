/*
 * A Windows Forms context menu for the tray icon whose items follow the model. StateChangedEvent
 * enables or disables items by connection state, QuotaEvent fills the quota line, and an Rx
 * subscription shows or hides "sync now" for the default synchronized container. Most items start
 * disabled until a state change enables them. Clicks either forward to MainWindowViewModel, act on
 * Model.Instance, or open a URL with Process.Start. Dispose removes the model handlers and the
 * subscription.
 */
using System;
using System.Reactive.Linq;
using System.Windows.Forms;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.WPF.ViewModel;
using System.Reflection;
using System.Diagnostics;
using Telmeria.AppcastUpdater;
using Telmeria.Hubic.Sync.WPF.ViewModel.Preferences;

namespace Telmeria.Hubic.Sync.WPF.View.Systray
{
  public class SystrayContextMenu : ContextMenu
  {
    /// <summary>
    /// Holds the container-change subscription so Dispose can end it.
    /// </summary>
    private readonly IDisposable _subscription;
    private readonly MenuItem _connect;
    private readonly MenuItem _offlineMode;
    private readonly MenuItem _syncNow;
    private readonly MenuItem _webAppLink;
    private readonly MenuItem _preferences;
    private readonly MenuItem _status;
    private readonly MenuItem _about;
    private readonly MenuItem _quota;
    private readonly MenuItem _upgrade;
    private readonly MenuItem _quit;
    private readonly MenuItem _updateItem;
    private readonly MenuItem _backups;

    /// <summary>
    /// Set by ShowUpdateItem and read by the update item's click handler. It stays null until an
    /// update is announced.
    /// </summary>
    private NewVersionDescriptor _updateDescriptor = null;

    private readonly MainWindowViewModel _viewModel;

    public SystrayContextMenu(MainWindowViewModel viewModel)
    {
      _viewModel = viewModel;
      // Model events are removed in Dispose, so the model does not keep this menu alive.
      Model.Instance.StateManager.StateChangedEvent += StateManager_StateChangedEvent;
      // Only changes whose container is named "default" and is a SynchronizedDir pass through.
      // Each one sets the visibility of "sync now" from IsActive, and the lambda reads _syncNow
      // when each change arrives.
      _subscription =
      Model.Instance.PathController.ContainerChanges.Where
          (e => e.Container.Name == "default" && e.Container is SynchronizedDir)
          .Select(e => e.Container)
      .Cast<SynchronizedDir>()
      .Subscribe(c => { _syncNow.Visible = c.IsActive; });

      this._connect = new MenuItem(Translations.ACTION_CONNECT);
      this._connect.Click += ConnectClick;

      // The text starts empty. UpdateOfflineLabel fills it from the current paused state.
      this._offlineMode = new MenuItem("") { Enabled = false };
      this._offlineMode.Click += OfflineModeClick;
      this.UpdateOfflineLabel();

      this._syncNow = new MenuItem(Translations.SYNCHRONIZE_NOW) { Enabled = false };
      this._syncNow.Click += SyncNowClick;

      this._status = new MenuItem(Translations.SYNCHRONIZATION_STATUS) { Enabled = false };
      this._status.Click += StatusClick;

      this._webAppLink = new MenuItem(Translations.WEBAPP_LINK) { Enabled = true };
      this._webAppLink.Click += WebAppLinkClick;

      this._preferences = new MenuItem(Translations.SETTINGS) { Enabled = false };
      this._preferences.Click += PreferencesClick;

      this._backups = new MenuItem(Translations.BACKUP_HEADER) { Enabled = false };
      this._backups.Click += BackupsClick;

      // The quota line stays hidden until a quota event or a non-disconnected state shows it.
      this._quota = new MenuItem(Translations.QUOTA_UNKNOWN) { Enabled = false, Visible = false };
      this._upgrade = new MenuItem(Translations.GET_MORE_SPACE) { Enabled = false };
      this._upgrade.Click += UpgradeClick;
      this._upgrade.Visible = false;

      this._quit = new MenuItem(Translations.BTN_QUIT);
      this._quit.Click += QuitClick;

      this._about = new MenuItem(Translations.ABOUT);
      this._about.Click += _about_Click;

      // The update item has no text until ShowUpdateItem sets it.
      _updateItem = new MenuItem();
      _updateItem.Click += _updateItem_Click;
      _updateItem.Visible = false;

      Model.Instance.QuotaEvent += OnModelQuotaEvent;

      // The order of these calls is the menu's layout, and each "-" adds a separator.
      MenuItems.Add(_connect);
      MenuItems.Add(_offlineMode);
      MenuItems.Add(_syncNow);
      MenuItems.Add("-");
      MenuItems.Add(_webAppLink);
      MenuItems.Add(_preferences);
      MenuItems.Add(_backups);
      MenuItems.Add(_status);
      MenuItems.Add("-");
      MenuItems.Add(_quota);
      MenuItems.Add(_upgrade);
      MenuItems.Add("-");
      MenuItems.Add(_updateItem); // Is mandatory as _updateItem.Show() does not work if the menu is not shown first
      MenuItems.Add(_about);
      MenuItems.Add(_quit);
    }

    /// <summary>
    /// Model handlers are removed only when disposing is true, while the Rx subscription is
    /// disposed in both cases.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        Model.Instance.StateManager.StateChangedEvent -= StateManager_StateChangedEvent;
        Model.Instance.QuotaEvent -= OnModelQuotaEvent;
      }
      base.Dispose(disposing);
      _subscription.Dispose();
    }

    public void ShowUpdateItem(NewVersionDescriptor desc)
    {
      _updateDescriptor = desc;
      // UPDATE_MESSAGE receives the new version as its only format argument.
      _updateItem.Text = string.Format(Translations.UPDATE_MESSAGE, desc.NewVersion);
      _updateItem.Visible = true;
    }

    /// <summary>
    /// Returns the first attribute of type T on the executing assembly, or null when there is none.
    /// </summary>
    private static T GetAssemblyAttribute<T>() where T : class
    {
      object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);
      if (attributes.Length > 0)
        return attributes[0] as T;
      else
        return default(T);
    }

    private void _about_Click(object sender, EventArgs e)
    {
      _viewModel.ShowAbout();
    }

    private static void UpgradeClick(object sender, EventArgs e)
    {
      Process.Start(Model.Instance.UpgradeUrl);
    }

    /// <summary>
    /// Launch user default browser to access online user interface
    /// </summary>
    private void WebAppLinkClick(object sender, EventArgs e)
    {
      Process.Start(Model.Instance.WebAppUrl);
    }

    /// <summary>
    /// Unlimited accounts show a fixed text and hide the upgrade item. Otherwise the used and total
    /// byte counts are formatted with two decimals and the upgrade item is shown. The quota line is
    /// made visible either way.
    /// </summary>
    private void OnModelQuotaEvent(object sender, QuotaEventArgs e)
    {
      if (e.Account == QuotaEventArgs.AccountType.Unlimited)
      {
        _quota.Text = Translations.QUOTA_UNLIMITED;
        this._upgrade.Visible = false;
      }
      else
      {
        _quota.Text = string.Format(Translations.QUOTA_USED,
            Measure.GetHumanFriendlyValue(e.Used, 2, null), Measure.GetHumanFriendlyValue(e.Total, 2, null));
        this._upgrade.Visible = true;
      }
      this._quota.Visible = true;
    }


    private void StateManager_StateChangedEvent(object sender, StateChangedEventArgs e)
    {
      // NotConnected shows Connect and disables the other actions. Connecting hides Connect and
      // resets the quota text. Every other state enables the actions, except that "sync now" stays
      // disabled while the state is Busy.
      switch (e.NewState)
      {
        case StateManager.State.NotConnected:
          this._connect.Visible = true;
          this._offlineMode.Enabled = false;
          this._syncNow.Enabled = false;
          this._preferences.Enabled = false;
          this._backups.Enabled = false;
          this._upgrade.Enabled = false;
          this._status.Enabled = false;
          this._quota.Visible = false;
          break;
        case StateManager.State.Connecting:
          this._connect.Visible = false;
          this._offlineMode.Enabled = false;
          this._syncNow.Enabled = false;
          this._preferences.Enabled = false;
          this._backups.Enabled = false;
          this._upgrade.Enabled = false;
          this._quota.Visible = true;
          this._status.Enabled = false;
          this._quota.Text = Translations.QUOTA_UNKNOWN;
          break;
        default:
          this._connect.Visible = false;
          this._offlineMode.Enabled = true;
          this._syncNow.Enabled = (e.NewState != StateManager.State.Busy);
          this._preferences.Enabled = true;
          this._backups.Enabled = true;
          this._upgrade.Enabled = true;
          this._status.Enabled = true;
          this._quota.Visible = true;
          break;
      }
      // Run after every state change so the pause or resume label matches the model.
      UpdateOfflineLabel();
    }

    private void OfflineModeClick(object sender, EventArgs e)
    {
      // The toggle is ignored when no user is logged in.
      if (Model.Instance.IsLogged)
      {
        Model.Instance.StateManager.IsPaused = !Model.Instance.StateManager.IsPaused;
        UpdateOfflineLabel();
      }
    }

    private void UpdateOfflineLabel()
    {
      this._offlineMode.Text = Model.Instance.StateManager.IsPaused ?
          Translations.ACTION_RESUME_SYNC : Translations.ACTION_STOP_SYNC;
    }

    private void ConnectClick(object sender, EventArgs e)
    {
      if (!Model.Instance.IsLogged)
      {
        // The how-to window opens only when no user is logged in.
        Sync.WPF.View.HowTo.HowToWindow.SpawnWindow();
      }
    }

    private void SyncNowClick(object sender, EventArgs e)
    {
      Model.Instance.SynchronizeNow();
    }

    private void PreferencesClick(object sender, EventArgs e)
    {
        _viewModel.ShowPreferences(PreferencesV2.Tab.General);
    }

    private void BackupsClick(object sender, EventArgs e)
    {
        // Opens the same preferences window as Settings, but on the Backups tab.
        _viewModel.ShowPreferences(PreferencesV2.Tab.Backups);
    }

    private void StatusClick(object sender, EventArgs e)
    {
      this._viewModel.ShowStatus();
    }

    private void QuitClick(object sender, EventArgs e)
    {
      // When not connected the app quits without asking. Otherwise the short-circuit shows the
      // Yes/No box and quits only on Yes.
      if (Model.Instance.StateManager.CurrentState == StateManager.State.NotConnected
          || MessageBox.Show(Translations.ACTION_QUIT, Translations.APP_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
      {
        _viewModel.IsRunning = false;
      }
    }

    private void _updateItem_Click(object sender, EventArgs e)
    {
      // Nothing happens if no update has been announced through ShowUpdateItem.
      if (_updateDescriptor != null)
      { 
        var vm = new UpdateViewModel(_updateDescriptor);
        vm.Show();
      }
    }
  }
}
