namespace SyroNor.Core.Logging
{
    /// <summary>
    /// The severity of a log message.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>Tracing detail.</summary>
        Verbose,

        /// <summary>Debugging detail.</summary>
        Debug,

        /// <summary>Information.</summary>
        Info,

        /// <summary>A warning.</summary>
        Warn,

        /// <summary>An error.</summary>
        Error,

        /// <summary>An error that stops the process.</summary>
        Fatal
    }
}
