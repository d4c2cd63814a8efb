/*
 * Removes per-user leftovers for each local user profile during an installer session: an
 * application key and a startup value in the user's registry hive, plus two files under the user's
 * folders. UserData supplies the profiles, their hives and their folder paths. Each step is logged
 * through the session, and failures are logged rather than raised.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System.IO;
using System.Linq;

namespace UserDataCleaner
{
    public class CustomActions
    {
        /// <summary>
        /// Relative to each user's hive root, so the same path is cleared in every loaded hive.
        /// </summary>
        private const string AppRegistryPath = @"Software\TELMERIA\hubiC-sync";
        private const string RegistryStartup = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupValue = "hubiC";
        /// <summary>
        /// Each pair holds a folder kind, which GetSpecialFolder resolves per user, and a path
        /// under that folder. Only kinds that GetSpecialFolder maps can be listed here, since any
        /// other kind throws.
        /// </summary>
        private static readonly Tuple<Environment.SpecialFolder, string>[] FilesToDelete = new[] {
            Tuple.Create(Environment.SpecialFolder.UserProfile, @"Links\hubiC.lnk"),
            Tuple.Create(Environment.SpecialFolder.ApplicationData, @"hubiC\hubiC.db")
        };

        /// <summary>
        /// Returns Success in every case, so a cleanup failure never fails the installer step.
        /// </summary>
        [CustomAction]
        public static ActionResult CleanUserData(Session session)
        {
            session.Log("Begin CleanUserData");
            // Each user is cleaned on his own: a failure is logged and the next user follows.
            try
            {
                // GetUsers yields lazily. An exception while enumerating ends the whole loop in
                // the outer catch, while one for a single user reaches the inner catch.
                foreach (var user in UserData.GetUsers())
                try
                {
                    // OpenSubKey returns null when the user's hive is not loaded under HKEY_USERS.
                    // The registry steps are then skipped, but the files are still tried.
                    using(var userKey = user.GetRegistry(true))
                    if (userKey != null)
                    {
                        session.Log("Clear registry for user {0}.", userKey.Name);
                        try
                        {
                            // The key goes with its values and subkeys; an absent key is no error.
                            userKey.DeleteSubKeyTree(AppRegistryPath, false);
                        }
                        catch (Exception e)
                        {
                            session.Log(@"Failed to delete user registry key {0}\{1}: {2}", userKey.Name, AppRegistryPath, e);
                        }

                        using (var startupKey = userKey.OpenSubKey(RegistryStartup, true))
                        if (startupKey != null)
                        {
                            session.Log("Delete value {0} in {1}", StartupValue, startupKey.Name);
                            try
                            {
                                // DeleteValue throws when the value is absent, and that case is
                                // only logged.
                                startupKey.DeleteValue(StartupValue);
                            }
                            catch (Exception e)
                            {
                                session.Log("Failed to delete value {0} in {1}: {2}", StartupValue, startupKey.Name, e);
                            }
                        }
                    }
                    // Entries whose folder resolves to null are dropped. For AppData that happens
                    // when the hive is not loaded or lacks the value, while UserProfile always
                    // gives the profile path.
                    foreach (var file in FilesToDelete.Where(f => user.GetSpecialFolder(f.Item1) != null).Select(f => Path.Combine(user.GetSpecialFolder(f.Item1), f.Item2)))
                        if (File.Exists(file))
                        {
                            session.Log("Delete user file {0}", file);
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception e)
                            {
                                session.Log("Failed to delete {0}, ignore it: {1}", file, e);
                            }
                        }
                }
                catch (Exception e)
                {
                    session.Log("Failed to clean user data of {0}: {1}", user.RegistryKey, e);
                }
            }
            catch (Exception e)
            {
                session.Log("Got exception while processing CleanUserData: {0}", e);
            }
            session.Log("End CleanUserData");
            return ActionResult.Success;
        }
    }
}
