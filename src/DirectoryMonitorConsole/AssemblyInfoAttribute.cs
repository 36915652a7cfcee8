/*
 * An attribute whose constructor takes a string and keeps nothing from it.
 */
using System;

namespace DirectoryMonitorConsole
    {
    internal class AssemblyInfoAttribute : Attribute
        {
        public AssemblyInfoAttribute(string str)
            {
            }
        }
    }
