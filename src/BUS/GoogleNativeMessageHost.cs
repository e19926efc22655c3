using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace EcuswebAppSign.BUS
{
    /// <summary>
    /// Browser native-messaging framing: a 4-byte little-endian length, then UTF-8 JSON.
    /// </summary>
    class GoogleNativeMessageHost
    {
        public static JObject Read()
        {
            try
            {
                Log.WriteLog("GoogleNativeMessageHost: Enter Read");
                Stream stdin = Console.OpenStandardInput();
                // ReadBytes goes on reading until it has the count or the input ends, and reads
                // nothing past it, so stdin stays open for the next message.
                var reader = new BinaryReader(stdin);
                int length = 0;
                byte[] bytes = new byte[4];
                // At end of input the bytes stay zero and length becomes 0.
                reader.ReadBytes(4).CopyTo(bytes, 0);
                length = System.BitConverter.ToInt32(bytes, 0);
                Log.WriteLog(string.Format("length:{0}", length));


                // The prefix counts bytes, so the body is read as bytes and decoded as UTF-8.
                var buffer = reader.ReadBytes(length);
                Log.WriteLog(string.Format("content:{0}", Encoding.UTF8.GetString(buffer)));
                Log.WriteLog(string.Format("\nParse\n"));
                // Empty input deserializes to null, which ends the loop in Main.
                return JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(buffer));
            }
            catch (Exception ex)
            {
                Log.WriteLog(string.Format("parse lỗi"));
                Log.LogError(ex.Message + "/n" + ex.StackTrace);
                throw new Exception(SignException.INVALID_CONTENT);
            }
        }

        /// <summary>
        /// Wraps the payload as {"data": ...} and frames it with a length prefix.
        /// </summary>
        public static void Write(JToken data)
        {
            Log.WriteLog(string.Format("GoogleNativeMessageHost: Begin write"));

            var output = new JObject();

            output["data"] = data;

            byte[] bytes = Encoding.UTF8.GetBytes(output.ToString(Formatting.None));

            Log.WriteLog(output.ToString(Formatting.None));

            Stream stdout = Console.OpenStandardOutput();
            // Length written by hand in little-endian order to match the browser's native byte
            // order on x86.
            stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
            // Flush is needed so the browser gets the whole frame before the next read.
            stdout.Flush();
            Log.WriteLog(string.Format("End Write"));
        }
    }
}
