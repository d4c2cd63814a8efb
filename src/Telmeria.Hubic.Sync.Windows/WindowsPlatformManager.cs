/*
 * Windows platform manager that wires together the shortcut helper, the file system, the account
 * backend, the filesystem watcher and SQLite storage. Setup must run once before Instance is used.
 * It first tries to patch the http and https URI parsers through reflection, then creates the
 * single instance. The constructor builds the link helper, file system and account handler once,
 * and the properties return those shared objects. MakeBackend also returns the same handler on
 * every call, while MakeFSWatcher creates a new watcher each time. The class also supplies ignore
 * patterns and adds or removes the executable in the Windows Run key.
 */
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.EvriLix;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Net;
using System.Reflection;
using System.Security;
using System.Windows.Forms;
using Telmeria.Hubic.Sync.FileSystem;
using Core.Windows;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.Windows
{
  public class WindowsPlatformManager : PlatformManager
  {
    private const string API_APPLICATION_KEY = "YOUR_API_APPLICATION_KEY";

    /// <summary>
    /// The internal UriParser flag that canonicalizes http and https paths as DOS file paths.
    /// </summary>
    private const int CanonicalizeAsFilePath = 0x1000000;

    private ILink _linkInstance;
    private IVirtualFileSystem _fs;
    private IAccountHandler _accountHandler;

    /// <summary>
    /// This function must be called by implementation side to initiaze the API instance.
    /// </summary>
    public static void Setup()
    {
      try
      {
        // Keep http and https paths from being canonicalized as DOS file paths.
        MethodInfo getSyntaxMethod = typeof(UriParser).GetMethod("GetSyntax", BindingFlags.Static | BindingFlags.NonPublic);
        // Reaches a non-public instance field by name. If either member is missing on the running
        // framework, the patch is skipped and Setup carries on.
        FieldInfo flagsField = typeof(UriParser).GetField("m_Flags", BindingFlags.Instance | BindingFlags.NonPublic);
        if (getSyntaxMethod != null && flagsField != null)
        {
          string[] schemes = { Uri.UriSchemeHttp, Uri.UriSchemeHttps };
          foreach (string scheme in schemes)
          {
            UriParser parser = (UriParser)getSyntaxMethod.Invoke(null, new object[] { scheme });
            if (parser != null)
            {
              int flags = (int)flagsField.GetValue(parser);
              // Clears only that one bit and keeps the others. For example, flags 0x1000040 become
              // 0x40, and flags without the bit are left untouched.
              if ((flags & CanonicalizeAsFilePath) != 0)
              {
                flagsField.SetValue(parser, flags & ~CanonicalizeAsFilePath);
              }
            }
          }
        }
      }
      catch
      {
        // Never mind if it fails, it was only a try.
      }
      // Runs whether or not the patch worked. The constructor's logging and SQLite version query
      // therefore happen inside Setup.
      Instance = new WindowsPlatformManager();
    }

    private WindowsPlatformManager()
    {
      Utility.Log.Main.Info("Initializing Windows specific components...");

      Utility.Log.Main.Info("Using SQLite version {0} ({1})", SQLiteConnection.SQLiteVersion, SQLiteConnection.SQLiteSourceId);

      _linkInstance = new WinLink();
      _fs = new WindowsFileSystem();
      // GlobalOptions.Instance must already be usable here, because its AccountApiUrl is read
      // while the instance is built.
      _accountHandler = new HubicAccountHandler(API_APPLICATION_KEY, GlobalOptions.Instance.AccountApiUrl);
    }

    public override IFSWatcher MakeFSWatcher(string path)
    {
      // Unlike the other members, this creates a fresh watcher for each path requested.
      return new NativeFSWatcher(path);
    }

    public override IAccountHandler MakeBackend()
    {
      return _accountHandler;
    }

    public override NetworkCredential CreateNetworkCredential(string username, SecureString password)
    {
      return new NetworkCredential(username, password);
    }

    public override DbProviderFactory DbProviderFactory
    {
      get { return SQLiteFactory.Instance; }
    }

    public override ILink Link
    {
      get { return _linkInstance; }
    }

    public override IVirtualFileSystem FileSystem
    {
      get { return _fs; }
    }

    public override string UpdateChannel
    {
      get { return "https://updates.example/updates/windows2.xml"; }
    }

    /// <summary>
    /// Patterns for items Windows creates on its own. The same static array is handed out on every
    /// call.
    /// </summary>
    private static readonly string[] _windowsFilters = new string[] { "*/Thumbs.db", "*/$Recycle.Bin/*", "*/System Volume Information/*" };
    public override IEnumerable<string> SystemFilters
    {
      get { return _windowsFilters; }
    }

    private static string[] _windowsMetaFiles = new string[] { "Thumbs.db" };
    public override IEnumerable<string> SystemMetaFiles
    {
      get { return _windowsMetaFiles; }
    }

    public override void SetStartupLauncher(bool install)
    {
      if (install)
      {
        // Writes the executable path as a value under the Run key, so Windows starts the
        // application at sign-in. Uninstalling deletes that same value name.
        Registry.Export("hubiC", Application.ExecutablePath, @"Software\Microsoft\Windows\CurrentVersion\Run");
      }
      else
      {
        Registry.Delete("hubiC", @"Software\Microsoft\Windows\CurrentVersion\Run");
      }
    }
  }
}
