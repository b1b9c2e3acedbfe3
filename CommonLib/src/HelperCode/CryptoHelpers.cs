using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Passphrase encryption of text (AES-256, key from the passphrase by PBKDF2) and SHA-256
    /// check sums appended to data.
    /// </summary>
    public static class CryptoHelpers
    {
        private const int SaltSize = 16;
        private const int KeyIterations = 10000;
        private const int HashSize = 32;

        /// <summary>
        /// Base64 of salt, IV and the encrypted UTF-8 text.
        /// </summary>
        public static string EncryptString(string text, string passphrase)
        {
            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            using (var aes = createAes(passphrase, salt))
            {
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(salt, 0, salt.Length);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary>
        /// The inverse of EncryptString; a wrong passphrase or damaged text throws
        /// CryptographicException (or FormatException).
        /// </summary>
        public static string StringDecrypt(string cipherText, string passphrase)
        {
            var data = Convert.FromBase64String(cipherText.Trim());
            var salt = data.Take(SaltSize).ToArray();
            using (var aes = createAes(passphrase, salt))
            {
                int ivSize = aes.BlockSize / 8;
                aes.IV = data.Skip(SaltSize).Take(ivSize).ToArray();
                using (var input = new MemoryStream(data, SaltSize + ivSize, data.Length - SaltSize - ivSize))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// True when the data ends with the SHA-256 hash of what comes before it.
        /// </summary>
        public static bool IsHashCorrect(byte[] data)
        {
            if (data == null || data.Length < HashSize)
            {
                return false;
            }
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(data, 0, data.Length - HashSize);
                return hash.SequenceEqual(data.Skip(data.Length - HashSize));
            }
        }

        /// <summary>
        /// The data without its trailing SHA-256 hash.
        /// </summary>
        public static byte[] RemoveHash(byte[] data)
        {
            return data.Take(Math.Max(0, data.Length - HashSize)).ToArray();
        }

        private static Aes createAes(string passphrase, byte[] salt)
        {
            var aes = Aes.Create();
            aes.KeySize = 256;
            using (var derive = new Rfc2898DeriveBytes(passphrase ?? string.Empty, salt, KeyIterations))
            {
                aes.Key = derive.GetBytes(32);
            }
            return aes;
        }
    }
}
