// Stand-in for the Unity engine: PlayerPrefs, a map of strings and ints kept in a JSON file, read on first use and
// written on Save().
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static string _filePath;
        private static Store _store;

        /// <summary>The file the prefs live in; by default beside the game's settings in the local application data.</summary>
        public static string FilePath
        {
            get => _filePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "DecipheringMaster",
                "PlayerPrefs.json");
            set
            {
                _filePath = value;
                _store = null;
            }
        }

        private static Store Prefs => _store ?? (_store = Read());

        public static string GetString(string key, string defaultValue) =>
            Prefs.Strings.TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetString(string key, string value)
        {
            DeleteKey(key);
            Prefs.Strings[key] = value;
        }

        public static int GetInt(string key, int defaultValue) =>
            Prefs.Ints.TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetInt(string key, int value)
        {
            DeleteKey(key);
            Prefs.Ints[key] = value;
        }

        public static void DeleteKey(string key)
        {
            Prefs.Strings.Remove(key);
            Prefs.Ints.Remove(key);
        }

        public static void Save()
        {
            if (_store == null)
            {
                return;
            }

            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(_store, Formatting.Indented));
        }

        private static Store Read()
        {
            try
            {
                var path = FilePath;
                var store = File.Exists(path) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) : null;
                return store ?? new Store();
            }
            catch (JsonException)
            {
                return new Store();
            }
        }

        private sealed class Store
        {
            public Dictionary<string, string> Strings = new Dictionary<string, string>();
            public Dictionary<string, int> Ints = new Dictionary<string, int>();
        }
    }
}
