/*
 * Attribute types for the CLAP command-line parser whose Description text is looked up in the
 * A.Resources resource set using the current culture. LocalizedDescriptionAttribute resolves its
 * text once, in the constructor, treating its argument as the resource key; the verb and global
 * attributes look up DescriptionResourceKey on every read and fall back to the base description
 * when the key is null or empty. Each type keeps its own static ResourceManager over the same
 * resources.
 */
using System;
using System.Resources;
using CLAP;

namespace A
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class LocalizedDescriptionAttribute : CLAP.DescriptionAttribute
    {
        /// <summary>
        /// The resource manager.
        /// </summary>
        private static readonly ResourceManager Manager =
            new ResourceManager("A.Resources", typeof(Resources).Assembly);

        private readonly string description = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalizedDescriptionAttribute" /> class.
        /// </summary>
        /// <param name="description">The description.</param>
        public LocalizedDescriptionAttribute(string description) : base(description)
        {
            // The argument is both the base description and the resource key;
            // ResourceManager.GetString returns null for a key that does not exist, and that null
            // becomes Description.
            this.description = Manager.GetString(description, System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Gets a description associated with this instance.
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
    /// Unlike the other two attributes, this one may be applied to any target.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    internal sealed class LocalizedVerbAttribute : CLAP.VerbAttribute
    {
        /// <summary>
        /// The resource manager.
        /// </summary>
        private static readonly ResourceManager Manager =
            new ResourceManager("A.Resources", typeof(Resources).Assembly);

        public string DescriptionResourceKey { get; set; }

        /// <summary>
        /// Gets a description associated with this instance.
        /// </summary>
        public override string Description
        {
            get
            {
                // A non-empty key takes precedence over any description set on the base verb
                // attribute.
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                    return Manager.GetString(this.DescriptionResourceKey, System.Globalization.CultureInfo.CurrentCulture);

                return base.Description;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class LocalizedGlobalAttribute : CLAP.GlobalAttribute
    {
        private static readonly ResourceManager Manager = new ResourceManager("A.Resources", typeof(Resources).Assembly);

        public string DescriptionResourceKey { get; set; }
        public override string Description
        {
            get
            {
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                    return Manager.GetString(this.DescriptionResourceKey, System.Globalization.CultureInfo.CurrentCulture);

                return base.Description;
            }
        }
    }
}
