// Stand-in for the Unity engine's PlayerPrefs, JsonUtility, Debug, SystemInfo and HideInInspector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        // The stand-in's own build configuration.
        public static bool isDebugBuild
        {
#if DEBUG
            get { return true; }
#else
            get { return false; }
#endif
        }
    }

    public enum DeviceType
    {
        Desktop
    }

    public static class SystemInfo
    {
        public static string deviceModel
        {
            get { return RuntimeInformation.OSArchitecture.ToString(); }
        }

        public static DeviceType deviceType
        {
            get { return DeviceType.Desktop; }
        }

        public static string operatingSystem
        {
            get { return RuntimeInformation.OSDescription; }
        }

        public static string deviceName
        {
            get { return Environment.MachineName; }
        }
    }

    // Kept in a file under Application.persistentDataPath, so they survive a restart.
    public static class PlayerPrefs
    {
        class Store
        {
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
        }

        static Store s_store;

        static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }
        }

        static Store Prefs
        {
            get
            {
                if (s_store == null)
                {
                    s_store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : new Store();
                }
                return s_store;
            }
        }

        public static string GetString(string key, string defaultValue)
        {
            return Prefs.strings.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Prefs.ints.Remove(key);
            Prefs.strings[key] = value;
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Prefs.ints.TryGetValue(key, out int value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Prefs.strings.Remove(key);
            Prefs.ints[key] = value;
        }

        public static void DeleteKey(string key)
        {
            Prefs.strings.Remove(key);
            Prefs.ints.Remove(key);
        }

        public static void Save()
        {
            if (s_store != null)
            {
                File.WriteAllText(FilePath, JsonSerializer.Serialize(s_store));
            }
        }

        // At quit: saved, and read from the file again at the next launch.
        internal static void Close()
        {
            Save();
            s_store = null;
        }
    }

    // Public fields only, over System.Text.Json.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string ToJson(object obj)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), s_options);
        }

        // No constructor runs, so the fields that the JSON lacks keep their type defaults.
        public static T FromJson<T>(string json)
        {
            object obj = RuntimeHelpers.GetUninitializedObject(typeof(T));
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (doc.RootElement.TryGetProperty(field.Name, out JsonElement value))
                    {
                        field.SetValue(obj, value.Deserialize(field.FieldType, s_options));
                    }
                }
            }
            return (T)obj;
        }
    }
}
