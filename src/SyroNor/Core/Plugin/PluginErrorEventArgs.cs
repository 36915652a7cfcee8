namespace SyroNor.Core.Plugin
{
    using System;

    /// <summary>
    /// Carries an error that a monitor reported.
    /// </summary>
    public class PluginErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PluginErrorEventArgs"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        public PluginErrorEventArgs(Exception error)
        {
            Error = error;
        }

        /// <summary>
        /// Gets the error.
        /// </summary>
        public Exception Error { get; }
    }
}
