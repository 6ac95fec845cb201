// Stand-in for the maker's ToolsHelper logging library (not to be had): writes each message with its time and type to a log file.
using System;
using System.IO;
using ToolsHelper.Tool;

namespace ToolsHelper.SysLog
{
    public static class LogMessager
    {
        public enum LogMessageType
        {
            Info,
            Error,
            Critical
        }

        private static readonly object locker = new object();

        public static string LogFilePath = Path.Combine(CommonTools.GetAPPDATAPath(), "BackupLibrary.log");

        public static void WriteInfo(string message)
        {
            Write(message, LogMessageType.Info);
        }

        public static void Write(string message, LogMessageType type)
        {
            lock (locker)
            {
                File.AppendAllText(LogFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, type, message, Environment.NewLine));
            }
        }
    }
}
