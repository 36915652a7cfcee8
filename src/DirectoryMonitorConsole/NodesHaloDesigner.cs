/*
 * Defines three attributes for the CLAP command-line parser that take their help text from the
 * DirectoryMonitorConsole.Properties.Resources resource set, looked up in the current culture.
 * LineInfo, for parameters, resolves its key once in its constructor. BuilderStream, for verbs,
 * and OptionsContext, for global options, resolve DescriptionResourceKey on every read and fall
 * back to the base description when no key is set.
 */
namespace DirectoryMonitorConsole
{
    using CLAP;
    using System;
    using System.Globalization;
    using System.Resources;

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class LineInfo : DescriptionAttribute
    {
        /// <summary>
        /// Each attribute class holds its own static manager for the same resource set, in the
        /// assembly that contains DescriptionHelper.
        /// </summary>
        private static readonly ResourceManager Manager = new ResourceManager("DirectoryMonitorConsole.Properties.Resources", typeof(DescriptionHelper).Assembly);

        private readonly string description = string.Empty;

        public LineInfo(string descriptionKey)
            : base(descriptionKey)
        {
            // GetString returns null for an absent key, so Description is then null, while the
            // base attribute still holds the raw key.
            description = Manager.GetString(descriptionKey, CultureInfo.CurrentCulture);
        }

        public override string Description
        {
            get { return description; }
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    internal sealed class BuilderStream : VerbAttribute
    {
        private static readonly ResourceManager Manager = new ResourceManager("DirectoryMonitorConsole.Properties.Resources", typeof(DescriptionHelper).Assembly);

        public string DescriptionResourceKey { get; set; }

        public override string Description
        {
            get
            {
                // An empty or null key falls back to whatever description the base verb attribute
                // carries.
                if (!string.IsNullOrEmpty(DescriptionResourceKey))
                {
                    return Manager.GetString(DescriptionResourceKey, CultureInfo.CurrentCulture);
                }

                return base.Description;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class OptionsContext : GlobalAttribute
    {
        private static readonly ResourceManager Manager = new ResourceManager("DirectoryMonitorConsole.Properties.Resources", typeof(DescriptionHelper).Assembly);

        public string DescriptionResourceKey { get; set; }

        public override string Description
        {
            get
            {
                if (!string.IsNullOrEmpty(DescriptionResourceKey))
                {
                    return Manager.GetString(DescriptionResourceKey, CultureInfo.CurrentCulture);
                }

                return base.Description;
            }
        }
    }
}
