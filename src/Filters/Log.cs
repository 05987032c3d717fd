using System;
using System.IO;

namespace epswebapp.Filters
{
    /// <summary>
    /// Text log of the web console, written to App_Data/Logs/epswebapp.log under the application
    /// folder. A message is written when its level is at or below Level, in the order of LogLevel.
    /// </summary>
    public static class Log
    {
        internal static LogLevel Level = LogLevel.INFO;

        private static readonly object fileLock = new object();

        public static void Error(Exception ex)
        {
            Write(LogLevel.ERROR, ex.ToString());
        }

        public static void Error(string message)
        {
            Write(LogLevel.ERROR, message);
        }

        public static void Info(string message)
        {
            Write(LogLevel.INFO, message);
        }

        public static void Debug(string message)
        {
            Write(LogLevel.DEBUG, message);
        }

        private static void Write(LogLevel level, string message)
        {
            if (level == LogLevel.NONE || level > Level)
                return;

            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Logs");
                lock (fileLock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "epswebapp.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message + Environment.NewLine);
                }
            }
            catch (IOException)
            {
                // A log that can't be written never stops the request.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
