// Stands in for the migration plugin's LegacySecureStorage: the secure store an older version of the app kept, here
// the JSON object of strings in "legacy-securestorage.json" in the device's data folder (the host seeds it; no file
// means an empty store). Values are read and removed, never written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Plugin.Maui.FormsMigration
{
    public static class LegacySecureStorage
    {
        public const string FileName = "legacy-securestorage.json";
        static readonly object gate = new object();

        /// <summary>The legacy file of the booted device.</summary>
        public static string FilePath
            => Path.Combine((AndroidHost.Device.Current ?? throw new InvalidOperationException("The Android device is not booted.")).Settings.DataFolder, FileName);

        /// <summary>The key's value, or null when the store does not hold it.</summary>
        public static Task<string> GetAsync(string key)
        {
            lock (gate) return Task.FromResult(Load().TryGetValue(key ?? throw new ArgumentNullException(nameof(key)), out string value) ? value : null);
        }

        /// <summary>Removes the key; false when the store did not hold it.</summary>
        public static bool Remove(string key)
        {
            lock (gate)
            {
                var values = Load();
                if (!values.Remove(key ?? throw new ArgumentNullException(nameof(key)))) return false;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                return true;
            }
        }

        static Dictionary<string, string> Load()
            => File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
    }
}
