/*
 * Makes a CLAP verb's description localizable. When DescriptionResourceKey is set, Description is
 * looked up in a shared resource table using CultureInfo.CurrentCulture on every read, so a
 * culture change shows on the next read. Without a key, the verb keeps the description given to
 * the base attribute. ResourceManager.GetString returns null for an unknown key.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Reflection;
using CLAP;

namespace DirectoryMonitorConsole
{
    /// <summary>
    /// Localized Verb description.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    internal sealed class BitmapAttribute : VerbAttribute
    {
        /// <summary>
        /// One ResourceManager is shared by all instances; its base name comes from
        /// FormResolver.DeployForm and its assembly from the type whose handle
        /// RegistryTable.DeployForm returns.
        /// </summary>
        private static readonly ResourceManager Manager = new ResourceManager(FormResolver.DeployForm(1446), Type.GetTypeFromHandle(RegistryTable.DeployForm()).Assembly);

        /// <summary>
        /// Gets or sets the string resource description key.
        /// </summary>
        public string DescriptionResourceKey { get; set; }

        /// <summary>
        /// Gets the description.
        /// </summary>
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
