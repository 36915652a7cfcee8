namespace SyroNor.Core.Logging
{
    using System;

    /// <summary>
    /// Carries one log message.
    /// </summary>
    public sealed class LogEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogEventArgs"/> class.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="message">The message.</param>
        public LogEventArgs(LogLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        /// <summary>
        /// Gets the level.
        /// </summary>
        public LogLevel Level { get; }

        /// <summary>
        /// Gets the message.
        /// </summary>
        public string Message { get; }
    }
}
