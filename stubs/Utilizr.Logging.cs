// Stand-in for the maker's Utilizr.Logging library: timestamped lines to stderr and to a log file
// in the data directory.
using System;
using System.IO;
using Utilizr.Info;

namespace Utilizr.Logging
{
    public static class Log
    {
        private static readonly object LOCK = new object();

        public static string LogFile => Path.Combine(AppInfo.DataDirectory, "engine.log");

        public static void Info(string message)
        {
            Write("Info", null, message);
        }

        public static void Info(string category, string message)
        {
            Write("Info", category, message);
        }

        public static void Exception(Exception ex)
        {
            Write("Error", null, ex.ToString());
        }

        public static void Exception(string category, Exception ex)
        {
            Write("Error", category, ex.ToString());
        }

        public static void Exception(string category, Exception ex, string format, params object[] args)
        {
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            Write("Error", category, message + Environment.NewLine + ex);
        }

        public static void Exception(string category, string message, Exception ex)
        {
            Write("Error", category, message + Environment.NewLine + ex);
        }

        private static void Write(string level, string category, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}]{(category == null ? "" : $" [{category}]")} {message}";
            lock (LOCK)
            {
                Console.Error.WriteLine(line);
                try
                {
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
