/*
 * Builds a test certificate authority with openssl, puts its certificate and revocation list in
 * Mono's CurrentUser Trust store, and issues three certificates into the My store: SHA-256 with a
 * key, SHA-1 with a key, and SHA-256 without a key. A self-signed certificate with its key is kept
 * outside the stores. xUnit creates this fixture once for SignTests and disposes it afterwards.
 * The tests pick a certificate by setting CKS_THUMBPRINT, which the certificate picker reads. They
 * pack each request as JSON, then UTF-8 base64, then a compressed string nested under data.data,
 * and call ProgramBus.Init in-process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EcuswebAppSign.Tests
{
    /// <summary>
    /// Certificates made with openssl by a test CA, which goes with its CRL into Mono's CurrentUser
    /// Trust store, and put with their keys into the My store for the tests of this class; a
    /// self-signed one with its key stays out of the stores. All are removed with their keys afterwards.
    /// </summary>
    public class StoreCertificates : IDisposable
    {
        /// <summary>
        /// The three certificates stored in My, plus the self-signed one that never enters a store.
        /// </summary>
        public readonly X509Certificate2 Sha256, Sha1, NoKey, SelfMade;
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Mono keeps the CurrentUser stores under this folder. keypairs receives the imported
        /// private keys, and certs/Trust receives the CA and its CRL.
        /// </summary>
        private static readonly string mono = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
        private readonly string[] storeDirs = { Path.Combine(mono, "keypairs"), Path.Combine(mono, "certs", "Trust") };
        private readonly string[] filesBefore;

        public StoreCertificates()
        {
            // The files present before the run are recorded, so Dispose deletes only the files
            // these tests add.
            filesBefore = storeDirs.Where(Directory.Exists).SelectMany(Directory.GetFiles).ToArray();
            File.WriteAllText(Path.Combine(dir, "index.txt"), "");
            // openssl ca needs an index database even when nothing is revoked, so the index is
            // empty and the CRL lists no revoked certificates. The config signs the CRL with
            // SHA-256, makes it valid for 30 days, and always adds the authority key identifier.
            File.WriteAllText(Path.Combine(dir, "ca.cnf"), $"[ca]\ndefault_ca = d\n[d]\ndatabase = {dir}/index.txt\ndefault_md = sha256\n"
                + "default_crl_days = 30\ncrl_extensions = crl\n[crl]\nauthorityKeyIdentifier = keyid:always\n");
            // -nodes leaves the CA key unencrypted, so the later openssl steps can sign with it
            // without a passphrase.
            Tool("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/ca.key -out {dir}/ca.pem -days 30 -subj \"/CN=Test CA\"");
            Tool("openssl", $"x509 -in {dir}/ca.pem -outform DER -out {dir}/ca.cer");
            Tool("openssl", $"ca -config {dir}/ca.cnf -gencrl -keyfile {dir}/ca.key -cert {dir}/ca.pem -out {dir}/ca.crl.pem");
            Tool("openssl", $"crl -in {dir}/ca.crl.pem -outform DER -out {dir}/ca.crl");
            // certmgr takes DER files, which is why the PEM outputs are converted first. The CA
            // and its CRL go into Trust, so the certificates it issues chain to a trusted root.
            Tool("certmgr", $"-add -c Trust {dir}/ca.cer");
            Tool("certmgr", $"-add -crl Trust {dir}/ca.crl");
            // The subject carries the same MST tax code as the issued certificates, so only the
            // issuer tells it apart.
            Tool("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/self.key -out {dir}/self.pem -days 30 -subj \"/CN=Self/serialNumber=MST:0312345678\"");
            // The PKCS#12 file has an empty password and uses 3DES/SHA-1 encryption and a SHA-1
            // MAC instead of openssl's defaults.
            Tool("openssl", $"pkcs12 -export -in {dir}/self.pem -inkey {dir}/self.key -out {dir}/self.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            SelfMade = new X509Certificate2(Path.Combine(dir, "self.pfx"), "");
            Sha256 = Make("sha256", true);
            Sha1 = Make("sha1", true);
            NoKey = Make("sha256", false);
        }

        /// <summary>
        /// File names join the digest with the bool's text. For example, Make("sha256", true)
        /// writes sha256True.key, .pem, .cer and .pfx, and sets the subject CN to "Cong ty sha256
        /// True". The digest flag picks the hash the CA signs with. The certificate is added to My
        /// without a key first; when withKey is true, its key is imported afterwards from the
        /// PKCS#12 file.
        /// </summary>
        private X509Certificate2 Make(string digest, bool withKey)
        {
            string name = Path.Combine(dir, digest + withKey);
            Tool("openssl", $"req -x509 -CA {dir}/ca.pem -CAkey {dir}/ca.key -newkey rsa:2048 -nodes -keyout {name}.key -out {name}.pem -days 30 -{digest} -subj \"/CN=Cong ty {digest} {withKey}/serialNumber=MST:0312345678\"");
            Tool("openssl", $"x509 -in {name}.pem -outform DER -out {name}.cer");
            Tool("certmgr", $"-add -c My {name}.cer");
            if (withKey)
            {
                Tool("openssl", $"pkcs12 -export -in {name}.pem -inkey {name}.key -out {name}.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                Tool("certmgr", $"-importKey -c -p \"\" My {name}.pfx");
            }
            var cert = new X509Certificate2(name + ".cer");
            // Mono's store loses the private key of a few imported certificates; such a one is made anew.
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // The stored copy is looked up by thumbprint, and [0] expects the certificate just
            // added to be there.
            bool keyLost = withKey && !store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false)[0].HasPrivateKey;
            if (keyLost)
                store.Remove(cert);
            store.Close();
            // A retry makes a new key and certificate, so the thumbprint changes. Recursion
            // continues until the store keeps the key. A certificate made without a key never
            // retries.
            return keyLost ? Make(digest, withKey) : cert;
        }

        private static void Tool(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // stderr is drained asynchronously while stdout is read to its end, so neither
                // pipe can fill and stall the tool. Any nonzero exit fails the test.
                process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public void Dispose()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Only the three certificates from My are removed, because SelfMade was never added to
            // a store.
            store.RemoveRange(new X509Certificate2Collection(new[] { Sha256, Sha1, NoKey }));
            store.Close();
            // This deletes the imported keys and the CA and CRL entries that were added since the
            // constructor ran.
            foreach (string file in storeDirs.Where(Directory.Exists).SelectMany(Directory.GetFiles).Except(filesBefore))
                File.Delete(file);
            Directory.Delete(dir, true);
            Environment.SetEnvironmentVariable("CKS_THUMBPRINT", null);
        }
    }

    /// <summary>
    /// Certificate info and signing through ProgramBus.Init, with the certificate chosen by CKS_THUMBPRINT.
    /// </summary>
    public class SignTests : IClassFixture<StoreCertificates>
    {
        /// <summary>
        /// The tax code here matches the serialNumber in the certificates' subjects. The Content
        /// element's Id is the target that signatures reference as "#Content".
        /// </summary>
        private const string Good = "<ToKhai><Content Id=\"Content\"><MST>0312345678</MST><Ten>Công ty</Ten></Content></ToKhai>";
        private readonly StoreCertificates certs;

        public SignTests(StoreCertificates certs)
        {
            this.certs = certs;
        }

        /// <summary>
        /// "0000" is no certificate's thumbprint, so for a null choice the picker returns an empty
        /// selection, which the program treats as a cancel. Otherwise the picker returns exactly
        /// the named certificate.
        /// </summary>
        private static JsonSign Request(X509Certificate2 chosen, object request)
        {
            Environment.SetEnvironmentVariable("CKS_THUMBPRINT", chosen == null ? "0000" : chosen.Thumbprint);
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)));
            var inner = new JObject { ["data"] = ZipData.CompressString(base64) };
            return ProgramBus.Init(new JObject { ["data"] = inner });
        }

        /// <summary>
        /// Each XML string becomes one ContentSign, whose Id is its position in the list. The
        /// signature element is given the Id "sigId".
        /// </summary>
        private static JsonSign Signing(X509Certificate2 chosen, List<string> serials, params string[] xml)
        {
            return Request(chosen, new JsonSign
            {
                TaxCode = "0312345678",
                HasMatchTaxcodeCks = Common.Yes,
                LstSerialCks = serials,
                IdXmlSign = "sigId",
                LstContentSign = xml.Select((x, i) => new ContentSign { Id = i, XmlContent = x }).ToList()
            });
        }

        [Fact]
        public void CertificateInfoCarriesChosenCertificate()
        {
            // An anonymous object serialises only the properties written here. SignType 1 asks for
            // certificate information instead of signing.
            JsonSign reply = Request(certs.Sha256, new { SignType = 1, HasMatchTaxcodeCks = Common.Yes, TaxCode = "0312345678" });

            Assert.Equal(SignResult.OK, reply.SignResult);
            Assert.Equal(certs.Sha256.SerialNumber, reply.GetCksInfo.CKS_SERIAL);
            Assert.Equal(certs.Sha256.Subject, reply.GetCksInfo.CKS_SUBJECT);
            Assert.Equal(certs.Sha256.Issuer, reply.GetCksInfo.CKS_ISSUER);
            Assert.Equal(Convert.ToBase64String(certs.Sha256.RawData), reply.GetCksInfo.CKS_CERT);
            Assert.Equal(certs.Sha256.NotBefore, reply.GetCksInfo.CKS_VALIDFROM);
            Assert.Equal(certs.Sha256.NotAfter, reply.GetCksInfo.CKS_VALIDTO);
        }

        [Fact]
        public void CertificateInfoChecksTaxCodeAndChoice()
        {
            // The expected outcomes: a different tax code is refused; a code that extends the
            // certificate's code with "-001" passes; Common.No skips the comparison; and another
            // unrelated code is refused.
            Assert.Equal(SignException.CERT_NOTMATCH_TEXT,
                Request(certs.Sha256, new { SignType = 1, HasMatchTaxcodeCks = Common.Yes, TaxCode = "0399999999" }).SignResultMessage);
            Assert.Equal(SignResult.OK,
                Request(certs.Sha256, new { SignType = 1, HasMatchTaxcodeCks = Common.Yes, TaxCode = "0312345678-001" }).SignResult);
            Assert.Equal(SignResult.OK,
                Request(certs.Sha256, new { SignType = 1, HasMatchTaxcodeCks = Common.No, TaxCode = "0399999999" }).SignResult);
            Assert.Equal(SignException.CERT_NOTMATCH_TEXT,
                Request(certs.Sha256, new { SignType = 1, HasMatchTaxcodeCks = Common.Yes, TaxCode = "0101300842" }).SignResultMessage);

            // With a null choice, the picker reads "0000" and selects nothing.
            JsonSign cancelled = Request(null, new { SignType = 1 });
            Assert.Equal(SignResult.ERROR, cancelled.SignResult);
            Assert.Equal(SignException.CERT_CANCEL_TEXT, cancelled.SignResultMessage);
        }

        [Fact]
        public void SigningSignsGoodItemsAndMarksBadOne()
        {
            // The middle item has a bare "&", so it is not well-formed XML. Only that item should
            // be marked No, and the items around it should still be signed.
            JsonSign reply = Signing(certs.Sha256, new List<string> { certs.Sha256.SerialNumber }, Good, "<ToKhai><Content Id=\"Content\">A & B</Content></ToKhai>", Good);

            Assert.Equal(SignResult.OK, reply.SignResult);
            Assert.Equal(new[] { Common.Yes, Common.No, Common.Yes }, reply.LstContentSign.Select(x => x.IsSignSuccess));
            Assert.Contains(SignException.INVALID_CONTENT_TEXT, reply.LstContentSign[1].Description);
            var signed = new XmlDocument();
            signed.LoadXml(reply.LstContentSign[2].XmlContent);
            var signature = (XmlElement)signed.GetElementsByTagName("Signature")[0];
            Assert.Equal("sigId", signature.GetAttribute("Id"));
            // A SHA-256 certificate should produce an RSA-SHA256 signature method with a SHA-256
            // digest.
            Assert.Equal(SignedXml.XmlDsigRSASHA256Url, ((XmlElement)signature.GetElementsByTagName("SignatureMethod")[0]).GetAttribute("Algorithm"));
            Assert.Equal(SignedXml.XmlDsigSHA256Url, ((XmlElement)signature.GetElementsByTagName("DigestMethod")[0]).GetAttribute("Algorithm"));
            Assert.True(Sign.VerifyXmlFile(signed));

            // Changing signed content inside the referenced element must break verification.
            signed.GetElementsByTagName("MST")[0].InnerText = "0399999999";
            Assert.False(Sign.VerifyXmlFile(signed));

            // Signed anew by a certificate that no trusted CA issued.
            signed.DocumentElement.RemoveChild(signature);
            Sign.SignXml(signed, certs.SelfMade, "#Content", "sigId");
            Assert.False(Sign.VerifyXmlFile(signed));
        }

        [Fact]
        public void SigningWithSha1CertificateUsesRsaSha1()
        {
            // No serial list is sent. Signing with the SHA-1 certificate should switch both
            // algorithm URIs to their SHA-1 forms.
            JsonSign reply = Signing(certs.Sha1, null, Good);

            var signed = new XmlDocument();
            signed.LoadXml(reply.LstContentSign[0].XmlContent);
            Assert.Equal(SignedXml.XmlDsigRSASHA1Url, ((XmlElement)signed.GetElementsByTagName("SignatureMethod")[0]).GetAttribute("Algorithm"));
            Assert.Equal(SignedXml.XmlDsigSHA1Url, ((XmlElement)signed.GetElementsByTagName("DigestMethod")[0]).GetAttribute("Algorithm"));
            Assert.True(Sign.VerifyXmlFile(signed));
        }

        [Fact]
        public void SigningRefusesBeforeSigningAnything()
        {
            // "01" is not the certificate's serial number, so the request must be refused before
            // any item is signed.
            JsonSign unregistered = Signing(certs.Sha256, new List<string> { "01" }, Good);
            Assert.Equal(SignResult.ERROR, unregistered.SignResult);
            Assert.Equal(SignException.CERT_REGISTED_NOT_MATCH_TEXT, unregistered.SignResultMessage);

            // This request has no SignType and carries one item whose tax code differs from the
            // certificate's.
            JsonSign otherTaxCode = Request(certs.Sha256, new { HasMatchTaxcodeCks = Common.Yes, TaxCode = "0399999999", LstContentSign = new[] { new { XmlContent = Good } } });
            Assert.Equal(SignException.CERT_NOTMATCH_TEXT, otherTaxCode.SignResultMessage);

            // The certificate is in My without a private key, and the test expects the message
            // shown here.
            JsonSign noKey = Signing(certs.NoKey, null, Good);
            Assert.Equal(SignResult.ERROR, noKey.SignResult);
            Assert.Equal("Chứng thư không có khóa bí mật.", noKey.SignResultMessage);

            // No certificate is named, so reaching the picker would answer CERT_CANCEL_TEXT.
            JsonSign empty = Signing(null, null);
            Assert.Equal(SignResult.ERROR, empty.SignResult);
            Assert.Equal("LstContentSign: Danh sách ký Không có bản ghi nào.", empty.SignResultMessage);
        }
    }
}
