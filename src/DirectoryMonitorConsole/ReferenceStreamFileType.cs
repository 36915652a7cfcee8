/*
 * Marks a CLAP verb whose help description can come from a resource string. When
 * DescriptionResourceKey is set, each read of Description looks the key up in the shared resource
 * table for the current culture; otherwise the base Description is used.
 */
using System;
using System.Globalization;
using System.Resources;
using CLAP;

namespace DirectoryMonitorConsole
    {
    /// <summary>
    /// Represents a valid verb for use with parsing a class or method.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    internal sealed class ReferenceStreamFileType : VerbAttribute
        {
        private static readonly ResourceManager Manager = new ResourceManager(ToolboxLoaderFileType.ExtractActivator(1446), Type.GetTypeFromHandle(TreeNodeContextFileType.ExtractActivator()).Assembly);

        public ReferenceStreamFileType()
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
                // A null or empty key falls back to the description set on the base VerbAttribute.
                if (!string.IsNullOrEmpty(this.DescriptionResourceKey))
                    {
                    return Manager.GetString(this.DescriptionResourceKey, CultureInfo.CurrentCulture);
                    }

                return base.Description;
                }
            }
        }
    }
