/*
 * Lists local user profiles from the machine's ProfileList key and resolves, for each one, its
 * hive under HKEY_USERS and a few shell folders. GetUsers yields one instance per SID with the
 * S-1-5-21- prefix, carrying the SID and its profile path. Folder lookups other than the profile
 * itself read the user's own hive, so they only resolve while that hive is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace UserDataCleaner
{
    class UserData
    {
        /// <summary>
        /// The user's SID, used as the subkey name under HKEY_USERS.
        /// </summary>
        public readonly string RegistryKey;
        public readonly string ProfilePath;

        public static IEnumerable<UserData> GetUsers()
        {
            using(var profileList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
            {
                // Keeping only the S-1-5-21- prefix leaves out built-in accounts such as S-1-5-18.
                var userkeys = profileList.GetSubKeyNames().Where(k => k.StartsWith(@"S-1-5-21-", StringComparison.InvariantCultureIgnoreCase));

                // Being an iterator, this keeps ProfileList open until enumeration finishes or is
                // disposed.
                foreach (var user in userkeys)
                    using (var userKey = profileList.OpenSubKey(user))
                        yield return new UserData(user, userKey.GetValue("ProfileImagePath").ToString());
            }
        }

        public UserData(string registryKey, string profilePath)
        {
            this.RegistryKey = registryKey;
            this.ProfilePath = profilePath;
        }

        public string GetSpecialFolder(Environment.SpecialFolder folder)
        {
            switch (folder)
            {
                case Environment.SpecialFolder.ApplicationData:
                    return SubstituteValue("AppData");
                case Environment.SpecialFolder.Favorites:
                    return SubstituteValue("Favorites");
                case Environment.SpecialFolder.Personal:
                    return SubstituteValue("Personal");
                case Environment.SpecialFolder.UserProfile:
                    return ProfilePath;
            }
            // Only these four folder kinds are mapped, and any other value throws.
            throw new ArgumentException("Invalid folder", "folder");
        }

        public RegistryKey GetRegistry(bool writable)
        {
            return Registry.Users.OpenSubKey(this.RegistryKey, writable);
        }

        private string SubstituteValue(string value)
        {
            using (var key = Registry.Users.OpenSubKey(this.RegistryKey + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
            {
                // Reads the raw unexpanded value and substitutes only %USERPROFILE%, so other
                // variables stay literal. A missing key or value gives null.
                return key?.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString().Replace("%USERPROFILE%", this.ProfilePath);
            }
        }
    }
}
