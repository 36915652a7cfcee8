namespace SyroNor.DirectoryMonitor.Console
{
    using System;
    using System.Globalization;
    using System.Resources;
    using CLAP;

    /// <summary>
    /// Provides localised descriptions for the parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        /// <summary>
        /// Gets the localized description.
        /// </summary>
        /// <value>The description.</value>
        public override string Description
        {
            get
            {
                // The description is looked up once when the attribute is built, in the culture
                // current at that time.
                return description;
            }
        }

        /// <summary>
        /// Resource manager.
        /// </summary>
        private static readonly ResourceManager Manager = new System.Resources.ResourceManager(@"SyroNor.DirectoryMonitor.Console.Locale.Locale", typeof(Program).Assembly);

        /// <summary>
        /// The cached description.
        /// </summary>
        private readonly string description = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalizedDescriptionAttribute"/> class.
        /// </summary>
        /// <param name="resourceKey">The resource key.</param>
        public LocalizedDescriptionAttribute(string resourceKey)
            : base(resourceKey)
        {
            // The resource key goes to the base class as the plain description; a missing key
            // gives a null localized text.
            description = Manager.GetString(resourceKey, CultureInfo.CurrentCulture);
        }
    }
}
