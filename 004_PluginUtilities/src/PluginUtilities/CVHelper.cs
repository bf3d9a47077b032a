/*
 * Checks a file's code signature by reading the signing certificate embedded in it and building a
 * chain from that certificate to a trusted root. It then accepts the file only when the
 * certificate's subject name contains the publisher name of some TrustedApp value. Each rejection
 * path (missing file, broken chain, unknown signer or any exception) is logged through
 * PluginHostSingleton and returns false.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace PluginUtilities
{
    /// <summary>
    /// Checks that a file carries a code signature whose certificate chains to a trusted root and
    /// names one of the trusted publishers (TrustedApp).
    /// </summary>
    public class CVHelper
    {
        private static string PublisherOf(TrustedApp app)
        {
            switch (app)
            {
                case TrustedApp.McAfee: return "McAfee";
                // Every TrustedApp value other than the first case shares this fallback name, so
                // several values can test the same publisher.
                default: return "Evritra";
            }
        }

        public bool CheckIfTrusted(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    PluginHostSingleton.LogError("file not found: " + path, nameof(CheckIfTrusted));
                    return false;
                }
                // CreateFromSignedFile throws for a file without an embedded signature; the catch
                // below turns that into a logged false.
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                using (var chain = new X509Chain())
                {
                    // Revocation is skipped, so Build needs no revocation lists or responders, and
                    // its outcome rests only on the chain and the local trust store.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    if (!chain.Build(certificate))
                    {
                        PluginHostSingleton.LogError("signature of " + path + " does not chain to a trusted root", nameof(CheckIfTrusted));
                        return false;
                    }
                }
                string signer = certificate.GetNameInfo(X509NameType.SimpleName, false) ?? string.Empty;
                foreach (TrustedApp app in Enum.GetValues(typeof(TrustedApp)))
                {
                    // This is a case-insensitive substring test. For example, a subject name of
                    // "EVRITRA Software Ltd" contains the fallback name and passes.
                    if (signer.IndexOf(PublisherOf(app), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                PluginHostSingleton.LogError("signer " + signer + " of " + path + " is not a trusted publisher", nameof(CheckIfTrusted));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("cannot verify the signature of " + path + ": " + ex.Message, nameof(CheckIfTrusted));
            }
            // Reached after the unknown-signer log or after an exception.
            return false;
        }
    }
}
