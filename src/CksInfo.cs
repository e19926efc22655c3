/*
 * Certificate details that GetInfoCertificate fills and returns to the client. MA_DOANH_NGHIEP
 * stays unset, and CKS_CERT holds the Base64 DER certificate.
 */
using System;

namespace EcuswebAppSign
{
    public class CksInfo
    {

        public string MA_DOANH_NGHIEP { get; set; }
        public string CKS_SERIAL { get; set; }
        public string CKS_CERT { get; set; }
        public string CKS_SUBJECT { get; set; }
        public string CKS_ISSUER { get; set; }
        public DateTime CKS_VALIDFROM { get; set; }
        public DateTime CKS_VALIDTO { get; set; }
    }
}
