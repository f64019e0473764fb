/*
 * Appends one line per call to velsavo.log beside the exe, each made of the local time, a level
 * tag and the message.
 */
using System;
using System.IO;

namespace Velsavo.Lib.Log
{
    public static class LogUtil
    {
        public static string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velsavo.log");
        // The UI thread and the socket thread write at once.
        private static readonly object sync = new object();

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message, Exception ex)
        {
            // The exception's text carries its type name and stack, which is what the tests search
            // for.
            Write("ERROR", message + ": " + ex);
        }

        private static void Write(string level, string message)
        {
            lock (sync)
            {
                // AppendAllText creates the file when it is missing, so a deleted log simply
                // starts again.
                File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}
