using System;
using System.Text;

namespace Evritra.MessagingPlugin.DigestHandler
{
    /// <summary>
    /// Reads a JWT (header.payload.signature, each base64url): the signature is checked by the
    /// host (Verify-Signature) before a digest is decoded here.
    /// </summary>
    public static class Decoder
    {
        /// <summary>
        /// The token's payload as JSON text; a token that is not three base64url parts throws
        /// FormatException.
        /// </summary>
        public static string DecodeToken(string jwt)
        {
            var parts = jwt?.Trim().Split('.');
            if (parts == null || parts.Length != 3 || parts[1].Length == 0)
            {
                throw new FormatException("The token is not a JWT of three parts.");
            }
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(payload));
        }
    }
}
