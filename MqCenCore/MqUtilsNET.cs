using System;

namespace MqUtilsNET
{
    /// <summary>
    /// Writes the product's log entries, one line each, to standard output.
    /// </summary>
    public static class MqEventLog
    {
        /// <summary>
        /// Level of detail an entry belongs to.
        /// </summary>
        public enum EventLogLevel
        {
            Important,
            Info,
            Verbose,
            EXTRA,
            EMAIL_INTEGRATION,
            INCOMING_MAIL_1,
            INCOMING_MAIL_2
        }

        /// <summary>
        /// Name of the program writing the entries.
        /// </summary>
        public static string Source { get; set; } = "";

        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Info)
        {
            Write("Information", message, level);
        }

        public static void LogWarning(string message, EventLogLevel level = EventLogLevel.Important)
        {
            Write("Warning", message, level);
        }

        public static void LogError(string message, EventLogLevel level = EventLogLevel.Important)
        {
            Write("Error", message, level);
        }

        public static void LogError(Exception ex)
        {
            Write("Error", ex.ToString(), EventLogLevel.Important);
        }

        private static void Write(string entryType, string message, EventLogLevel level)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Source + " " + entryType + " [" + level + "] " + message);
        }
    }

    /// <summary>
    /// Conversions of database values that may be null.
    /// </summary>
    public static class MqCenUtils
    {
        /// <summary>
        /// Returns the value as a whole number; null, DBNull and text that is not a number give 0.
        /// </summary>
        public static int IfNullL(object value)
        {
            int intValue;
            if (value == null || value == DBNull.Value || !int.TryParse(value.ToString(), out intValue))
            {
                return 0;
            }
            return intValue;
        }

        /// <summary>
        /// Returns the value as text; null and DBNull give an empty string.
        /// </summary>
        public static string IfNull(this object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "";
            }
            return value.ToString();
        }
    }

    /// <summary>
    /// An error raised by the product's own code.
    /// </summary>
    public class MqException : Exception
    {
    }

    /// <summary>
    /// A thread whose owner can ask it to stop.
    /// </summary>
    public interface IMqServiceThread
    {
        bool Running { get; set; }
    }

    /// <summary>
    /// A service that can be stopped from its own code.
    /// </summary>
    public interface IMqServiceControl
    {
        void StopService();
    }
}
