/*
 * Stores user settings as indented JSON in app_settings.json next to the executable. Load returns
 * defaults when the file is missing or deserializes to null. Save overwrites the whole file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PelnoTia
{
    public class AppSettings
    {
        private static readonly string SettingsFile =
            Path.Combine(AppContext.BaseDirectory, "app_settings.json");

        private static readonly string DefaultLauncherFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), ".zalvenex");

        public string Nickname { get; set; } = "";
        public string Token { get; set; } = "";
        public string LauncherFolder { get; set; } = DefaultLauncherFolder;
        public int RamMb { get; set; } = 4096;
        public bool Fullscreen { get; set; }
        public bool AutoConnect { get; set; }

        public static AppSettings Load()
        {
            if (!File.Exists(SettingsFile))
                return new AppSettings();

            string json = File.ReadAllText(SettingsFile);
            // Properties missing from the JSON keep their initializer values, so a file without
            // RamMb still yields 4096; malformed JSON throws rather than falling back.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }

        public void Save()
        {
            string json = JsonSerializer.Serialize(this, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(SettingsFile, json);
        }

        public string GetLauncherFolderOrDefault()
        {
            // A blank or whitespace LauncherFolder, such as an empty string read from the file,
            // falls back to .zalvenex under ApplicationData.
            return string.IsNullOrWhiteSpace(LauncherFolder) ? DefaultLauncherFolder : LauncherFolder;
        }
    }
}
