using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace pHM.DVBLib.Common
{
    /// <summary>
    /// Levels of a log item; Logger.LogLevel holds the set of levels that are kept.
    /// </summary>
    [Flags]
    public enum LogLevels
    {
        Error = 1,
        Warning = 2,
        Info = 4,
        Debug = 8,
        Additional = 16
    }

    /// <summary>
    /// One kept log line.
    /// </summary>
    public class LogItem
    {
        public DateTime Time { get; set; }
        public LogLevels Level { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }

        public override string ToString()
        {
            return ToString(true);
        }

        public string ToString(bool includeException)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}: {3}", Time, Level, Source, Message);
            return Exception == null || !includeException ? line : line + Environment.NewLine + Exception;
        }
    }

    /// <summary>
    /// The application wide log. Items whose level is not in LogLevel are dropped.
    /// </summary>
    public static class Logger
    {
        private static readonly List<LogItem> items = new List<LogItem>();

        /// <summary>
        /// Raised for every kept item, with the item as sender.
        /// </summary>
        public static event EventHandler LogUpdated;

        public static LogLevels LogLevel { get; set; } = LogLevels.Error | LogLevels.Warning | LogLevels.Info;

        public static void AddLogItem(string message, string source, LogLevels level, Exception exception = null)
        {
            if ((LogLevel & level) == 0)
                return;
            LogItem item = new LogItem { Time = DateTime.Now, Level = level, Source = source, Message = message, Exception = exception };
            lock (items)
                items.Add(item);
            LogUpdated?.Invoke(item, EventArgs.Empty);
        }

        /// <summary>
        /// Logs the message, then throws it as an exception of the given type.
        /// </summary>
        public static void AddAndThrow(string message, string source, LogLevels level, Type exceptionType)
        {
            AddLogItem(message, source, level, null);
            throw (Exception)Activator.CreateInstance(exceptionType, message);
        }

        /// <summary>
        /// The whole log, a kept item a line; the exceptions are left out unless includeExceptions is set.
        /// </summary>
        public static string GetLogText(bool includeExceptions)
        {
            StringBuilder text = new StringBuilder();
            lock (items)
                foreach (LogItem item in items)
                    text.AppendLine(item.ToString(includeExceptions));
            return text.ToString();
        }

        /// <summary>
        /// Lists each field of obj as "name: value", a line each, indented by indent spaces.
        /// </summary>
        public static string DumpObject(object obj, int indent)
        {
            StringBuilder text = new StringBuilder();
            foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                object value = field.GetValue(obj);
                text.Append(' ', indent).AppendFormat("{0}: {1}", field.Name, value is byte[] ? BitConverter.ToString((byte[])value) : value).AppendLine();
            }
            return text.ToString();
        }
    }
}
