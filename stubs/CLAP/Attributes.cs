// Stand-in for the CLAP command-line parser library, which no package registry serves: only the
// members this program calls, written from its callers.
namespace CLAP
{
    using System;

    /// <summary>
    /// Marks a static method as a verb: the first command-line argument names it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class VerbAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the description shown in the help text.
        /// </summary>
        public virtual string Description { get; set; }
    }

    /// <summary>
    /// Marks a static method as a global option.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class GlobalAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the description shown in the help text.
        /// </summary>
        public virtual string Description { get; set; }
    }

    /// <summary>
    /// Describes a verb parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public class DescriptionAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DescriptionAttribute"/> class.
        /// </summary>
        /// <param name="description">The description.</param>
        public DescriptionAttribute(string description)
        {
            Description = description;
        }

        /// <summary>
        /// Gets the description shown in the help text.
        /// </summary>
        public virtual string Description { get; }
    }

    /// <summary>
    /// Marks the handler called with the help text when there are no arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EmptyAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the handler called with the help text for -?.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class HelpAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the handler called with the help text for an unknown verb.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ErrorAttribute : Attribute
    {
    }
}
