/*
 * Holds a login together with both forms of its password. From the stored encrypted form, the
 * password is decrypted into a read-only SecureString, using the login as the passphrase. From a
 * SecureString, the stored form is produced by encrypting a copy. A failed decryption leaves an
 * empty login and an empty password, which IsEmpty then reports. Dispose releases the
 * SecureString.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public sealed class Identifiers : IDisposable
    {
        readonly Encryption Encryptor;

        public readonly string          Login;
        public readonly string          EncryptedPassword;
        public readonly SecureString    DecryptedPassword;

        public Identifiers(string login, string encryptedPassword)
        {
            if (login == null)
                throw new ArgumentNullException("login");
            if (encryptedPassword == null)
                throw new ArgumentNullException("encryptedPassword");

            Encryptor = new Encryption();
            Login = login;
            EncryptedPassword = encryptedPassword;

            var securePassword = new SecureString();
            try
            {
                // The login is the passphrase, so the same login must be used to decrypt a
                // password that was encrypted under it.
                foreach (char c in Encryptor.Decrypt(encryptedPassword, login))
                {
                    securePassword.AppendChar(c);
                }
            }
            catch (CryptographicException)
            {
                // Only CryptographicException is caught here; malformed base64 raises
                // FormatException, which propagates to the caller.
                Login = string.Empty;
                securePassword.Clear();
            }

            securePassword.MakeReadOnly();
            DecryptedPassword = securePassword;
        }

        public Identifiers(string login, SecureString decryptedPassword)
        {
            if (login == null)
                throw new ArgumentNullException("login");
            if (decryptedPassword == null)
                throw new ArgumentNullException("decryptedPassword");

            Encryptor = new Encryption();
            Login = login;

            // A copy is kept so that disposing the caller's SecureString leaves this one intact.
            DecryptedPassword   = decryptedPassword.Copy();
            EncryptedPassword   = string.Empty;

            IntPtr tmp = IntPtr.Zero;
            try
            {
                // The BSTR holds the plaintext in unmanaged memory and is freed in the finally
                // block, even if encryption throws.
                if ((tmp = Marshal.SecureStringToBSTR(decryptedPassword)) != IntPtr.Zero)
                {
                    EncryptedPassword = Encryptor.Encrypt(Marshal.PtrToStringBSTR(tmp), Login);
                }
            }
            finally
            {
                if (tmp != IntPtr.Zero) Marshal.FreeBSTR(tmp);
            }
        }

        public bool IsEmpty()
        {
            return Login.Length == 0;
        }

        public void Dispose()
        {
            DecryptedPassword.Dispose();
        }
    }
}
