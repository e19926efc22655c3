/*
 * Runs the native-messaging loop. Each framed JSON message is read from stdin and passed to
 * ProgramBus.Init. The resulting JsonSign is serialized, Base64-encoded, compressed with ZipData
 * and written back to stdout. A TEST message gets the reply OK and ends the process. Any exception
 * that escapes the loop sends one ERROR reply and ends it too.
 */
using EcuswebAppSign.BUS;
using Newtonsoft.Json.Linq;
using System;

namespace EcuswebAppSign
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Log.WriteLog(string.Format("Begin Connected!"));
                JObject jmsg;
                // The loop stops when Read returns null. Read throws on malformed input, and that
                // exception lands in the catch below.
                while ((jmsg = GoogleNativeMessageHost.Read())!=null)
                {
                    var data = jmsg["data"].ToString();
                    // Quotes are removed and case is ignored, so data given as the JSON string
                    // "test" also matches.
                    if(data.Replace("\"", "").ToUpper().Equals("TEST"))
                    {
                        Log.WriteLog( string.Format("Data:{0}", data));
                        Log.WriteLog(string.Format("Test kết nối thành công!"));
                        GoogleNativeMessageHost.Write("OK");
                        return;
                    }
                    JsonSign jsonContentSign = ProgramBus.Init( jmsg );
                    // Init turns its own failures into an ERROR JsonSign, so a reply is sent even
                    // when signing fails.
                    GoogleNativeMessageHost.Write(zipDataJsonSign(jsonContentSign));
                    Log.WriteLog(string.Format("End"));
                }
                Log.WriteLog(string.Format("Disconnected!"));
            }
            catch(Exception ex)
            {
                Log.LogError(string.Format("class Program, function Main: ERROR, {0}",ex.Message));
                Log.LogError(ex);
                // The error reply uses the same encoding as normal results, with the exception
                // message as SignResultMessage.
                GoogleNativeMessageHost.Write(zipDataJsonSign(SignResult.ERROR, ex.Message));
            }
        }
        private static string zipDataJsonSign(JsonSign Msg)
        {
            string s = Newtonsoft.Json.JsonConvert.SerializeObject(Msg);
            Log.WriteLog(s);
            return ZipData.CompressString(Base64Xcode.Encode(s));
        }
        /// <summary>
        /// With no message given, the text follows the code: ERROR gives ERRORText, WARNING gives
        /// WARNINGText, and any other code gives OKText.
        /// </summary>
        private static string zipDataJsonSign(String _SignResult, string _SignResultMsg = "")
        {
            JsonSign jSon = new JsonSign();
            jSon.SignResult = _SignResult;
            if (string.IsNullOrEmpty(_SignResultMsg))
            {
                jSon.SignResultMessage = SignResult.OKText;
                if (jSon.SignResult == SignResult.WARNING)
                    jSon.SignResultMessage = SignResult.WARNINGText;
                if (jSon.SignResult == SignResult.ERROR)
                    jSon.SignResultMessage = SignResult.ERRORText;
            }
            else
            {
                jSon.SignResultMessage = _SignResultMsg;
            }

            string s = Newtonsoft.Json.JsonConvert.SerializeObject(jSon);
            return ZipData.CompressString(Base64Xcode.Encode(s));
        }
    }
}
