using System;
using System.Collections.Generic;

namespace EcuswebAppSign
{
    /// <summary>
    /// One request and its reply in the same object: input fields are read and result fields are
    /// filled in place.
    /// </summary>
    public class JsonSign
    {
        public string TaxCode { get; set; }
        public string TaxCode2 { get; set; }

        /// <summary>
        /// Common.Yes turns on the tax-code check against the certificate subject.
        /// </summary>
        public int HasMatchTaxcodeCks { get; set; }
        /// <summary>
        /// Empty or null means any certificate is accepted; otherwise the chosen serial must be
        /// listed.
        /// </summary>
        public List<string> LstSerialCks { get; set; }

        public List<ContentSign> LstContentSign { get; set; }

        /// <summary>
        /// Becomes the Id attribute of the generated Signature element.
        /// </summary>
        public string IdXmlSign { get; set; }

        public string SignResult { get; set; }
        public string SignResultMessage { get; set; }

        /// <summary>
        /// Chứa thông tin chữ ký số check và trả về cho client xử lý 
        /// </summary>
        public CksInfo GetCksInfo { get; set; }

        public string Token { get; set; }
        public int SignType { get; set; } = 0;//0:Ky noi dung tờ khai giống giống như cũ. 1:api trả về chứng thư số chọn
    }

    public class ContentSign
    {
        public Decimal Id { get; set; }
        public string Code { get; set; }
        public string XmlContent { get; set; }
        /// <summary>
        /// Common.Yes after a successful sign, Common.No when this item failed.
        /// </summary>
        public int IsSignSuccess { get; set; }
        public string Description { get; set; } = "Success!";
    }
}
