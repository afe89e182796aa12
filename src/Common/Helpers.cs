using System.Reflection;

namespace Talrenia.Common.Helpers
{
    public static class Reflection
    {
        /// <summary>
        /// Copies every public property that the target has under the same name, can write and
        /// can hold the source's value.
        /// </summary>
        public static void ReflectionCopy(object source, object target)
        {
            foreach (PropertyInfo from in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                PropertyInfo to = target.GetType().GetProperty(from.Name, BindingFlags.Public | BindingFlags.Instance);
                if (from.CanRead && to != null && to.CanWrite && to.PropertyType.IsAssignableFrom(from.PropertyType))
                    to.SetValue(target, from.GetValue(source));
            }
        }
    }

    public enum LogEntryErrorLevel
    {
        Information
    }

    public static class LoggerHelperExtensions
    {
        /// <summary>
        /// Logs an exception with its own message.
        /// </summary>
        public static void LogError(this ILogger logger, Exception exception)
        {
            logger.LogError(exception, exception.Message);
        }

        /// <summary>
        /// Writes a titled log entry at the given level.
        /// </summary>
        public static void WriteLogEntryDB(this ILogger logger, LogEntryErrorLevel level, string title, string message)
        {
            logger.Log(Enum.Parse<LogLevel>(level.ToString()), "{Title}: {Message}", title, message);
        }
    }
}
