/*
 * Encrypts and decrypts short strings with AES, deriving the key on each call from the shared
 * secret and a fixed salt with PBKDF2. The same secret always yields the same key, while each
 * encryption gets a fresh IV. EncryptStringAES stores the IV in front of the cipher text and
 * DecryptStringAES splits it off again, taking one block size as its length.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalreVio
{
    /// <summary>
    /// AES encryption of the passwords in settings.xml. The key is derived from the shared secret;
    /// the text is Base64 of the random IV followed by the cipher text.
    /// </summary>
    public static class Crypto
    {
        static readonly byte[] salt = Encoding.ASCII.GetBytes("RalreVio.Crypto");

        static Aes CreateAes(string sharedSecret)
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, salt))
            {
                // KeySize / 8 turns the key size in bits into bytes; the IV that Aes.Create leaves
                // is random, which EncryptStringAES writes out as is.
                aes.Key = key.GetBytes(aes.KeySize / 8);
            }
            return aes;
        }

        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            using (Aes aes = CreateAes(sharedSecret))
            using (MemoryStream output = new MemoryStream())
            {
                // Example: "p@ss" is 4 UTF-8 bytes, padded to one 16-byte block, so 16 IV bytes
                // plus 16 cipher bytes give 32 bytes and 44 Base64 characters.
                output.Write(aes.IV, 0, aes.IV.Length);
                // The final block and its padding are written only when the CryptoStream is
                // disposed, which is why ToArray comes after this using block.
                using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    crypto.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            byte[] cipher = Convert.FromBase64String(cipherText);
            using (Aes aes = CreateAes(sharedSecret))
            {
                // The first BlockSize / 8 bytes, 16 for AES, are the IV that EncryptStringAES
                // wrote; the remainder is decrypted in one call.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(cipher, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(cipher, iv.Length, cipher.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
