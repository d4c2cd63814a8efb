/*
 * Holds application-wide settings in one lazily created instance tied to a registry key, with each
 * property setter passing its new value to ChangeProperty, often after clamping it with Bound.
 * Each Setting attribute supplies the property's default value and a flag. The proxy password is
 * stored only as a base64 string encrypted with DPAPI for the current user, using the proxy
 * username's UTF-8 bytes as entropy. Because of this, the username and password setters depend on
 * each other. The constructor loads or creates an organization id and subscribes to its own
 * PropertyChanged so that a LaunchOnStartup change updates the platform startup launcher.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.ComponentModel;

using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using System.Security;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.AppcastUpdater;

namespace Telmeria.Hubic.Sync
{
  /// <summary>
  /// Class that can be serialized, load and save into registry
  /// </summary>
  public sealed class GlobalOptions : RegistryOptions, IUpdaterSettings
  {
    /// <summary>
    /// Set by the first read of Instance; the private constructor is reached only through that
    /// getter.
    /// </summary>
    private static GlobalOptions _instance = null;

    /// <summary>
    /// Organization unique id.
    /// </summary>
    public readonly string OrganizationUuid;

    private long _uploadSpeedLimit;
    private long _downloadSpeedLimit;
    private uint _timeBetweenSynchronization;
    private bool _displayBalloons;
    private bool _displayOverlay;
    private bool _logSQLQueries;
    private bool _preventGoingToSleep;
    private bool _filterApplicationData;
    private bool _useRecycleBin;
    private bool _allowBugReporting;
    private Version _ignoreUpdatesUpTo;
    private Version _lastNotifiedUpdate;
    private string _updateToClear;
    private string _updateChannel;
    private string _accountApiUrl;
    private int _changeBufferSize;
    private int _parallelUploads;
    private int _parallelDownloads;
    private int _parallelMisc;
    private bool _confirmationOnExit;
    private bool _launchOnStartup;
    private bool _proxyEnabled;
    private string _proxyHost;
    private int _proxyPort;
    private string _proxyUsername;
    private string _secureProxyPassword;

    public static GlobalOptions Instance
    {
      get
      {
        if (_instance == null)
        {
          _instance = new GlobalOptions();
        }
        return (_instance);
      }
    }

    [Setting(0L, true)]
    public long UploadSpeedLimit
    {
      get { return _uploadSpeedLimit; }
      // Bound keeps the limit at zero or above before ChangeProperty stores it.
      set { ChangeProperty("UploadSpeedLimit", ref _uploadSpeedLimit, Bound(value, 0, long.MaxValue)); }
    }

    [Setting(0L, true)]
    public long DownloadSpeedLimit
    {
      get { return _downloadSpeedLimit; }
      set { ChangeProperty("DownloadSpeedLimit", ref _downloadSpeedLimit, Bound(value, 0, long.MaxValue)); }
    }

    [Setting(10u, true)]
    public uint TimeBetweenSynchronization
    {
      get { return _timeBetweenSynchronization; }
      set { ChangeProperty("TimeBetweenSynchronization", ref _timeBetweenSynchronization, value); }
    }

    [Setting(true, true)]
    public bool DisplayBalloons
    {
      get { return _displayBalloons; }
      set { ChangeProperty("DisplayBalloons", ref _displayBalloons, value); }
    }

    [Setting(true, true)]
    public bool DisplayOverlay
    {
      get { return _displayOverlay; }
      set { ChangeProperty("DisplayOverlay", ref _displayOverlay, value); }
    }

    [Setting(false, true)]
    public bool LogSQLQueries
    {
      get { return _logSQLQueries; }
      set { ChangeProperty("LogSQLQueries", ref _logSQLQueries, value); }
    }

    [Setting(true, true)]
    public bool PreventGoingToSleep
    {
      get { return _preventGoingToSleep; }
      set { ChangeProperty("PreventGoingToSleep", ref _preventGoingToSleep, value); }
    }

    [Setting(true, true)]
    public bool FilterApplicationData
    {
      get { return _filterApplicationData; }
      set { ChangeProperty("FilterApplicationData", ref _filterApplicationData, value); }
    }

    [Setting(true, true)]
    public bool UseRecycleBin
    {
      get { return _useRecycleBin; }
      set { ChangeProperty("UseRecycleBin", ref _useRecycleBin, value); }
    }

    [Setting(true, true)]
    public bool AllowBugReporting
    {
      get { return _allowBugReporting; }
      set { ChangeProperty("AllowBugReporting", ref _allowBugReporting, value); }
    }

    [Setting(null, true)]
    public Version IgnoreUpdatesUpTo
    {
      get { return _ignoreUpdatesUpTo; }
      set { ChangeProperty("IgnoreUpdatesUpTo", ref _ignoreUpdatesUpTo, value); }
    }

    [Setting(null, true)]
    public Version LastNotifiedUpdate
    {
      get { return _lastNotifiedUpdate; }
      set { ChangeProperty("LastNotifiedUpdate", ref _lastNotifiedUpdate, value); }
    }

    [Setting(null, true)]
    public string UpdateToClear
    {
      get { return _updateToClear; }
      set { ChangeProperty("UpdateToClear", ref _updateToClear, value); }
    }

    [Setting(null, false)]
    public string UpdateChannel
    {
      get { return _updateChannel; }
      set { ChangeProperty("UpdateChannel", ref _updateChannel, value); }
    }

    /// <summary>
    /// Base address of the account API (sign-in, account calls). Read from the registry, never
    /// written back.
    /// </summary>
    [Setting("https://api.storage.example", false)]
    public string AccountApiUrl
    {
      get { return _accountApiUrl; }
      set { ChangeProperty("AccountApiUrl", ref _accountApiUrl, value); }
    }

    [Setting(2000, false)]
    public int ChangeBufferSize
    {
      get { return _changeBufferSize; }
      // Clamped to at least 2, the smallest size ChangeBuffer accepts.
      set { ChangeProperty("ChangeBufferSize", ref _changeBufferSize, Bound(value, 2, int.MaxValue)); }
    }

    [Setting(3, false)]
    public int ParallelUploads
    {
      get { return _parallelUploads; }
      // Uploads, downloads and other parallel work are each held between 1 and 30, so a stored
      // value of 0 or 50 becomes 1 or 30.
      set { ChangeProperty("ParallelUploads", ref _parallelUploads, Bound(value, 1, 30)); }
    }

    [Setting(3, false)]
    public int ParallelDownloads
    {
      get { return _parallelDownloads; }
      set { ChangeProperty("ParallelDownloads", ref _parallelDownloads, Bound(value, 1, 30)); }
    }

    [Setting(5, false)]
    public int ParallelMisc
    {
      get { return _parallelMisc; }
      set { ChangeProperty("ParallelMisc", ref _parallelMisc, Bound(value, 1, 30)); }
    }

    [Setting(true, true)]
    public bool ConfirmationOnExit
    {
      get { return _confirmationOnExit; }
      set { ChangeProperty("ConfirmationOnExit", ref _confirmationOnExit, value); }
    }

    [Setting(true, true)]
    public bool LaunchOnStartup
    {
      get { return _launchOnStartup; }
      set { ChangeProperty("LaunchOnStartup", ref _launchOnStartup, value); }
    }

    [Setting(false, true)]
    public bool ProxyEnabled
    {
      get { return _proxyEnabled; }
      set { ChangeProperty("ProxyEnabled", ref _proxyEnabled, value); }
    }

    [Setting(null, true)]
    public string ProxyHost
    {
      get { return _proxyHost; }
      set { ChangeProperty("ProxyHost", ref _proxyHost, value); }
    }

    [Setting(0, true)]
    public int ProxyPort
    {
      get { return _proxyPort; }
      set { ChangeProperty("ProxyPort", ref _proxyPort, value); }
    }

    [Setting(null, true)]
    public string ProxyUsername
    {
      get { return _proxyUsername; }
      set
      {
        // The ordinal comparison is case-sensitive, so "proxy" replacing "Proxy" counts as a
        // change, while assigning the same name does nothing and skips re-encryption.
        if (!StringComparer.Ordinal.Equals(value, _proxyUsername))
        {
          if (string.IsNullOrEmpty(value))
          {
            // Without a username the password can neither be decrypted nor encrypted, so the
            // stored password is cleared as well.
            ChangeProperty("ProxyUsername", ref _proxyUsername, value);
            ProxyPassword = null;
          }
          else
          {
            // The password is decrypted with the old username before the name changes and is
            // encrypted again with the new name afterwards. If decryption fails, the password read
            // here is null, and assigning it clears the stored password.
            using (var currentPassword = ProxyPassword)
            {
              ChangeProperty("ProxyUsername", ref _proxyUsername, value);
              ProxyPassword = currentPassword;
            }
          }
        }
      }
    }

    /// <summary>
    /// Persists the encrypted base64 text under the registry name ProxyPassword. Callers use the
    /// public ProxyPassword property instead, which converts to and from SecureString.
    /// </summary>
    [Setting(null, true, Name = "ProxyPassword")]
    private string SecureProxyPassword
    {
      get { return _secureProxyPassword; }
      set { ChangeProperty("ProxyPassword", ref _secureProxyPassword, value); }
    }

    public SecureString ProxyPassword
    {
      get
      {
        // An empty stored value or a missing username gives null, because no entropy is available
        // to decrypt with.
        if (string.IsNullOrEmpty(_secureProxyPassword) || string.IsNullOrEmpty(ProxyUsername))
        {
          return null;
        }
        try
        {
          // Reverses the setter's steps: base64 to bytes, DPAPI unprotect with the username bytes
          // as entropy, then UTF-8 to chars. It fails if the username has changed since the
          // password was encrypted.
          var chars = Encoding.UTF8.GetChars(ProtectedData.Unprotect(Convert.FromBase64String(_secureProxyPassword),
              Encoding.UTF8.GetBytes(ProxyUsername), DataProtectionScope.CurrentUser));
          var secureString = new SecureString();
          foreach (var c in chars)
          {
            secureString.AppendChar(c);
          }
          // Read-only so that callers cannot modify the instance they receive.
          secureString.MakeReadOnly();
          return secureString;
        }
        catch (Exception ex)
        {
          // Bad base64, mismatched entropy or data protected for another user ends up here and
          // makes the getter return null.
          Log.Main.Error("Cannot decrypt ProxyPassword: {0}", ex);
        }
        return null;
      }
      set
      {
        // Null or an empty SecureString removes the stored password.
        if (value == null || value.Length == 0)
        {
          ChangeProperty("ProxyPassword", ref _secureProxyPassword, (string)null);
          NotifyPropertyChanged("SecureProxyPassword");
        }
        else
        {
          // The username is needed as entropy, so a password cannot be set before a username
          // exists.
          if (string.IsNullOrEmpty(ProxyUsername) && value != null && value.Length > 0)
          {
            throw new InvalidOperationException("need to set ProxyUsername first.");
          }
          // A BSTR is the way to read the characters out of a SecureString. It holds UTF-16 text,
          // so value.Length characters are copied.
          var ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(value);
          var passwordChars = new char[value.Length];
          try
          {
            System.Runtime.InteropServices.Marshal.Copy(ptr, passwordChars, 0, value.Length);
            // Writes the field directly instead of calling ChangeProperty, which is why both
            // change notifications are raised by hand below.
            _secureProxyPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(passwordChars), Encoding.UTF8.GetBytes(ProxyUsername), DataProtectionScope.CurrentUser));
            NotifyPropertyChanged("ProxyPassword");
            NotifyPropertyChanged("SecureProxyPassword");
          }
          finally
          {
            // Wipes the plaintext copies in the managed array and the unmanaged BSTR, even if
            // encryption throws.
            Array.Clear(passwordChars, 0, passwordChars.Length);
            System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
          }
        }
      }
    }

    /// <summary>
    /// All settings are read from and written to this key under the current registry root.
    /// </summary>
    private GlobalOptions() : base(@"Software\TELMERIA\hubiC-sync")
    {
      try
      {
        // If Import throws, a new GUID is generated and exported, so later runs read the same id
        // back.
        OrganizationUuid = Registry.Import("uuid", @"Software\TELMERIA\hubiC-sync\OrganizationDefaults");
      }
      catch (Exception)
      {
        OrganizationUuid = Guid.NewGuid().ToString();
        Registry.Export("uuid", OrganizationUuid, @"Software\TELMERIA\hubiC-sync\OrganizationDefaults");
      }
      // Subscribing after the id is set up means changes made by the base constructor do not reach
      // the handler.
      PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(GlobalOptions_PropertyChanged);
    }

    private void GlobalOptions_PropertyChanged(object sender, PropertyChangedEventArgs evt)
    {
      // Only LaunchOnStartup has a side effect beyond storing the value.
      if (evt.PropertyName == "LaunchOnStartup")
      {
        try
        {
          PlatformManager.Instance.SetStartupLauncher(GlobalOptions.Instance.LaunchOnStartup);
        }
        catch (Exception ex)
        {
          // A failure is only logged; the setting keeps its new value even though the launcher was
          // not updated.
          Log.Main.Error("Cannot {0} up startup link: {1}", GlobalOptions.Instance.LaunchOnStartup ? "install" : "uninstall", ex);
        }
      }
    }
  }
}
