/*
 * Reversibly scrambles ASCII strings by XORing each byte with a repeating three-byte ASCII key and
 * wrapping the result in Base64, and produces a Base64 SHA256 digest of text. decrypt exactly
 * undoes encrypt, and the context uses it to read values from config.ini.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LanviRia
{
    public static class EncryptionManager
    {

        public static string encrypt(string input)
        {
            string key = "ZEF";

            var keyBytes = Encoding.ASCII.GetBytes(key);

            List<byte> byteList = new List<byte>();
            var inputBytes = Encoding.ASCII.GetBytes(input);

            for (int i = 0; i < input.Length; i++)
            {
                // Byte i is XORed with key byte i mod 3, so positions 0, 1, 2 and 3 use key bytes
                // 0, 1, 2 and 0. XORing again with the same key byte restores the input.
                int val = inputBytes[i] ^ keyBytes[i % keyBytes.Length];
                byteList.Add((byte)val);
            }

            return Convert.ToBase64String(byteList.ToArray());
        }
        public static string decrypt(string input)
        {
            string key = "ZEF";

            byte[] bytes = Convert.FromBase64String(input);

            var keyBytes = Encoding.ASCII.GetBytes(key);

            List<byte> byteList = new List<byte>();


            // The loop runs over the decoded bytes, so the output length equals the Base64 payload
            // length.
            for (int i = 0; i < bytes.Length; i++)
            {
                int val = bytes[i] ^ keyBytes[i % keyBytes.Length];
                byteList.Add((byte)val);
            }

            return Encoding.ASCII.GetString(byteList.ToArray());
        }

        /// <summary>
        /// Returns SHA256 hash of given string
        /// </summary>
        /// <param name="input">String to be hashed</param>
        /// <returns>Returns string</returns>
        public static string hashPassword(string input)
        {
            // Hashes the UTF-16 little-endian bytes, so the digest differs from one taken over the
            // ASCII or UTF-8 form of the same text.
            byte[] bytes = Encoding.Unicode.GetBytes(input);

            return Convert.ToBase64String(HashAlgorithm.Create("SHA256").ComputeHash(bytes));
        }
    }
}
