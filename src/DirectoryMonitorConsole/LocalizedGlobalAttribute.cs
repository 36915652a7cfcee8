/*
 * Marks a method as a CLAP global option whose help description can come from the console's
 * resource file instead of a literal.
 */
using System;
using CLAP;

namespace DirectoryMonitorConsole
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class LocalizedGlobalAttribute : GlobalAttribute
    {
        public LocalizedGlobalAttribute()
        {
        }

        private static readonly System.Resources.ResourceManager Manager = new System.Resources.ResourceManager("DirectoryMonitorConsole.DirectoryMonitorConsoleResources", typeof(LocalizedGlobalAttribute).Assembly);

        public string DescriptionResourceKey { get; set; }

        /// <summary>
        /// With DescriptionResourceKey set, the text is looked up in the current culture on every
        /// read; otherwise the base description is returned.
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
