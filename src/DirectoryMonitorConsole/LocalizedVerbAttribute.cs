/*
 * Marks a CLAP verb whose help description can be read from the console's resource file by key,
 * falling back to the base description.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;

namespace DirectoryMonitorConsole
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    internal sealed class LocalizedVerbAttribute : CLAP.VerbAttribute
    {
        public LocalizedVerbAttribute()
        {
        }

        private static readonly System.Resources.ResourceManager Manager = new System.Resources.ResourceManager("DirectoryMonitorConsole.DirectoryMonitorConsoleResources", typeof(LocalizedVerbAttribute).Assembly);

        public string DescriptionResourceKey { get; set; }

        /// <summary>
        /// Resolved on every read in the current culture; a null or empty key keeps the base
        /// description, and a key absent from the resources yields null.
        /// </summary>
        public override string Description
        {
            get
            {
                if (!string.IsNullOrEmpty(DescriptionResourceKey))
                {
                    return Manager.GetString(DescriptionResourceKey, System.Globalization.CultureInfo.CurrentCulture);
                }
                return base.Description;
            }
        }
    }
}
