using System;
using System.ComponentModel;

namespace DirectoryMonitorConsole
{
    /// <summary>
    /// Provides a programmer-friendly shorthand for the long name DescriptionAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class LocalizedDescriptionAttribute : CLAP.DescriptionAttribute
    {
        /// <param name="descriptionKey">The text of this property's description.</param>
        public LocalizedDescriptionAttribute(string descriptionKey) : base(descriptionKey)
        {
            description = Manager.GetString(descriptionKey, System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Declared after the constructor, but static fields are initialised before any instance
        /// constructor runs.
        /// </summary>
        private static readonly System.Resources.ResourceManager Manager = new System.Resources.ResourceManager("DirectoryMonitorConsole.DirectoryMonitorConsoleResources", typeof(LocalizedDescriptionAttribute).Assembly);

        private readonly string description = string.Empty;

        /// <summary>
        /// Gets the description stored in this attribute.
        /// </summary>
        public override string Description
        {
            get
            {
                return description;
            }
        }
    }
}
