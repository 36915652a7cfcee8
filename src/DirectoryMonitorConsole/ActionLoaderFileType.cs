/*
 * Supplies a CLAP parameter description from the resource table shared by the console's
 * attributes. The text is looked up once, when the attribute is constructed, using the given key
 * and the current culture.
 */
using System;
using System.Globalization;
using System.Resources;
using CLAP;

namespace DirectoryMonitorConsole
    {
    /// <summary>
    /// Indicates the description of the parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class ActionLoaderFileType : DescriptionAttribute
        {
        private static readonly ResourceManager Manager = new ResourceManager(ToolboxLoaderFileType.ExtractActivator(1446), Type.GetTypeFromHandle(TreeNodeContextFileType.ExtractActivator()).Assembly);
        private readonly string description = string.Empty;

        public ActionLoaderFileType(string key)
            : base(key)
            {
            // The key is also passed to the base attribute. The current culture is read here, so a
            // later change of culture does not change the stored text.
            this.description = Manager.GetString(key, CultureInfo.CurrentCulture);
            }

        public override string Description
            {
            get
                {
                return this.description;
                }
            }
        }
    }
