/*
 * Result codes for JsonSign.SignResult, each with a default message that Program uses when no
 * other message is given.
 */
namespace EcuswebAppSign {
    public class SignResult
    {
        public static string OK = "OK";
        public static string OKText = "Thực hiện ký số thành công!";
        public static string WARNING = "WARNING";
        public static string WARNINGText = "Vui lòng kiểm tra nội dung yêu cầu ký số.";
        public static string ERROR = "ERROR";
        public static string ERRORText = "Thực hiện ký số bị lỗi. Vui lòng kiểm tra nội dung yêu cầu ký số.";
    }
}
