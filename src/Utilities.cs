/*
 * Tests whether a certificate subject contains a tax code. Both certificate pickers use it when
 * HasMatchTaxcodeCks is 1.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EcuswebAppSign
{
    public static class Utilities
    {
        public static bool IsValidTaxCode(this X509Certificate2 cert, string taxCode)
        {
            if (string.IsNullOrEmpty(taxCode))
            {
                return false;
            }
            int MST_LENGTH = taxCode.Length;
            if (MST_LENGTH < 10) return false;
            string TaxCode10Digit = taxCode;
            if (MST_LENGTH > 10)
            {
                // Longer codes also match on their first 10 characters. For example,
                // 1234567890-001 passes for a subject that contains only 1234567890.
                TaxCode10Digit = taxCode.Substring(0, 10);
            }
            if (cert.Subject.IndexOf(taxCode) >= 0 || cert.Subject.IndexOf(TaxCode10Digit) >= 0)
                return true;
            return false;
        }
    }
}
