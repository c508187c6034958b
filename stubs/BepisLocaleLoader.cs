/*
 * Stand-in for the locale loader: locale keys on settings and text for a key. Until locale files are
 * loaded, a key stands for itself.
 */
using FrooxEngine;

namespace BepisLocaleLoader
{
    public class ConfigLocale
    {
        public string Name { get; }
        public string Description { get; }

        public ConfigLocale(string name, string description)
        {
            Name = name;
            Description = description;
        }
    }

    public static class LocaleHelper
    {
        public static string T(this string key) => key;

        public static void SetLocalized(Sync<string> field, string key) => field.Value = key.T();
    }
}
