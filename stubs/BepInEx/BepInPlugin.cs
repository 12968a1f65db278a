// Stands in for the loader's plug-in attribute (BepInEx.BepInPlugin): the GUID, name and version a plug-in class declares.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var version) ? version : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }
}
