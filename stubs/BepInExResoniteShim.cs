/*
 * Stand-in for the mod loader's game shim: the attribute that names the plugin.
 */
using System;

namespace BepInExResoniteShim
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ResonitePlugin : Attribute
    {
        public string GUID { get; }

        public ResonitePlugin(string guid, string name, string version, string author, string url)
        {
            GUID = guid;
        }
    }
}
