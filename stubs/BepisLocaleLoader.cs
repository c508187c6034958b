/*
 * Stand-in for the locale loader: locale keys on settings, and text for a key from the locale files
 * (JSON: localeCode, messages) in the locale/ folder beside the assemblies. A key with no text
 * stands for itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FrooxEngine;

namespace BepisLocaleLoader
{
    public class ConfigLocale
    {
        public ConfigLocale(string name, string description)
        {
        }
    }

    public static class LocaleHelper
    {
        private static readonly Dictionary<string, string> Messages = Load();

        private static Dictionary<string, string> Load()
        {
            var messages = new Dictionary<string, string>();
            var folder = Path.Combine(AppContext.BaseDirectory, "locale");
            if (!Directory.Exists(folder)) return messages;

            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                using var locale = JsonDocument.Parse(File.ReadAllText(file));
                foreach (var message in locale.RootElement.GetProperty("messages").EnumerateObject())
                    messages[message.Name] = message.Value.GetString();
            }
            return messages;
        }

        public static string T(this string key) => Messages.GetValueOrDefault(key, key);

        public static void SetLocalized(Sync<string> field, string key) => field.Value = key.T();
    }
}
