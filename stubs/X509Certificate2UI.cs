// Stand-in for the Windows certificate-picker dialog (System.Security's X509Certificate2UI), which
// Mono does not implement. The user's choice comes from the environment variable CKS_THUMBPRINT:
// the certificate with that thumbprint; when it is unset or empty, the first one; when it names
// none of them, nothing (the user cancelled). Compiled only on non-Windows builds.
using System;
using System.Security.Cryptography.X509Certificates;

namespace EcuswebAppSign
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates,
            string title, string message, X509SelectionFlag selectionFlag)
        {
            string thumbprint = Environment.GetEnvironmentVariable("CKS_THUMBPRINT");
            X509Certificate2Collection chosen = new X509Certificate2Collection();
            foreach (X509Certificate2 cert in certificates)
            {
                if (string.IsNullOrEmpty(thumbprint) || string.Equals(cert.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    chosen.Add(cert);
                    break;
                }
            }
            return chosen;
        }
    }
}
