using System;
using System.Security.Cryptography;
using System.Text;

namespace PluginUtilities
{
    public static class HashUtility
    {
        /// <summary>
        /// The SHA-256 of the UTF-8 text as 64 lowercase hex characters; null or empty text gives
        /// null.
        /// </summary>
        public static string GetHashSHA256(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
