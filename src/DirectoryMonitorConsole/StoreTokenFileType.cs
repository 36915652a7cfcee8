/*
 * Marks a CLAP global-parameter method whose help description may come from a resource string.
 * Each access to Description reads DescriptionResourceKey and looks it up for the current culture;
 * otherwise it returns the base GlobalAttribute description.
 */
using System;
using System.Globalization;
using System.Resources;
using CLAP;

namespace DirectoryMonitorConsole
    {
    /// <summary>
    /// Indicates method is to be used as a global parameter block-only enabling the whole object as an argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class StoreTokenFileType : GlobalAttribute
        {
        /// <summary>
        /// Uses the same base name and assembly as the other attributes here, so all of them read
        /// one set of resource strings.
        /// </summary>
        private static readonly ResourceManager Manager = new ResourceManager(ToolboxLoaderFileType.ExtractActivator(1446), Type.GetTypeFromHandle(TreeNodeContextFileType.ExtractActivator()).Assembly);

        public StoreTokenFileType()
            : base()
            {
            }

        public string DescriptionResourceKey
            {
            get;
            set;
            }

        public override string Description
            {
            get
                {
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                    {
                    return Manager.GetString(this.DescriptionResourceKey, CultureInfo.CurrentCulture);
                    }

                return base.Description;
                }
            }
        }
    }
