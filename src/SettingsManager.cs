using System;
using System.IO;
using System.Text.Json;

namespace MosaicOverlayTool
{
    /// <summary>
    /// Keeps the layout as JSON in the user's application-data folder, in a folder of the
    /// program's own.
    /// </summary>
    public static class SettingsManager
    {
        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MosaicOverlayTool",
            "settings.json");

        /// <summary>
        /// A missing, unreadable or damaged file gives empty settings, so the program still starts.
        /// </summary>
        public static AppSettings Load()
        {
            string path = SettingsPath;
            try
            {
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
                }
            }
            catch (Exception)
            {
                // A damaged file is ignored.
            }
            return new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            string path = SettingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings));
        }
    }
}
