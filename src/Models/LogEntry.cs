/*
 * Models a log line with a local timestamp, a message and a type. The type yields a short display
 * tag and a numeric severity level.
 */
using System;

namespace DradaNo.Models
{
    public enum LogType
    {
        Debug,
        Info,
        Success,
        Warning,
        Error,
        Command,
        Response
    }

    public class LogEntry
    {
        /// <summary>
        /// Set to local time when the entry is created.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Message { get; set; } = string.Empty;
        public LogType Type { get; set; } = LogType.Info;
        
        public string FormattedTimestamp => Timestamp.ToString("HH:mm:ss");

        public string Tag => Type switch
        {
            LogType.Debug => "DBG",
            LogType.Info => "INFO",
            LogType.Success => "OK",
            LogType.Warning => "WARN",
            LogType.Error => "ERR",
            LogType.Command => "CMD",
            LogType.Response => "RESP",
            _ => "INFO",
        };

        /// <summary>
        /// Ranks types from 0 to 3. Command and Response share level 0 with Debug, and Success
        /// shares level 1 with Info. For example, Warning gives 2.
        /// </summary>
        public static int LevelOf(LogType type)
        {
            return type switch
            {
                LogType.Debug or LogType.Command or LogType.Response => 0,
                LogType.Info or LogType.Success => 1,
                LogType.Warning => 2,
                LogType.Error => 3,
                _ => 1
            };
        }
    }
}
