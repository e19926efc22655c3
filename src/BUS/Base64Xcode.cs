/*
 * Converts text to and from Base64 over its UTF-8 bytes. Decode turns any failure, such as
 * malformed Base64, into an Exception that carries only the INVALID_CONTENT code.
 */
using System;
using System.Text;

namespace EcuswebAppSign.BUS
{
    class Base64Xcode
    {
        public static string Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static string Decode(string base64EncodedData)
        {
            try
            {
                var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
                return Encoding.UTF8.GetString(base64EncodedBytes);
            }
            catch
            {
                throw new Exception(SignException.INVALID_CONTENT);
            }
        }
    }
}
