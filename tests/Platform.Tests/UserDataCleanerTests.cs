/*
 * Tests the installer custom action CustomActions.CleanUserData against a registry kept in a
 * scratch folder. AddUser registers a profile in ProfileList and, if asked, a per-user hive
 * holding the app's settings key, its Run value, a shortcut and a database file. The test then
 * runs the action with a Session that logs to a StringWriter, and checks both the log text and
 * what is left in the registry and on disk. The static constructor has to run before any registry
 * access so that HKLM and HKU land under Root.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using UserDataCleaner;
using Xunit;

namespace Platform.Tests
{
    public class UserDataCleanerTests
    {
        private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// A new GUID per test run keeps earlier runs' registry and profiles out of the way.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "cleaner-" + Guid.NewGuid().ToString("N"));

        static UserDataCleanerTests()
        {
            // Mono keeps HKLM and HKU under this folder; it is read when the registry is first touched.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        // A profile in ProfileList; its hive (HKU\sid) holds what the app writes when full is set.
        private static string AddUser(string sid, bool hive, bool full)
        {
            string profile = Path.Combine(Root, sid);
            Directory.CreateDirectory(Path.Combine(profile, "AppData"));
            // The profile folder is written as ProfileImagePath, which is how the cleaner finds
            // users that have no hive.
            using (var k = Registry.LocalMachine.CreateSubKey(ProfileList + sid))
                k.SetValue("ProfileImagePath", profile);
            if (hive)
                using (var k = Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                    k.SetValue("AppData", "%USERPROFILE%/AppData", RegistryValueKind.ExpandString);
            if (full)
            {
                using (var k = Registry.Users.CreateSubKey(sid + @"\Software\TELMERIA\hubiC-sync"))
                {
                    k.SetValue("Login", "user@example.org");
                    // A subkey inside the settings key lets the test check that the whole tree is
                    // removed, not just an empty key.
                    k.CreateSubKey("OrganizationDefaults").SetValue("DeviceId", "1");
                }
                using (var k = Registry.Users.CreateSubKey(sid + @"\" + Run))
                    k.SetValue("hubiC", "/opt/app/hubiC.exe");
                // The cleaner's relative names use Windows separators: part of the file name here,
                // or a folder where MONO_IOMAP maps them (build.sh).
                Directory.CreateDirectory(Path.Combine(profile, "Links"));
                Directory.CreateDirectory(Path.Combine(profile, "AppData", "hubiC"));
                File.WriteAllText(Path.Combine(profile, @"Links\hubiC.lnk"), "link");
                File.WriteAllText(Path.Combine(profile, "AppData", @"hubiC\hubiC.db"), "db");
            }
            return profile;
        }

        [Fact]
        public void CleanUserData_RemovesEachUsersData_PastUsersWithoutKeys()
        {
            // A logged-on user without any of the app's keys must not make the action fail.
            AddUser("S-1-5-21-1-1000", hive: true, full: false);   // no settings key, no Run key
            // This user has no hive, so only ProfileList points to the profile folder.
            string away = AddUser("S-1-5-21-1-1001", hive: false, full: false);  // not logged on: only the profile is known
            Directory.CreateDirectory(Path.Combine(away, "Links"));
            // A shortcut left by a user who is not logged on; it must still be deleted.
            File.WriteAllText(Path.Combine(away, @"Links\hubiC.lnk"), "link");
            string profile = AddUser("S-1-5-21-1-1002", hive: true, full: true);
            AddUser("S-1-5-21-1-1003", hive: true, full: false);
            var log = new StringWriter();

            // The action reports Success even though two users have nothing to clean.
            Assert.Equal(ActionResult.Success, CustomActions.CleanUserData(new Session(log)));

            string text = log.ToString();
            // The log names the Run value it deletes.
            Assert.Contains("Delete value hubiC in ", text);
            Assert.Contains(@"Delete user file " + Path.Combine(profile, @"Links\hubiC.lnk"), text);
            Assert.Contains(@"Delete user file " + Path.Combine(profile, "AppData", @"hubiC\hubiC.db"), text);
            // The settings key and its subkey are gone.
            Assert.Null(Registry.Users.OpenSubKey(@"S-1-5-21-1-1002\Software\TELMERIA\hubiC-sync"));
            // The Run key is kept and only the app's value is removed from it.
            Assert.Null(Registry.Users.OpenSubKey(@"S-1-5-21-1-1002\" + Run).GetValue("hubiC"));
            // No file is left anywhere under the full user's profile; folders may remain.
            Assert.Empty(Directory.GetFiles(profile, "*", SearchOption.AllDirectories));
            // The user with no hive is cleaned as well, through the profile path alone.
            Assert.Empty(Directory.GetFiles(away, "*", SearchOption.AllDirectories));
        }
    }
}
