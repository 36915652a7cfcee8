/*
 * CLAP command-line attributes that take their help text from the assembly's resources rather than
 * literal strings. Each keeps its own static ResourceManager over the same resource base name in
 * Program's assembly. The parameter attribute resolves its text once, in its constructor. The verb
 * and global attributes resolve theirs each time Description is read, and fall back to the base
 * description when no key is set.
 */
using System;
using System.Linq;
using System.Text;
using CLAP;

namespace ConsoleHost
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Parameter, AllowMultiple = false)]
    sealed class ResourceDescriptionAttribute : CLAP.DescriptionAttribute
    {
        /// <summary>
        /// Starts empty and is replaced by the constructor's lookup.
        /// </summary>
        private readonly string description = string.Empty;

        /// <summary>
        /// Static, so one manager is created per attribute type and shared by all instances of that
        /// type.
        /// </summary>
        private static readonly global::System.Resources.ResourceManager Manager = new global::System.Resources.ResourceManager(250.Localize(), typeof(Program).Assembly);

        public override string Description
        {
            get
            {
                return this.description;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceDescriptionAttribute"/> class with the option descripiton resource lookup key.
        /// <param name="value">resource lookup key of the option's descripiton</param>
        /// </summary>
        public ResourceDescriptionAttribute(string value) : base(value)
        {
            // The lookup uses the culture current at construction, so later culture changes do not
            // affect this instance's text.
            this.description = global::System.Convert.ToString(Manager.GetString(value, global::System.Globalization.CultureInfo.CurrentCulture));
        }
    }

    [global::System.AttributeUsage(global::System.AttributeTargets.All, AllowMultiple = false)]
    sealed class ResourceVerbAttribute : CLAP.VerbAttribute
    {
        private static readonly global::System.Resources.ResourceManager Manager = new global::System.Resources.ResourceManager(250.Localize(), typeof(Program).Assembly);

        /// <summary>
        /// Optional; when it is null or empty, the base description is returned instead.
        /// </summary>
        public string DescriptionResourceKey { get; set; }

        public override string Description
        {
            get
            {
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                {
                    // Looked up on every read using the culture current at that moment.
                    return Manager.GetString(this.DescriptionResourceKey, global::System.Globalization.CultureInfo.CurrentCulture);
                }

                return base.Description;
            }
        }
    }

    [global::System.AttributeUsage(global::System.AttributeTargets.Method, AllowMultiple = false)]
    sealed class ResourceGlobalAttribute : CLAP.GlobalAttribute
    {
        private static readonly global::System.Resources.ResourceManager Manager = new global::System.Resources.ResourceManager(250.Localize(), typeof(Program).Assembly);

        /// <summary>
        /// Same rule as the verb attribute: null or empty falls back to the base description.
        /// </summary>
        public string DescriptionResourceKey { get; set; }

        public override string Description
        {
            get
            {
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                {
                    return Manager.GetString(this.DescriptionResourceKey, global::System.Globalization.CultureInfo.CurrentCulture);
                }

                return base.Description;
            }
        }        
    }
}
