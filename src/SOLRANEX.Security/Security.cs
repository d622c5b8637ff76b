/*
 * Cryptographic helpers: a symmetric RC4 transform that stores account numbers as hex cipher text
 * and restores them, a canonical key=value string builder, and an HMAC-SHA256 signer. Because
 * ComposeData sorts its keys, fields hashed with GenerateSecureHash give the same hash whatever
 * order they were added in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ResourceManager = Common.Constants.Resources.SOLRANEX_App_GlobalResources;

namespace SOLRANEX.Security
{
    /// <summary>RC4 encryption of stored account numbers, with the key of the SOLRANEX_RC4_KEY setting; the cipher text is hex.</summary>
    public static class RC4DataEncryption
    {
        public static string EncryptData(string plainText)
        {
            // Convert.ToHexString gives upper-case hex; FromHexString in DecryptData accepts
            // either case.
            return Convert.ToHexString(Transform(Encoding.UTF8.GetBytes(plainText)));
        }

        public static string DecryptData(string cipherText)
        {
            return Encoding.UTF8.GetString(Transform(Convert.FromHexString(cipherText)));
        }

        /// <summary>
        /// Rebuilds the RC4 state from the key on every call, then XORs the data with the
        /// keystream; because XOR is its own inverse, the same call both encrypts and decrypts.
        /// </summary>
        private static byte[] Transform(byte[] data)
        {
            byte[] key = Encoding.UTF8.GetBytes(ResourceManager.Setting("SOLRANEX_RC4_KEY", "SOLRANEX-RC4"));
            byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 255;
                (s[i], s[j]) = (s[j], s[i]);
            }
            byte[] result = new byte[data.Length];
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                (s[i], s[j]) = (s[j], s[i]);
                result[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
            }
            return result;
        }
    }

    public static class SecureHashGenerator
    {
        /// <summary>The fields as key=value pairs joined with '&', in the order of their keys.</summary>
        public static string ComposeData(Dictionary<string, string> fields)
        {
            // An ordinal sort keeps the order independent of culture: {b:2, A:1} gives A=1&b=2,
            // since upper-case letters sort before lower-case ones.
            return string.Join("&", fields.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "=" + f.Value));
        }
    }

    public static class SecureHash
    {
        /// <summary>HMAC-SHA256 of the data with the secret key, as upper-case hex.</summary>
        public static string GenerateSecureHash(string data, string secretKey)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }
    }
}
