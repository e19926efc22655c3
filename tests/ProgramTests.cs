/*
 * Runs the built program as a separate mono process and talks to it over stdin and stdout. Each
 * message is a 4-byte length prefix followed by a UTF-8 JSON body, and the reply is framed the
 * same way. Each test gets its own empty temporary working directory, so the debug.txt and
 * error.txt files that a test reads come only from its own run. Error replies are unpacked in
 * layers: the data string is decompressed into base64, and the base64 decodes to the JSON result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// The certificate tests share the store and CKS_THUMBPRINT.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EcuswebAppSign.Tests
{
    /// <summary>
    /// Runs the built program under mono as the browser does: one framed message in, one framed reply out.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs in a fresh directory with
        /// a unique name.
        /// </summary>
        private readonly string workDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        private JObject Run(string message, out int exitCode, int firstPart = 0)
        {
            // CodeBase is a file URI, so LocalPath turns it into a path. The quotes keep a path
            // that contains spaces as one argument to mono.
            var start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(ProgramBus).Assembly.CodeBase).LocalPath + "\"")
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                byte[] body = Encoding.UTF8.GetBytes(message);
                Stream stdin = process.StandardInput.BaseStream;
                // The prefix is written in the host's byte order, and the reply check reads it
                // back with BitConverter in the same order.
                stdin.Write(BitConverter.GetBytes(body.Length), 0, 4);
                // The first part of the body, if any, comes alone, as a pipe may hand a long request on.
                stdin.Write(body, 0, firstPart);
                stdin.Flush();
                // For example, with firstPart 8 the 15-byte body {"data":"TEST"} is sent as
                // {"data": and then, half a second later, as the remaining 7 bytes "TEST"}.
                Thread.Sleep(firstPart > 0 ? 500 : 0);
                stdin.Write(body, firstPart, body.Length - firstPart);
                // Closing stdin ends the input, so the program cannot wait for more bytes.
                stdin.Close();
                var reply = new MemoryStream();
                // All of stdout is read before WaitForExit, so the child never blocks on a full
                // pipe.
                process.StandardOutput.BaseStream.CopyTo(reply);
                process.WaitForExit();
                exitCode = process.ExitCode;
                byte[] bytes = reply.ToArray();
                // The reply prefix must equal the number of bytes that follow it.
                Assert.Equal(bytes.Length - 4, BitConverter.ToInt32(bytes, 0));
                return JObject.Parse(Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4));
            }
        }

        public void Dispose()
        {
            Directory.Delete(workDir, true);
        }

        [Fact]
        public void ConnectionTestIsAnsweredOk()
        {
            JObject reply = Run("{\"data\":\"TEST\"}", out int exitCode);

            Assert.Equal("{\"data\":\"OK\"}", reply.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void RequestInTwoPartsIsReadWhole()
        {
            JObject reply = Run("{\"data\":\"TEST\"}", out _, 8);

            Assert.Equal("OK", (string)reply["data"]);
        }

        [Fact]
        public void RunLeavesRequestInDebugLog()
        {
            Run("{\"data\":\"TEST\"}", out _);

            Assert.Contains("content:{\"data\":\"TEST\"}", File.ReadAllText(Path.Combine(workDir, "debug.txt")));
        }

        /// <summary>
        /// One input nests a data value that is not valid packed content, and the other is cut-off
        /// JSON. Both must still be answered with an error and exit code 0.
        /// </summary>
        [Theory]
        [InlineData("{\"data\":{\"data\":\"zzzz\"}}")]
        [InlineData("{\"data\":")]
        public void BadRequestIsAnsweredWithError(string message)
        {
            JObject reply = Run(message, out int exitCode);

            string packed = (string)reply["data"];
            JObject result = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(ZipData.DecompressString(packed))));
            Assert.Equal(SignResult.ERROR, (string)result["SignResult"]);
            Assert.Equal(SignException.INVALID_CONTENT, (string)result["SignResultMessage"]);
            Assert.Equal(0, exitCode);
            Assert.Contains(SignException.INVALID_CONTENT, File.ReadAllText(Path.Combine(workDir, "error.txt")));
        }
    }
}
