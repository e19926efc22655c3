/*
 * Wraps text as Base64 of a 4-byte length prefix followed by GZip data, and unwraps it again. The
 * prefix holds the UTF-8 byte count of the uncompressed text in BitConverter byte order.
 * DecompressString uses that count to cap how much it inflates. Program compresses replies this
 * way, and ProgramBus expects requests in the same form.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace EcuswebAppSign
{
    public static class ZipData
    {
        public static string CompressString(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            MemoryStream ms = new MemoryStream();
            // leaveOpen true keeps ms usable after the using block. Disposing the GZipStream there
            // writes the final compressed block, so ms is read only afterwards.
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(buffer, 0, buffer.Length);
            }

            ms.Position = 0;
            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            byte[] gzBuffer = new byte[compressed.Length + 4];
            System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            // For example, the text abc is 3 bytes, so on little-endian hardware the first four
            // bytes are 03 00 00 00.
            System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            return Convert.ToBase64String(gzBuffer);
        }

        public static string DecompressString(string compressedText)
        {
            try
            {
                Log.WriteLog("DecompressString");
                Log.WriteLog(compressedText);
                byte[] gzBuffer = Convert.FromBase64String(compressedText);
                using (MemoryStream ms = new MemoryStream())
                {
                    // Fewer than 4 decoded bytes make ToInt32 throw, which ends as
                    // INVALID_CONTENT.
                    int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                    // A negative prefix is rejected, while a prefix of zero yields an empty
                    // string.
                    if (msgLength < 0)
                    {
                        throw new InvalidDataException();
                    }
                    ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                    using (MemoryStream output = new MemoryStream())
                    {
                        ms.Position = 0;
                        using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                        {
                            byte[] chunk = new byte[4096];
                            int remaining = msgLength;
                            int read;
                            // Stops after msgLength bytes or when the GZip data ends, whichever
                            // comes first. A prefix larger than the real content just returns what
                            // was inflated.
                            while (remaining > 0 && (read = zip.Read(chunk, 0, Math.Min(chunk.Length, remaining))) > 0)
                            {
                                output.Write(chunk, 0, read);
                                remaining -= read;
                            }
                        }

                        // GetBuffer can be longer than the data written, so only output.Length
                        // bytes are decoded.
                        return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex.StackTrace);
                Log.LogError(ex);
                // Every failure, including bad Base64 or corrupt GZip data, is reported as the
                // INVALID_CONTENT code.
                throw new Exception(SignException.INVALID_CONTENT);
            }

        }
    }
}
