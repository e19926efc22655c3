/*
 * Appends timestamped entries to debug.txt and error.txt in the current working directory. It does
 * this only when the IsWriteLog app setting is exactly 1. Each entry starts with a line holding
 * the local time between runs of equals signs.
 */
using System;
using System.IO;
using System.Configuration;
using Newtonsoft.Json;

namespace EcuswebAppSign
{
    public static class Log
    {
        private const string Path = "debug.txt";
        private const string Error = "error.txt";
        /// <summary>
        /// Read once, when the class is first used. A missing setting gives null, which keeps all
        /// logging off until the process restarts.
        /// </summary>
        private static string IsWriteLog = ConfigurationManager.AppSettings["IsWriteLog"];

        public static void WriteLog(string msg)
        {
            if (IsWriteLog != "1")
                return;
            string str = string.Format("=========={0}==========\n{1}\n", System.DateTime.Now, msg);
            // WriteAllText creates the file on the first write, and later entries are appended.
            if (!File.Exists(Path))
            {
                File.WriteAllText(Path, str);
            }
            else
            {
                File.AppendAllText(Path, str);
            }
        }

        public static void LogError(string msg)
        {
            if (IsWriteLog != "1")
                return;
            string str = string.Format("=========={0}==========\n{1}\n", System.DateTime.Now, msg);
            if (!File.Exists(Error))
            {
                File.WriteAllText(Error, str);
            }
            else
            {
                File.AppendAllText(Error, str);
            }
        }
        public static void LogError(Exception ex)
        {
            if (IsWriteLog != "1")
                return;
            string str = string.Format("=========={0}==========\n{1}\n", System.DateTime.Now, ex.Message);
            // The whole exception is also serialized as JSON by Json.NET, so its stack trace lands
            // in the file as well.
            str += JsonConvert.SerializeObject(ex) + "\n";
            if (!File.Exists(Error))
            {
                File.WriteAllText(Error, str);
            }
            else
            {
                File.AppendAllText(Error, str);
            }
        }
    }

}
