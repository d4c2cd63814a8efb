/*
 * Encrypts and decrypts strings with a key derived from a passphrase. PasswordDeriveBytes combines
 * the passphrase with the fixed salt, SHA1 and two iterations to produce a 128-bit key, which
 * feeds Rijndael in CBC mode with the fixed initialisation vector. Encrypt returns the base64 of
 * the ciphertext of the UTF-8 bytes, and Decrypt reverses each step. Both methods read the same
 * fields, so changing any of them makes previously stored ciphertext undecryptable.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    class Encryption
    {
        string saltValue = "SALT_PLACEHOLDER";
        string hashAlgorithm = "SHA1";

        int passwordIterations = 2;
        /// <summary>
        /// With RijndaelManaged's default 128-bit block, the ASCII bytes of this string must be
        /// exactly 16 long.
        /// </summary>
        string initVector = "IV_PLACEHOLDER16";
        int keySize = 128;

        public string Encrypt(string plainText, string passPhrase)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);

            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            using (var password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations))
            {
                // keySize / 8 gives 16 key bytes.
                byte[] keyBytes = password.GetBytes(keySize / 8);

                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;

                    ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

                    using (var memoryStream = new MemoryStream())
                    {
                        var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                        // FlushFinalBlock writes the padding, so the output grows to a multiple of
                        // 16 bytes. For example, 5 plaintext bytes become 16, and 16 bytes become
                        // 32.
                        cryptoStream.FlushFinalBlock();

                        byte[] cipherTextBytes = memoryStream.ToArray();

                        var cipherText = Convert.ToBase64String(cipherTextBytes);

                        return cipherText;
                    }
                }
            }
        }

        public string Decrypt(string cipherText, string passPhrase)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);

            // Input that is not valid base64 throws FormatException before any decryption.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

            using (var password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations))
            {
                byte[] keyBytes = password.GetBytes(keySize / 8);

                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;

                    ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

                    using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                    {
                        CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

                        // Padding only adds bytes, so the ciphertext length is an upper bound on
                        // the plaintext length. decryptedByteCount trims the unused tail.
                        byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                        int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

                        var plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);

                        return plainText;
                    }
                }
            }
        }
    }
}
