/*
 * Loads and saves LauncherSettings as indented JSON in launcher_settings.json, inside the
 * application's base directory.
 */
using System;
using System.Text.Json;
using System.IO;
using PelnoTia.models;


namespace PelnoTia.services
{
    public static class SettingsService
    {
        private static readonly string SettingsFile =
            Path.Combine(AppContext.BaseDirectory, "launcher_settings.json");

        public static LauncherSettings Load()
        {
            // A missing file or a JSON null yields default settings; malformed JSON throws from
            // Deserialize.
            if (!File.Exists(SettingsFile))
                return new LauncherSettings();

            string json = File.ReadAllText(SettingsFile);
            return JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();
        }

        public static void Save(LauncherSettings settings)
        {
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // Overwrites the whole file on every save.
            File.WriteAllText(SettingsFile, json);
        }
    }
}
