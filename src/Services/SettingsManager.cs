/*
 * Keeps the user's settings in a JSON file and writes the whole file again after each change.
 * Instance is loaded on first use. Each property setter updates the in-memory SettingsData and
 * then calls Save, so setting three values writes the file three times. Read and write failures
 * are only logged, so the program carries on with defaults or unsaved values.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ZalraTor.Services
{
    /// <summary>
    /// The user's settings, kept in settings.json in the application-data folder, ZalraTor/.
    /// Loaded once; every change is saved at once.
    /// </summary>
    public class SettingsManager
    {
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// Holds the defaults until Load replaces it with the file's contents.
        /// </summary>
        private SettingsData _data = new SettingsData();

        public static SettingsManager Instance { get; } = Load();

        /// <summary>
        /// On Linux, .NET maps ApplicationData to $XDG_CONFIG_HOME or ~/.config.
        /// </summary>
        internal static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalraTor", "settings.json");

        public int FontSize { get => _data.FontSize; set { _data.FontSize = value; Save(); } }
        public string SourceLanguageCode { get => _data.SourceLanguageCode; set { _data.SourceLanguageCode = value; Save(); } }
        public string TargetLanguageCode { get => _data.TargetLanguageCode; set { _data.TargetLanguageCode = value; Save(); } }
        public bool EnableDoubleClickLookup { get => _data.EnableDoubleClickLookup; set { _data.EnableDoubleClickLookup = value; Save(); } }
        public bool RememberWindowPosition { get => _data.RememberWindowPosition; set { _data.RememberWindowPosition = value; Save(); } }
        public int WindowX { get => _data.WindowX; set { _data.WindowX = value; Save(); } }
        public int WindowY { get => _data.WindowY; set { _data.WindowY = value; Save(); } }
        public int WindowWidth { get => _data.WindowWidth; set { _data.WindowWidth = value; Save(); } }
        public int WindowHeight { get => _data.WindowHeight; set { _data.WindowHeight = value; Save(); } }
        public string InterfaceLanguage { get => _data.InterfaceLanguage; set { _data.InterfaceLanguage = value; Save(); } }
        public string DictionaryApiUrl { get => _data.DictionaryApiUrl; set { _data.DictionaryApiUrl = value; Save(); } }

        /// <summary>
        /// Reads settings.json; a missing or unreadable file gives the defaults.
        /// </summary>
        internal static SettingsManager Load()
        {
            var manager = new SettingsManager();
            try
            {
                // Keys missing from the file keep SettingsData's initializer values, and a file
                // holding JSON null keeps all the defaults. No options are passed here, so the key
                // names must match the property names including case.
                manager._data = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(SettingsPath)) ?? manager._data;
            }
            catch (Exception ex)
            {
                // A missing file, bad JSON or a mismatched type all end up here and leave the
                // defaults.
                Console.WriteLine($"⚠️ Using default settings: {ex.Message}");
            }
            return manager;
        }

        private void Save()
        {
            try
            {
                // The folder is created on every save, so the first change also creates it when it
                // is missing.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_data, _jsonOptions));
            }
            catch (Exception ex)
            {
                // After a failed write the new value exists only in memory and is gone at the next
                // start.
                Console.WriteLine($"⚠️ Could not save settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Its property names are the JSON keys of the file.
        /// </summary>
        private class SettingsData
        {
            public int FontSize { get; set; } = 15;
            public string SourceLanguageCode { get; set; } = "en";
            public string TargetLanguageCode { get; set; } = "tk";
            public bool EnableDoubleClickLookup { get; set; }
            public bool RememberWindowPosition { get; set; } = true;
            public int WindowX { get; set; } = -1;
            public int WindowY { get; set; } = -1;
            public int WindowWidth { get; set; } = 650;
            public int WindowHeight { get; set; } = 550;
            public string InterfaceLanguage { get; set; } = "en";
            public string DictionaryApiUrl { get; set; } = "http://localhost:5057/api/search";
        }
    }
}
