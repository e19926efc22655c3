/*
 * Decodes a signing request and dispatches it. SignType 1 only reads the chosen certificate's
 * details, and any other value signs the XML items. Errors never leave Init; they come back as an
 * ERROR JsonSign holding the exception message.
 */
using EcuswebAppSign.BUS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace EcuswebAppSign
{
    public class ProgramBus
    {

        /// <summary>
        /// The SignType value that selects certificate lookup instead of signing.
        /// </summary>
        static int iLayThongTinCks = 1;

        public static JsonSign Init(JObject data)
        {
            try
            {
                JsonSign JsonCksIput = GetContentSign(data);
                Log.WriteLog(string.Format("Request: {0}", JsonConvert.SerializeObject(JsonCksIput)));
                if (JsonCksIput.SignType == iLayThongTinCks)
                {
                    Sign.GetInfoCertificate(ref JsonCksIput);
                    return JsonCksIput;
                }
                Sign.SignData(ref JsonCksIput);
                return JsonCksIput;
            }
            catch (Exception ex)
            {
                Log.LogError(ex.Message);
                Log.LogError(ex);
                return new JsonSign()
                {
                    SignResult = SignResult.ERROR,
                    SignResultMessage = ex.Message
                };
            }
        }
        /// <summary>
        /// Lấy thông tin content ký số và chữ ký truyền vào
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static JsonSign GetContentSign(JObject data)
        {
            try
            {
                // The payload is unwrapped in layers. The message's data holds JSON text, and that
                // text's own data field is ZipData output. Decompressing it yields Base64 text,
                // and decoding that yields the JsonSign JSON.
                string jsonDataObjZip = data["data"].ToString();
                var jsonJObject = JsonConvert.DeserializeObject<JObject>(jsonDataObjZip);
                // Base64 text never contains quotes, so removing them leaves only the compressed
                // payload.
                string dataZip = jsonJObject["data"].ToString().Replace("\"", "");
                string dataBase64 = ZipData.DecompressString(dataZip);
                string data64Decode = Base64Xcode.Decode( dataBase64 );
                return JsonConvert.DeserializeObject<JsonSign>(data64Decode);
            }
            catch
            {
                // Any failure in these layers is reported as the bare INVALID_CONTENT code, which
                // Init returns as SignResultMessage.
                throw new Exception(SignException.INVALID_CONTENT);
            }
        }
    }
}
