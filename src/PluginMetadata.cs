/*
 * Keeps the plugin's identity as public constants on a static class, so any code reads them
 * without an instance, fixed at compile time.
 */

namespace ContactSorter;

public static class PluginMetadata
{
    /// <summary>
    /// Written in reverse-domain form, unlike the plain display name below.
    /// </summary>
    public const string GUID = "dev.galdatix.contactsorter";
    public const string NAME = "ContactSorter";
    public const string VERSION = "1.4.0";
    public const string AUTHORS = "GaldaTix";
    public const string REPOSITORY_URL = "https://github.com/galdatix/ContactSorter";
}
