namespace SyroNor.DirectoryMonitor.Console
{
    using System;
    using System.Globalization;
    using System.Resources;
    using CLAP;

    /// <summary>
    /// Provides a localized verb description attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    internal sealed class LocalizedVerbAttribute : VerbAttribute
    {
        /// <summary>
        /// Gets or sets the description resource key.
        /// </summary>
        public string DescriptionResourceKey { get; set; }

        /// <summary>
        /// Gets the localized description.
        /// </summary>
        /// <value>The description.</value>
        public override string Description
        {
            get
            {
                // Looked up on every read in the current culture; with no key set, the plain base
                // description is used.
                return !string.IsNullOrEmpty(DescriptionResourceKey) ? Manager.GetString(DescriptionResourceKey, CultureInfo.CurrentCulture) : base.Description;
            }
        }

        /// <summary>
        /// Resource manager.
        /// </summary>
        private static readonly ResourceManager Manager = new System.Resources.ResourceManager(@"SyroNor.DirectoryMonitor.Console.Locale.Locale", typeof(Program).Assembly);
    }
}
