namespace SyroNor.Core.Logging
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Writes log messages to the handlers of <see cref="LogEvent"/>.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Matches a placeholder such as {0} or {Name}.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{([^{}]+)\}");

        /// <summary>
        /// Raised for each message.
        /// </summary>
        public static event EventHandler<LogEventArgs> LogEvent;

        /// <summary>
        /// Logs information.
        /// </summary>
        /// <param name="message">The message template.</param>
        /// <param name="args">The values of its placeholders.</param>
        public static void Info(string message, params object[] args)
        {
            Write(LogLevel.Info, null, message, args);
        }

        /// <summary>
        /// Logs a warning.
        /// </summary>
        /// <param name="message">The message template.</param>
        /// <param name="args">The values of its placeholders.</param>
        public static void Warn(string message, params object[] args)
        {
            Write(LogLevel.Warn, null, message, args);
        }

        /// <summary>
        /// Logs a warning about an exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">The message template.</param>
        /// <param name="args">The values of its placeholders.</param>
        public static void Warn(Exception exception, string message, params object[] args)
        {
            Write(LogLevel.Warn, exception, message, args);
        }

        /// <summary>
        /// Logs an error.
        /// </summary>
        /// <param name="message">The message template.</param>
        /// <param name="args">The values of its placeholders.</param>
        public static void Error(string message, params object[] args)
        {
            Write(LogLevel.Error, null, message, args);
        }

        /// <summary>
        /// Logs an exception as an error.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">The message template.</param>
        /// <param name="args">The values of its placeholders.</param>
        public static void Error(Exception exception, string message, params object[] args)
        {
            Write(LogLevel.Error, exception, message, args);
        }

        /// <summary>
        /// Logs an error that stops the process.
        /// </summary>
        /// <param name="message">The message template.</param>
        /// <param name="args">The values of its placeholders.</param>
        public static void Fatal(string message, params object[] args)
        {
            Write(LogLevel.Fatal, null, message, args);
        }

        /// <summary>
        /// Logs an exception that stops the process.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">The message template.</param>
        /// <param name="args">The values of its placeholders.</param>
        public static void Fatal(Exception exception, string message, params object[] args)
        {
            Write(LogLevel.Fatal, exception, message, args);
        }

        /// <summary>
        /// Fills the placeholders with the arguments in order, adds the exception's message and
        /// raises <see cref="LogEvent"/>.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="exception">The exception, or <c>null</c>.</param>
        /// <param name="message">The message template.</param>
        /// <param name="args">The values of its placeholders.</param>
        private static void Write(LogLevel level, Exception exception, string message, object[] args)
        {
            var next = 0;

            // A numbered placeholder takes the argument at its number, a named one the next
            // argument; one without an argument stays as it is.
            var text = Placeholder.Replace(
                message ?? string.Empty,
                match =>
                {
                    int index;

                    if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out index))
                    {
                        index = next++;
                    }

                    return args != null && index < args.Length ? Convert.ToString(args[index], CultureInfo.CurrentCulture) : match.Value;
                });

            if (exception != null)
            {
                text += " " + exception.Message;
            }

            LogEvent?.Invoke(null, new LogEventArgs(level, text));
        }
    }
}
