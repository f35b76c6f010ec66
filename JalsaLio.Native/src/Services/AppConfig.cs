/*
 * Holds user settings and keeps them as indented JSON in the roaming application-data folder. Load
 * tries the main file and then its .bak copy, falling back to defaults. Save writes a temp file,
 * copies the current file to .bak and then moves the temp file into place. Neither method throws:
 * failures are logged, and Load still returns a usable object.
 */
using System;
using System.IO;
using System.Text.Json;

namespace JalsaLio.Native.Services
{
    internal sealed class AppConfig
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        public static string DefaultStoragePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "JalsaLio");

        public static string ConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JalsaLio Desktop",
            "config.json");

        /// <summary>
        /// Properties absent from the JSON keep these initializer values, because deserialization
        /// constructs the object first and sets only the keys it finds.
        /// </summary>
        public string StoragePath { get; set; } = DefaultStoragePath;
        public string CaptureSubfolder { get; set; } = "";
        public bool StayInTray { get; set; }
        public bool IsDarkMode { get; set; }
        public bool IsWindowMaximized { get; set; }
        public double? WindowLeft { get; set; }
        public double? WindowTop { get; set; }
        public double? WindowWidth { get; set; }
        public double? WindowHeight { get; set; }

        public static AppConfig Load()
        {
            var backupPath = ConfigPath + ".bak";
            foreach (var path in new[] { ConfigPath, backupPath })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var json = File.ReadAllText(path);
                    if (string.IsNullOrWhiteSpace(json)) continue;
                    
                    // A file holding just null deserializes to null and falls through to the
                    // backup. A malformed file throws, is logged, and the backup is tried next.
                    var config = JsonSerializer.Deserialize<AppConfig>(json);
                    if (config is not null)
                    {
                        return config;
                    }
                }
                catch (Exception ex)
                {
                    NativeAppLogger.Write($"Failed to read config from '{path}'", ex);
                }
            }
            return new AppConfig();
        }

        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(ConfigPath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var json = JsonSerializer.Serialize(this, JsonOptions);
                var tempPath = ConfigPath + ".tmp";
                var backupPath = ConfigPath + ".bak";

                File.WriteAllText(tempPath, json);
                // Copying the old file before the move leaves .bak holding the previous saved
                // settings; a failed copy is ignored so that the save still completes.
                if (File.Exists(ConfigPath))
                {
                    try { File.Copy(ConfigPath, backupPath, overwrite: true); } catch { }
                }
                // Because the file is replaced by a move rather than written in place, an
                // interrupted write leaves only the temp file incomplete.
                File.Move(tempPath, ConfigPath, overwrite: true);
            }
            catch (Exception ex)
            {
                NativeAppLogger.Write("Failed to save application configuration", ex);
            }
        }
    }
}
