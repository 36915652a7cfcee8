using System;
using System.Globalization;
using System.Linq;
using CLAP;

namespace SyroNor.DirectoryMonitor
{
    /// <summary>
    /// Localizes written descriptions.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class DescriptionAttribute : CLAP.DescriptionAttribute
    {
        /// <summary>
        /// The description is resolved once, in the culture current when the attribute is created.
        /// </summary>
        private readonly string description = String.Empty;

        /// <summary>
        /// Every attribute class reads the same MonitorStrings resource, resolved from the assembly
        /// that holds these attributes.
        /// </summary>
        private static readonly System.Resources.ResourceManager Manager =
            new System.Resources.ResourceManager(
                "SyroNor.DirectoryMonitor.DirectoryMonitorConsole.MonitorStrings",
                typeof(DescriptionAttribute).Assembly);

        /// <summary>
        /// Overrides the default constructor.
        /// </summary>
        /// <param name="resourceKey">The resource key.</param>
        public DescriptionAttribute(string resourceKey)
            : base(resourceKey)
        {
            // When the key is not in the resource, GetString returns null and that becomes the
            // description.
            this.description = DescriptionAttribute.Manager.GetString(resourceKey, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Gets the localized description.
        /// </summary>
        public override string Description
        {
            get
            {
                return this.description;
            }
        }
    }

    /// <summary>
    /// Allows localization of the verb attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    internal sealed class VerbAttribute : CLAP.VerbAttribute
    {
        private static readonly System.Resources.ResourceManager Manager =
            new System.Resources.ResourceManager(
                "SyroNor.DirectoryMonitor.DirectoryMonitorConsole.MonitorStrings",
                typeof(VerbAttribute).Assembly);

        /// <summary>
        /// Initializes a new instance of the <see cref="VerbAttribute"/> class.
        /// </summary>
        public VerbAttribute() : base()
        {
            // No work done.
        }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        /// <value>The description resource key.</value>
        public string DescriptionResourceKey
        {
            get;
            set;
        }

        /// <summary>
        /// Gets Description.
        /// </summary>
        public override string Description
        {
            get
            {
                // With no resource key, CLAP's own Description is used; a key looks up the
                // resource in the current culture on every read.
                if (!string.IsNullOrEmpty(DescriptionResourceKey))
                {
                    return Manager.GetString(this.DescriptionResourceKey, CultureInfo.CurrentCulture);
                }

                return base.Description;
            }
        }
    }

    /// <summary>
    /// Allows localization of the global attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class GlobalAttribute : CLAP.GlobalAttribute
    {
        private static readonly System.Resources.ResourceManager Manager =
            new System.Resources.ResourceManager(
                "SyroNor.DirectoryMonitor.DirectoryMonitorConsole.MonitorStrings", 
                typeof(GlobalAttribute).Assembly);

        /// <summary>
        /// Initializes a new instance of the <see cref="GlobalAttribute" /> class.
        /// </summary>
        public GlobalAttribute()
            : base()
        {
            // No work done.
        }

        /// <summary>
        /// Gets or sets Resource key for description.
        /// </summary>
        /// <value>The resource key.</value>
        public string DescriptionResourceKey
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the localized description.
        /// </summary>
        public override string Description
        {
            get
            {
                // Same rule as the verb attribute: an empty key falls back to the base
                // description.
                if (!string.IsNullOrEmpty(DescriptionResourceKey))
                {
                    return Manager.GetString(DescriptionResourceKey, CultureInfo.CurrentCulture);
                }

                return base.Description;
            }
        }
    }
}
