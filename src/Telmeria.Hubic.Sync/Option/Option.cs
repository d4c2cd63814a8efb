/*
 * Holds the client's per-user settings under REGISTRY_DIRECTORY through the RegistryOptions base,
 * and each property setter goes through ChangeProperty. The auth token is stored only in encrypted
 * form: AuthToken protects and unprotects it with Windows DPAPI for the current user, using the
 * UTF-8 bytes of AccountEmail as extra entropy. This means the email must be set before a non-null
 * token, and a different email leaves the stored token unreadable. Construction also tries to turn
 * an old stored login and password into an API refresh token.
 */
namespace Telmeria.Hubic.Sync.Option
{
    using System;
    using System.Reactive.Linq;
    using System.Security.Cryptography;
    using System.Text;

    using Telmeria.Hubic.Interface;
    using Telmeria.Hubic.Sync;
    using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
    using Telmeria.Hubic.Sync.Miscellaneous;
    using Telmeria.Utility;

    public sealed class Option : RegistryOptions, IDisposable
    {
        public const string REGISTRY_DIRECTORY = @"Software\TELMERIA\hubiC-sync";

        public const string ORGANIZATION_REGISTRY_DIRECTORY = REGISTRY_DIRECTORY + @"\OrganizationDefaults";

        private string _authToken;

        private string _accountEmail;

        private bool _isConnected;

        public bool _isPaused;

        public Option()
            : base(REGISTRY_DIRECTORY)
        {
            MigrateCredentials();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The stored Base64 text of the DPAPI-protected token; it is private so that callers read
        /// and write plain text only through AuthToken.
        /// </summary>
        [Setting(null)]
        private string SecureAuthToken
        {
            get
            {
                return _authToken;
            }

            set
            {
                ChangeProperty("SecureAuthToken", ref _authToken, value);
            }
        }

        public string AuthToken
        {
            get
            {
                try
                {
                    // The email serves as the entropy, so without both it and the ciphertext
                    // nothing can be decrypted.
                    if (string.IsNullOrEmpty(this.SecureAuthToken)
                        || string.IsNullOrEmpty(this.AccountEmail))
                    {
                        return null;
                    }

                    return Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(
                            Convert.FromBase64String(this.SecureAuthToken),
                            Encoding.UTF8.GetBytes(this.AccountEmail),
                            DataProtectionScope.CurrentUser));
                }
                catch (Exception ex)
                {
                    // Any failure, such as bad Base64 or entropy that does not match, is logged
                    // and yields null instead of an exception.
                    Log.Main.Error("Cannot decrypt auth token: {0}", ex);
                }

                return null;
            }

            set
            {
                // Only a non-empty token needs the email first; null simply clears the stored
                // value.
                if (string.IsNullOrEmpty(this.AccountEmail) && !string.IsNullOrEmpty(value))
                {
                    throw new InvalidOperationException("need to set email address first.");
                }

                this.SecureAuthToken = (value == null) ? null : Convert.ToBase64String(
                    ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(value),
                        Encoding.UTF8.GetBytes(this.AccountEmail),
                        DataProtectionScope.CurrentUser));
            }
        }

        [Setting(null)]
        public string AccountEmail
        {
            get
            {
                return _accountEmail;
            }

            set
            {
                ChangeProperty("AccountEmail", ref _accountEmail, value);
            }
        }

        [Setting(false, Name = "connected")]
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }

            set
            {
                ChangeProperty("IsConnected", ref _isConnected, value);
            }
        }

        [Setting(false, Name = "offline")]
        public bool IsPaused
        {
            get
            {
                return _isPaused;
            }

            set
            {
                ChangeProperty("IsPaused", ref _isPaused, value);
            }
        }

        /// <summary>
        /// Reads the old login and password and decrypts the password. It then connects through the
        /// backend and stores the account's refresh token as AuthToken. A KeyNotFoundException
        /// anywhere in this attempt returns early and leaves the old values in place. Any other
        /// failure is logged, and the old values are still deleted, so the user must reconnect.
        /// </summary>
        private void MigrateCredentials()
        {
            try
            {
                var password = Miscellaneous.Registry.Import("password", REGISTRY_DIRECTORY);
                var login = Miscellaneous.Registry.Import("login", REGISTRY_DIRECTORY);
                var idsvc = new Identifiers(login, password);
                Log.Main.Info("Migrate old credential system to API credentials.");
                var pwd = IntPtr.Zero;
                try
                {
                    // Copies the SecureString into an unmanaged BSTR so it can be read as plain
                    // text; the finally block frees that BSTR on every path.
                    pwd = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(idsvc.DecryptedPassword);
                    if (pwd == IntPtr.Zero)
                    {
                        throw new ArgumentNullException("bstr");
                    }

                    var clear_password = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(pwd);

                    IAccountHandler bck = PlatformManager.Instance.MakeBackend();
                    IAccount acc = bck.Connect(idsvc.Login, clear_password);
                    // The email is set before the token because the AuthToken setter uses it as
                    // entropy.
                    this.AccountEmail = login;
                    this.AuthToken = acc.RefreshToken;
                }
                finally
                {
                    if (pwd != IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.FreeBSTR(pwd);
                    }
                }
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Main.Error("Can not migrate from old account, re-connect is necessary: {0}", ex);
            }

            // Reached after success or after a logged failure, so the old login and password are
            // removed in both cases.
            Miscellaneous.Registry.Delete("password", REGISTRY_DIRECTORY);
            Miscellaneous.Registry.Delete("login", REGISTRY_DIRECTORY);
        }
    }
}
