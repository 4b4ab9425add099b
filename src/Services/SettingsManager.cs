/*
 * Loads and saves per-user settings as indented JSON in a FileRelay folder under the roaming
 * application data folder. One cached instance is shared by all callers under a lock. Load reads
 * the file once and falls back to defaults when it is missing or unreadable. ServerUrl and
 * MasterKey always come from the application configuration. Save replaces the cache and writes the
 * file, ignoring write errors.
 */
using System;
using System.Configuration;
using System.IO;
using FileRelay.Client.Models;
using Newtonsoft.Json;

namespace FileRelay.Client.Services
{
    public static class SettingsManager
    {
        private static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FileRelay");

        private static readonly string SettingsFile = Path.Combine(SettingsDirectory, "settings.json");

        private static readonly object SyncRoot = new object();
        private static Settings _cached;

        public static Settings Load()
        {
            lock (SyncRoot)
            {
                // After the first Load the file is not read again, so later changes on disk are
                // not seen by this process.
                if (_cached != null)
                {
                    return _cached;
                }

                Settings loaded = null;

                try
                {
                    if (File.Exists(SettingsFile))
                    {
                        string json = File.ReadAllText(SettingsFile);
                        // A file holding only "null" also yields null and falls through to
                        // defaults.
                        loaded = JsonConvert.DeserializeObject<Settings>(json);
                    }
                }
                catch
                {
                    loaded = null;
                }

                if (loaded == null)
                {
                    loaded = new Settings();
                }

                // Both values come from app config on every load, overriding anything the JSON
                // held. With no Server.Url key, the localhost URL is used.
                loaded.ServerUrl = ConfigurationManager.AppSettings["Server.Url"] ?? "https://localhost/FileRelay/";
                loaded.MasterKey = ConfigurationManager.AppSettings["Server.MasterKey"] ?? string.Empty;

                // Both lists are made non-null here, so callers can add to them without checks.
                if (loaded.RecentDestinationFolders == null)
                {
                    loaded.RecentDestinationFolders = new System.Collections.Generic.List<string>();
                }

                if (loaded.RecentServices == null)
                {
                    loaded.RecentServices = new System.Collections.Generic.List<string>();
                }

                _cached = loaded;
                return loaded;
            }
        }

        public static void Save(Settings settings)
        {
            if (settings == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                // The cache is updated before writing, so later Load calls in this process return
                // these settings even if the write fails.
                _cached = settings;

                try
                {
                    Directory.CreateDirectory(SettingsDirectory);
                    string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                    File.WriteAllText(SettingsFile, json);
                }
                catch (Exception)
                {
                    // persistence best-effort
                }
            }
        }
    }
}
