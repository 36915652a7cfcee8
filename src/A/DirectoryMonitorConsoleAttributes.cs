/*
 * Attributes for the CLAP command-line parser that take their help text from the Strings resource
 * set in the assembly holding DirectoryMonitorInstaller, using the current culture. The parameter
 * attribute looks up its text once in the constructor. The verb and global attributes look up
 * theirs on every read of Description and fall back to the base description when no key is set.
 */
namespace A
{
    using System.Globalization;
    using CLAP;
    using System;
    using System.Resources;

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private static readonly ResourceManager Manager = new ResourceManager("SyroNor.DirectoryMonitor.Resources.Strings", typeof(DirectoryMonitorInstaller).Assembly);
        private readonly string description = string.Empty;

        /// <summary>
        /// The base receives the key itself, but Description returns the looked-up text, which is
        /// null when the resource set has no such key.
        /// </summary>
        public LocalizedDescriptionAttribute(string resourceKey)
            : base(resourceKey)
        {
            this.description = Manager.GetString(resourceKey, CultureInfo.CurrentCulture);
        }

        public override string Description
        {
            get { return this.description; }
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    internal sealed class LocalizedVerbAttribute : VerbAttribute
    {
        private static readonly ResourceManager Manager = new ResourceManager("SyroNor.DirectoryMonitor.Resources.Strings", typeof(DirectoryMonitorInstaller).Assembly);
        public string DescriptionResourceKey { get; set; }

        public override string Description
        {
            get
            {
                // A null or empty key means the plain description from the base attribute is used.
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                {
                    return Manager.GetString(this.DescriptionResourceKey, CultureInfo.CurrentCulture);
                }

                return base.Description;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class LocalizedGlobalAttribute : GlobalAttribute
    {
        private static readonly ResourceManager Manager = new ResourceManager("SyroNor.DirectoryMonitor.Resources.Strings", typeof(DirectoryMonitorInstaller).Assembly);
        public string DescriptionResourceKey { get; set; }

        public override string Description
        {
            get
            {
                // Same rule as the verb attribute: a null or empty key falls back to the base
                // description.
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                {
                    return Manager.GetString(this.DescriptionResourceKey, CultureInfo.CurrentCulture);
                }

                return base.Description;
            }
        }
    }
}
