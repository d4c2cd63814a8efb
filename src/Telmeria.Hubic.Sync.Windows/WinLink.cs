/*
 * Creates, refreshes and deletes a Windows shell shortcut in the Links folder next to the user's
 * Favorites folder. The shortcut points at the sync directory and shows the running executable's
 * icon. CreateLinks first removes any existing shortcuts, then writes a new one only if the Links
 * folder exists. UpdateLinks rebuilds the shortcut only when it is already there, so a shortcut
 * the user has deleted is not recreated. Shortcuts under older fixed names are removed on every
 * create and remove.
 */
using IWshRuntimeLibrary;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Utility;
using System;
using System.IO;
using System.Windows.Forms;

namespace Telmeria.Hubic.Sync.Windows
{
  // System.IO's File, not the engine's Telmeria.Hubic.Sync.File record.
  using File = System.IO.File;

  public class WinLink : ILink
  {
    private static readonly string LINK_NAME = Translations.APP_NAME + ".lnk";
    /// <summary>
    /// Resolves to Favorites, then "..", then "Links". That makes it a sibling folder of Favorites,
    /// computed once when the type loads.
    /// </summary>
    private static readonly string FAVOURITE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Favorites), "..", "Links");

    internal static void Mklink(string linkPath, string targetPath, string iconPath)
    {
      // create a Windows script shell
      WshShell wsh = new WshShell();

      // create the link
      IWshShortcut shortcut = (IWshShortcut)wsh.CreateShortcut(linkPath);

      shortcut.TargetPath = targetPath;
      shortcut.IconLocation = iconPath;

      // save it
      shortcut.Save();
    }

    #region Public Methods

    /// <summary>
    /// Failures here, including COM errors from the script shell, are logged and swallowed, so
    /// callers never see an exception.
    /// </summary>
    public void CreateLinks(string path)
    {
      try
      {
        RemoveLinks();
        // Turns a relative path into a full one, so the shortcut target does not depend on the
        // working directory.
        path = new DirectoryInfo(path).FullName;
        WshShell wsh = new WshShell();
        if (Directory.Exists(FAVOURITE_PATH))
        {
          RemoveLegacyLink();
          Mklink(Path.Combine(FAVOURITE_PATH, LINK_NAME), path, Application.ExecutablePath);
        }
      }
      catch (Exception e)
      {
        Log.Main.Error(e.ToString());
      }
    }

    /// <summary>
    /// Existence of the current shortcut acts as the flag for whether links are wanted at all.
    /// </summary>
    public void UpdateLinks(string newPath)
    {
      if (File.Exists(Path.Combine(FAVOURITE_PATH, LINK_NAME)))
      {
        CreateLinks(newPath);
      }
    }

    public void RemoveLinks()
    {
      if (Directory.Exists(FAVOURITE_PATH))
      {
        string linkPath = Path.Combine(FAVOURITE_PATH, LINK_NAME);
        if (File.Exists(linkPath))
        {
          File.Delete(linkPath);
        }

        /// Remove legacy link.
        RemoveLegacyLink();
      }
    }

    private void RemoveLegacyLink()
    {
      string path = Path.Combine(FAVOURITE_PATH, "Mon hubiC.lnk");
      if (File.Exists(path))
      {
        File.Delete(path);
      }
      path = Path.Combine(FAVOURITE_PATH, "My hubiC.lnk");
      if (File.Exists(path))
      {
        File.Delete(path);
      }
    }
    #endregion
  }
}
