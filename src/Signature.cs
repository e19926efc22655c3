/*
 * Holds the certificate chosen for signing. GetCertificateWithTaxCode sets only Certificate, so
 * Error stays Ok.
 */
using System.Security.Cryptography.X509Certificates;

namespace EcuswebAppSign
{
    public enum SignatureError
    {
        Ok,
        NoCert,
        Cancel,
        Expired,
        Orther
    }
    public class Signature
    {
        public X509Certificate2 Certificate { get; set; }
        public SignatureError Error { get; set; }
    }
}
