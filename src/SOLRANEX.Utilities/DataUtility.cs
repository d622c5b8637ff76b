using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SOLRANEX.Utilities
{
    public static class DataUtility
    {
        /// <summary>The MD5 of the bytes, as lower-case hex.</summary>
        public static string GetHashFromFile(byte[] data)
        {
            return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
        }

        public static byte[] Compressdata(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }
    }

    public static class HexConverter
    {
        public static string ByteArrayToString(byte[] data)
        {
            return data == null ? string.Empty : Convert.ToHexString(data);
        }
    }

    public static class GeneratePassword
    {
        private const string Characters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";

        /// <summary>A random password of that length in which no character repeats.</summary>
        public static string GeneratePasswordWithNotRepeat(int length)
        {
            char[] pool = Characters.ToCharArray();
            RandomNumberGenerator.Shuffle<char>(pool);
            return new string(pool, 0, Math.Min(length, pool.Length));
        }
    }

    public static class StringExtensions
    {
        /// <summary>The text as one CSV cell: quoted when it holds a comma, a quote or a line break.</summary>
        public static string UnicodeSpecialCharacters(this string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
