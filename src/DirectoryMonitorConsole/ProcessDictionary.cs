/*
 * Localizes a CLAP parameter's description. The resource key passed to the constructor is also
 * handed to the base attribute, and the text is looked up once, in the culture current when the
 * attribute is constructed, then returned unchanged.
 */
using System;
using CLAP;
using System.Resources;
using System.Globalization;
using System.Reflection;

namespace DirectoryMonitorConsole
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class ProcessDictionary : DescriptionAttribute
    {
        private readonly string description = string.Empty;
        public ProcessDictionary(string descriptionResourceKey)
            : base(descriptionResourceKey)
        {
            description = Manager.GetString(descriptionResourceKey, CultureInfo.CurrentCulture);
        }
        /// <summary>
        /// Declared after the constructor, but as a static field it is initialized before any
        /// instance is built, so the constructor can use it.
        /// </summary>
        private static readonly ResourceManager Manager = new ResourceManager(FormResolver.DeployForm(1446), Type.GetTypeFromHandle(RegistryTable.DeployForm()).Assembly);
        public override string Description
        {
            get
            {
                return description;
            }
        }
    }
}
