// Stand-in for the UDC service's key handling: reads the RSA public keys that the plug-ins hand it
// (data protection) and that check the digests' signatures.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace UdcHost
{
    public static class RsaPublicKey
    {
        /// <summary>The modulus and exponent of a DER SubjectPublicKeyInfo (or PKCS#1 RSAPublicKey).</summary>
        public static RSAParameters Read(string text)
        {
            var der = Convert.FromBase64String(Regex.Replace(text, "-----[^-]+-----|\\s", ""));
            int pos = 0;
            ReadHeader(der, ref pos, 0x30);
            if (der[pos] == 0x30)
            {
                int algorithmLength = ReadHeader(der, ref pos, 0x30);
                pos += algorithmLength; // AlgorithmIdentifier, skipped
                ReadHeader(der, ref pos, 0x03);
                pos++; // unused bits of the BIT STRING
                ReadHeader(der, ref pos, 0x30);
            }
            var modulus = ReadInteger(der, ref pos);
            var exponent = ReadInteger(der, ref pos);
            return new RSAParameters { Modulus = modulus, Exponent = exponent };
        }

        private static int ReadHeader(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag) throw new FormatException($"DER tag {tag:x2} expected");
            int length = der[pos++];
            if (length >= 0x80)
            {
                int count = length & 0x7f;
                length = 0;
                while (count-- > 0) length = (length << 8) | der[pos++];
            }
            return length;
        }

        private static byte[] ReadInteger(byte[] der, ref int pos)
        {
            int length = ReadHeader(der, ref pos, 0x02);
            var value = der.Skip(pos).Take(length).SkipWhile((b, i) => b == 0 && i < length - 1).ToArray();
            pos += length;
            return value;
        }
    }
}
