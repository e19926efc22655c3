/*
 * Pairs each error code with a Vietnamese message for the user. Certificate checks in Sign throw
 * the _TEXT messages, which reach the client as SignResultMessage. Decoding failures throw the
 * bare INVALID_CONTENT code instead.
 */
namespace EcuswebAppSign
{
    public class SignException
    {
        public static string NO_CERT = "NO_CERT";
        public static string NO_CERT_TEXT = "Không có chữ ký số nào trên thiết bị của bạn.";
        public static string CERT_CANCEL = "CERT_CANCEL";
        public static string CERT_CANCEL_TEXT = "Bạn chưa chọn chữ ký số nào để thực hiện yêu cầu.";
        public static string CERT_NOTMATCH = "CERT_NOTMATCH";
        public static string CERT_NOTMATCH_TEXT = "Chữ ký số không khớp với Mã số thuế.";
        public static string CERT_EXPIRED = "CERT_EXPIRED";
        public static string CERT_EXPIRED_TEXT = "Chữ ký số hết hạn, vui lòng kiểm tra lại.";
        public static string CERT_REGISTED_NOT_MATCH = "CERT_REGISTED_NOT_MATCH";
        public static string CERT_REGISTED_NOT_MATCH_TEXT = "Chữ ký số bạn chọn không nằm trong danh sách đã đăng ký lên hệ thống.";
        public static string INVALID_CONTENT = "INVALID_CONTENT";
        /// <summary>
        /// SignData appends this text to an item's Description when loading or signing that item
        /// fails.
        /// </summary>
        public static string INVALID_CONTENT_TEXT = "Nội dung yêu cầu ký số không hợp lệ(Có ký tự đặc biệt &,#,<,>...).";
    }
}
