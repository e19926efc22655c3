/*
 * Picks a certificate from the current user's personal store through a Windows selection dialog,
 * then either reports its details or signs XML with it. GetInfoCertificate and
 * GetCertificateWithTaxCode keep only certificates valid now and show the dialog. They then
 * optionally check the tax code and refuse an expired choice; GetCertificateWithTaxCode also
 * enforces a list of registered serials. SignData picks one certificate per request and adds an
 * enveloped XML-DSig signature over the element with Id Content. It chooses SHA-1 or SHA-256 from
 * the certificate's own algorithm and records failures per item. VerifyXmlFile checks such a
 * signature.
 */
using EcuswebAppSign.BUS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace EcuswebAppSign
{
    public static class Sign
    {
        /// <summary>
        /// This value has no leading #, so SignData always signs the reference #Content. SignedXml
        /// resolves that reference to the element whose Id attribute is Content.
        /// </summary>
        private const string Uri = "Content";
        /// <summary>
        /// Make call to Cks - Hỏi hệ điều hành: lấy thông tin Chứng thư số của user
        /// </summary>
        /// <param name="json"></param>
        public static void GetInfoCertificate(ref JsonSign json)
        {
            // Results are written into json in place. Exceptions thrown here carry user-facing
            // text and reach the client through ProgramBus.Init as SignResultMessage.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            var colls = store.Certificates;
            // Keeps certificates whose validity period covers the current time. Passing false
            // means no chain or revocation check is done at this point.
            var currentCerts = colls.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            if (currentCerts.Count == 0) throw new Exception(SignException.NO_CERT_TEXT);
            // Blocks on a modal dialog. Closing it without a choice yields an empty collection,
            // which is reported as CERT_CANCEL_TEXT.
            X509Certificate2Collection sel = X509Certificate2UI.SelectFromCollection(currentCerts,
                "Danh sách chữ ký số", "Chọn chữ ký số để đăng ký sử dụng trên hệ thống thu phí.",
                X509SelectionFlag.SingleSelection);
            Log.WriteLog(string.Format("No of cert {0}", sel.Count));
            if (sel.Count == 0) throw new Exception(SignException.CERT_CANCEL_TEXT);
            X509Certificate2 cert = sel[0];
            Log.WriteLog("SignatureAlgorithm: " + cert.SignatureAlgorithm.FriendlyName);
            Log.WriteLog("taxCode: " + json.TaxCode + ", HasMatchTaxcodeCks= " + json.HasMatchTaxcodeCks);
            ////Nếu kiểm tra có check giống MST - Check lan 1
            if (json.HasMatchTaxcodeCks == Common.Yes && !cert.IsValidTaxCode(json.TaxCode))
            {
                // Reached only when the request sets HasMatchTaxcodeCks to 1 and the subject lacks
                // the tax code. With 0, any certificate passes this step.
                throw new Exception(SignException.CERT_NOTMATCH_TEXT);
            }

            // The expiry string is local time in the current culture and is parsed back the same
            // way. A certificate whose end date is already past is refused.
            DateTime dateExp = Convert.ToDateTime(cert.GetExpirationDateString());
            if (dateExp < DateTime.Now)
                throw new Exception(SignException.CERT_EXPIRED_TEXT);
            ////Done
            json.GetCksInfo = new CksInfo()
            {
                CKS_SERIAL = cert.SerialNumber,
                CKS_CERT = Convert.ToBase64String(cert.RawData),
                CKS_SUBJECT = cert.Subject,
                CKS_VALIDFROM = DateTime.Parse(cert.GetEffectiveDateString()),
                CKS_VALIDTO = dateExp,
                CKS_ISSUER = cert.Issuer
            };
            ////Thông tin trả về
            json.SignResult = SignResult.OK;
            // Reached only when every check passed; an exception above leaves SignResult unset for
            // Init to replace.
            json.SignResultMessage = SignResult.OKText;
        }
        /// <summary>
        /// Make call to Cks - Hỏi hệ điều hành
        /// </summary>
        /// <param name="taxCode"></param>
        /// <returns></returns>
        public static Signature GetCertificateWithTaxCode(string taxCode,
            List<string> lstSerial = null,
            int HasMatchTaxcodeCks = Common.No)
        {
            // Repeats the selection and checks of GetInfoCertificate with a different dialog text,
            // then adds the serial check. It returns the certificate wrapped in a Signature whose
            // Error keeps its default.
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                var colls = store.Certificates;
                var currentCerts = colls.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                if (currentCerts.Count == 0) throw new Exception(SignException.NO_CERT_TEXT);
                X509Certificate2Collection sel = X509Certificate2UI.SelectFromCollection(currentCerts,
                    "Danh sách chữ ký số", "Chọn chữ ký số để thực hiện ký tờ khai nộp phí",
                    X509SelectionFlag.SingleSelection);
                Log.WriteLog(string.Format("No of cert {0}", sel.Count));
                if (sel.Count == 0) throw new Exception(SignException.CERT_CANCEL_TEXT);
                X509Certificate2 cert = sel[0];
                Log.WriteLog("SignatureAlgorithm: " + cert.SignatureAlgorithm.FriendlyName);
                Log.WriteLog("taxCode: " + taxCode + ", HasMatchTaxcodeCks= " + HasMatchTaxcodeCks);
                ////Nếu kiểm tra có check giống MST - Check lan 1
                if (HasMatchTaxcodeCks == Common.Yes && !cert.IsValidTaxCode(taxCode))
                {
                    throw new Exception(SignException.CERT_NOTMATCH_TEXT);
                }

                DateTime dateExp = Convert.ToDateTime(cert.GetExpirationDateString());
                if (dateExp < DateTime.Now)
                    throw new Exception(SignException.CERT_EXPIRED_TEXT);
                ////Done

                lstSerial = lstSerial ?? new List<string>();
                // A null or empty serial list accepts any certificate. Otherwise the chosen
                // SerialNumber must appear verbatim, so an entry in lower-case hex does not match
                // the upper-case serial string.
                if (lstSerial.Count > 0)
                {
                    Log.WriteLog(string.Format("Get Cks với serial={0}", cert.SerialNumber));
                    if (!lstSerial.Contains(cert.SerialNumber))
                    {
                        throw new Exception(SignException.CERT_REGISTED_NOT_MATCH_TEXT);
                    }
                }
                return new Signature()
                {
                    Certificate = cert
                };
            }
            catch (Exception ex)
            {
                Log.LogError("GetCertificate error");
                Log.LogError(ex.Message);
                Log.LogError(ex);
                // The error is logged and passed on. SignData does not catch it, so the whole
                // request ends in Init's ERROR reply.
                throw ex;
            }
        }
        public static void SignData(ref JsonSign json)
        {
            Log.WriteLog("Start Sign");
            //Xử lý ký số
            var _lstContentSign = json.LstContentSign == null ? new List<ContentSign>() : json.LstContentSign;
            // An absent or empty list ends with ERROR before any certificate dialog is shown.
            if (!_lstContentSign.Any())
            {
                json.SignResult = SignResult.ERROR;
                json.SignResultMessage = "LstContentSign: Danh sách ký Không có bản ghi nào.";
                return;
            }
            // One certificate is chosen for all items, so the user sees the dialog once per
            // request.
            Signature signature = GetCertificateWithTaxCode(json.TaxCode, json.LstSerialCks, json.HasMatchTaxcodeCks);
            if (string.IsNullOrEmpty(Uri))
            {
                json.SignResult = SignResult.ERROR;
                json.SignResultMessage = "Chưa cung cấp thông tin id thẻ data.";
            }
            else if (!signature.Certificate.HasPrivateKey)
            {
                // Without a private key nothing is signed, and the items go back unchanged.
                json.SignResult = SignResult.ERROR;
                json.SignResultMessage = "Chứng thư không có khóa bí mật.";
            }
            else
            {
                string Uri1 = Uri;
                // Adds the # that SignedXml needs for a reference by Id inside the same document.
                if (!Uri.StartsWith("#"))
                {
                    Uri1 = "#Content";
                }
                // Collects every item, signed or not, in the original order. This list replaces
                // LstContentSign.
                List<ContentSign> signIds = new List<ContentSign>();
                // 1./ Load XML
                foreach (ContentSign item in _lstContentSign)
                {
                    try
                    {
                        string xmlContent = item.XmlContent;

                        Log.WriteLog("Xml before sign: " + xmlContent);
                        XmlDocument xmldoc = new XmlDocument();
                        // Malformed XML, for example a bare & in text, throws here. The failure is
                        // recorded on that item, with INVALID_CONTENT_TEXT appended to its
                        // Description.
                        xmldoc.LoadXml(xmlContent);

                        // 3./ Sign XML 
                        string result = SignXml(xmldoc, signature.Certificate, Uri1, json.IdXmlSign);
                        // The item now carries the whole signed document, with the Signature
                        // element appended to its root.
                        item.XmlContent = result;
                        item.IsSignSuccess = Common.Yes;
                        signIds.Add(item);
                        Log.WriteLog("Xml affter sign: " + result);
                    }
                    catch (Exception ex)
                    {
                        // A failing item does not stop the others, and its XmlContent keeps the
                        // unsigned input.
                        item.IsSignSuccess = Common.No;
                        item.Description = ex.Message + " | " + SignException.INVALID_CONTENT_TEXT;
                        signIds.Add(item);
                        Log.LogError(ex.Message + " | " + SignException.INVALID_CONTENT_TEXT);
                        Log.LogError(ex);
                    }
                }
                json.LstContentSign = signIds;
                // Set even when every item failed, so callers must check IsSignSuccess on each
                // item.
                json.SignResult = SignResult.OK;
                json.SignResultMessage = SignResult.OKText;
                Log.WriteLog("Sign - Done");
            }
        }
        public static string SignXml(XmlDocument xmldoc, X509Certificate2 cert, string uri, string IdXmlSign)
        {
            try
            {
                Log.WriteLog("SignatureAlgorithm: " + cert.SignatureAlgorithm.FriendlyName);
                // The choice follows the algorithm the issuer used to sign the certificate, read
                // from its friendly name. For example, sha256RSA takes the SHA-256 path. A name
                // such as sha384RSA matches neither branch and throws, and SignData records that
                // on the item.
                if (cert.SignatureAlgorithm.FriendlyName.ToLower().Contains("sha1"))
                {
                    return SignXmlSha1(xmldoc, cert, uri, IdXmlSign);
                }
                if (cert.SignatureAlgorithm.FriendlyName.ToLower().Contains("sha256"))
                {
                    return SignXmlSha256(xmldoc, cert, uri, IdXmlSign);
                }
                throw new Exception("SignatureAlgorithm Chữ ký số yêu cầu không hợp lệ.");
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Enveloped signature with RSA-SHA1 and a SHA-1 digest over the element with the given id.
        /// </summary>
        private static string SignXmlSha1(XmlDocument xmldoc, X509Certificate2 cert, string uri, string IdXmlSign)
        {
            // Create a SignedXml object
            SignedXml signedXml = new SignedXml(xmldoc);

            //Add KeyInfo
            KeyInfo keyInfo = new KeyInfo();
            // KeyInfoX509Data embeds the signing certificate in the signature, which is where
            // VerifyXmlFile reads it back from.
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            // Uses the private key that SignData confirmed through HasPrivateKey. The RSA
            // signature method below needs an RSA key.
            signedXml.SigningKey = cert.PrivateKey;

            // Set the Signed Info Canonicalization Method in order to keep the whitespaces
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            // RSA with SHA-1 signs SignedInfo, and the reference digest below also uses SHA-1.
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            // Create a reference to be signed
            Reference reference = new Reference(uri);
            reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
            // Removes the Signature element from the referenced content before hashing. This
            // matters when the element with Id Content contains the signature appended at the
            // root, for example when that element is the root itself.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            // Canonicalizes the referenced content, without comments, before the SHA-1 digest is
            // taken.
            reference.AddTransform(new XmlDsigC14NTransform());

            // Add it to the SignedXml object 
            signedXml.AddReference(reference);

            // Gives the Signature element an Id attribute; a null or empty IdXmlSign leaves it
            // without one.
            signedXml.Signature.Id = IdXmlSign;
            // Let's go
            signedXml.ComputeSignature();

            // Retrieve the xml digital signature
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document
            xmldoc.DocumentElement.AppendChild(xmldoc.ImportNode(xmlDigitalSignature, true));

            // Returns the whole document with the signature as the last child of the root, the
            // only position VerifyXmlFile searches.
            return xmldoc.OuterXml;
        }
        /// <summary>
        /// Follows the same steps as SignXmlSha1 but uses SHA-256 for both signature and digest.
        /// Canonicalization keeps the SignedXml default, which is also C14N without comments.
        /// </summary>
        private static string SignXmlSha256(XmlDocument xmldoc, X509Certificate2 cert, string uri, string IdXmlSign)
        {
            // Create a SignedXml object 
            SignedXml signedXml = new SignedXml(xmldoc);

            //Add KeyInfo
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.SigningKey = cert.PrivateKey;

            // The URI for RSA with SHA-256 from the additional XML-DSig algorithms.
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

            // Create a reference to be signed
            Reference reference = new Reference(uri);
            // The SHA-256 digest URI from the XML Encryption namespace, which XML-DSig uses for
            // this algorithm.
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            reference.AddTransform(new XmlDsigC14NTransform());

            // Add it to the SignedXml object 
            signedXml.AddReference(reference);

            signedXml.Signature.Id = IdXmlSign;

            // Let's go
            signedXml.ComputeSignature();

            // Retrieve the xml digital signature
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document
            xmldoc.DocumentElement.AppendChild(xmldoc.ImportNode(xmlDigitalSignature, true));

            return xmldoc.OuterXml;
        }
        /// <summary>
        /// Checks the first Signature element against the certificate embedded in it, and that this
        /// certificate chains to a trusted root and may sign.
        /// </summary>
        public static bool VerifyXmlFile(XmlDocument xmlDoc)
        {
            SignedXml signedXml = new SignedXml(xmlDoc);
            // Matches elements named Signature without a prefix anywhere in the document. The
            // first one in document order is the one that gets checked.
            XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature");

            XElement XRoot = XElement.Parse(xmlDoc.InnerXml);
            // Only a direct child Signature of the root is found; without one the document is not
            // signed.
            XElement XElSignature = XRoot.Elements().Where(x=> x.Name.LocalName.Equals("Signature")).SingleOrDefault();
            if (XElSignature == null) return false;

            // SingleOrDefault throws if the signature holds more than one X509Certificate element.
            var x509El = XElSignature.Descendants().Where(x => x.Name.LocalName.Equals("X509Certificate")).SingleOrDefault();
            var base64 = x509El.Value.Trim();
            byte[] RawData = Convert.FromBase64String(base64);
            // Builds the certificate from the Base64 DER text after trimming the surrounding
            // whitespace.
            var cert = new X509Certificate2( RawData );

            signedXml.LoadXml((XmlElement)nodeList[0]);

            // False also builds the certificate's chain (revocation included) and checks its key
            // usage, so a certificate made by anyone does not pass.
            return signedXml.CheckSignature(cert, false);
        }
    }
}
