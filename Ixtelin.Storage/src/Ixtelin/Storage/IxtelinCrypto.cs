/*
 * Turns strings into Base64 ciphertext and back with one symmetric algorithm, whose encryptor and
 * decryptor are built once in the shared Instance. Encrypt takes UTF-8 bytes through the encryptor
 * and Base64-encodes them, and Decrypt reverses those steps, so only strings produced by Encrypt
 * decode correctly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Ixtelin.Emily.Common;


namespace Ixtelin.Storage
{
    /// <summary>
    /// This class contains Ixtelin Crypto methods.
    /// </summary>
    internal sealed class IxtelinCrypto : Singleton<IxtelinCrypto>
    {
        SymmetricAlgorithm algorithm;
        ICryptoTransform encryptor;
        ICryptoTransform decryptor;

        /// <summary>
        /// The IV and key are fixed ASCII literals, so equal inputs always give equal ciphertext.
        /// </summary>
        byte[] rgbIV = System.Text.ASCIIEncoding.ASCII.GetBytes("IV_PLACEHOLDER16");
        byte[] key = System.Text.ASCIIEncoding.ASCII.GetBytes("KEY_PLACEHOLDER_32_BYTES_0000000");

        internal IxtelinCrypto()
        {
            // Both transforms take the same key and IV, which lets Decrypt undo Encrypt.
            algorithm = SymmetricAlgorithm.Create();
            encryptor = algorithm.CreateEncryptor(key, rgbIV);
            decryptor = algorithm.CreateDecryptor(key, rgbIV);

        }


        public static string Encrypt(string input)
        {
            // Check arguments. 
            string encryptedString = string.Empty;
            // Null or empty input skips encryption and returns an empty string.
            if (!string.IsNullOrEmpty(input))
            {
                // byte array to encrypt
                byte[] byteArray = Encoding.UTF8.GetBytes(input);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    CryptoStream cryptoStream = new CryptoStream(memoryStream, Instance.encryptor, CryptoStreamMode.Write);
                    cryptoStream.Write(byteArray, 0, byteArray.Length);
                    // Closing flushes the final padded block into the memory stream, so ToArray
                    // must come after it.
                    cryptoStream.Close();

                    encryptedString = Convert.ToBase64String(memoryStream.ToArray());
                }
            }

            return encryptedString;
        }

        public static string Decrypt(string input)
        {
            // Check arguments. 
            string decryptedString = string.Empty;
            if (!string.IsNullOrEmpty(input))
            {
                // encrypted byte array
                byte[] byteArray = Convert.FromBase64String(input);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    CryptoStream cryptoStream = new CryptoStream(memoryStream, Instance.decryptor, CryptoStreamMode.Write);
                    cryptoStream.Write(byteArray, 0, byteArray.Length);
                    // Closing flushes the final block and removes its padding before the bytes are
                    // read back as UTF-8.
                    cryptoStream.Close();
                    decryptedString = Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }

            // Return the string.
            return decryptedString;
        }
    }
}
