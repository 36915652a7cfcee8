namespace A
{
    using System.Resources;
    using CLAP;

    /// <summary>
    /// Specifies a custom attribute. This custom created attribute using CLAP (Command Line Argument Parser)
    /// Library to load the resource to the description for the verb, positional argument, option (named argument
    /// or flags) as well as the help argument that allow to specify move than one verb and also specifies the method
    /// or action that it will be executed if the known verb is specified in the command line.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.All, AllowMultiple = false)]
    internal sealed class LocalizedVerbAttribute : CLAP.VerbAttribute
    {
        /// <summary>
        /// <see cref="ResourceManager" /> defiend at Resource Strings file.
        /// </summary>
        private static readonly ResourceManager Manager = new ResourceManager("SyroNor.DirectoryMonitor.Console.Resources.Strings", typeof(Constants).Assembly);

        /// <summary>
        /// Gets or sets the verb description.
        /// </summary>
        /// <value>
        /// The  verb description (help argument) resource key.
        /// </value>
        public string DescriptionResourceKey { get; set; }

        /// <summary>
        /// Gets the description of this command verb.
        /// </summary>
        public override string Description
        {
            get
            {
                // With no key set, the plain description given to CLAP is used. If the key is
                // missing from the resources, GetString returns null.
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                {
                    return Manager.GetString(this.DescriptionResourceKey, System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                    return base.Description;
                }
            }
        }
    }

    /// <summary>
    /// Specifies a custom attribute. This custom created attribute using CLAP (Command Line Argument Parser)
    /// Library to load the resource to the description for the verb, positional argument, option (named argument
    /// or flags) as well as the help argument that allow to specify move than one verb and also specifies the method
    /// or action that it will be executed if the known verb is specified in the command line.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class LocalizedGlobalAttribute : CLAP.GlobalAttribute
    {
        /// <summary>
        /// <see cref="ResourceManager" /> defiend at Resource Strings file.
        /// </summary>
        private static readonly ResourceManager Manager = new ResourceManager("SyroNor.DirectoryMonitor.Console.Resources.Strings", typeof(Constants).Assembly);

        /// <summary>
        /// Gets or sets the verb description.
        /// </summary>
        /// <value>
        /// The  verb description (help argument) resource key.
        /// </value>
        public string DescriptionResourceKey { get; set; }

        /// <summary>
        /// Gets the description of this command verb.
        /// </summary>
        public override string Description
        {
            get
            {
                // Same lookup rule as the verb attribute: a resource key when one is set,
                // otherwise the base description.
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                {
                    return Manager.GetString(this.DescriptionResourceKey, System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                    return base.Description;
                }
            }
        }
    }

    /// <summary>
    /// Specifies a custom attribute. This custom created attribute using CLAP (Command Line Argument Parser)
    /// Library to load the resource to the description for the verb, positional argument, option (named argument
    /// or flags) as well as the help argument that allow to specify move than one verb and also specifies the method
    /// or action that it will be executed if the known verb is specified in the command line.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class LocalizedDescriptionAttribute : CLAP.DescriptionAttribute
    {
        /// <summary>
        /// <see cref="ResourceManager" /> defiend at Resource Strings file.
        /// </summary>
        private static readonly ResourceManager Manager = new ResourceManager("SyroNor.DirectoryMonitor.Console.Resources.Strings", typeof(Constants).Assembly);

        /// <summary>
        /// Holds the argument description.
        /// </summary>
        private readonly string description = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalizedDescriptionAttribute" /> class.
        /// </summary>
        /// <param name="description">The description of this argument.</param>
        public LocalizedDescriptionAttribute(string description)
            : base(description)
        {
            // The lookup happens once, when the attribute is created, using the culture in effect
            // at that moment. A key missing from the resources gives a null description.
            this.description = Manager.GetString(description, System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Gets the parameter description.
        /// </summary>
        public override string Description
        {
            get
            {
                return this.description;
            }
        }
    }
}
