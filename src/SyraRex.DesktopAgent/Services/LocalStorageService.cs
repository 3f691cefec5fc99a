/*
 * Loads and saves LocalAgentConfig as indented JSON at a fixed per-user path. LoadConfig never
 * throws: a missing, unreadable or malformed file yields a fresh default config. SaveConfig
 * creates the folder first and then overwrites the whole file, and any error it hits reaches the
 * caller.
 */
using System;
using System.IO;
using System.Text.Json;
using SyraRex.DesktopAgent.Models;

namespace SyraRex.DesktopAgent.Services
{
    /// <summary>
    /// Keeps the agent's config as JSON beside its log, in LocalApplicationData/SyraRex/Agent.
    /// </summary>
    public static class LocalStorageService
    {
        /// <summary>
        /// Recomputed on every access from the current user's local application data folder.
        /// </summary>
        private static string ConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyraRex", "Agent", "config.json");

        public static LocalAgentConfig LoadConfig()
        {
            try
            {
                // The ?? covers a file whose whole content is the JSON literal null, which
                // deserializes without error to null.
                return JsonSerializer.Deserialize<LocalAgentConfig>(File.ReadAllText(ConfigPath)) ?? new LocalAgentConfig();
            }
            catch (Exception)
            {
                return new LocalAgentConfig();
            }
        }

        public static void SaveConfig(LocalAgentConfig config)
        {
            // The ! is sound because the combined path always has a parent folder. CreateDirectory
            // does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
