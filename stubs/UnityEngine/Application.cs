// Stand-in for Unity's Application, Debug, PlayerPrefs and JsonUtility.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// This stub always gives "1.0", where Unity returns the version set for the build.
        /// </summary>
        public static string version => "1.0";

        // Nothing closes here: the host sees Host.QuitAsked and stops.
        public static void Quit() => Host.QuitAsked = true;

        // The folder named by STRATUM_DATA, else one under the user's home.
        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("STRATUM_DATA");
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".stratum");
                Directory.CreateDirectory(p);
                return p;
            }
        }
    }

    // The log goes to standard error, as Unity's goes to its log file, and leaves standard output to the host.
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        internal static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    // Kept in memory and written through to prefs.json in persistentDataPath; each value carries its kind.
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _prefs;

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        static Dictionary<string, string> Prefs => _prefs ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        internal static void Forget() => _prefs = null;

        static string Get(string key, char kind) => Prefs.TryGetValue(key, out var v) && v[0] == kind ? v.Substring(2) : null;

        static void Set(string key, char kind, string value)
        {
            Prefs[key] = kind + ":" + value;
            // Every set rewrites the whole file here, where Unity keeps changes in memory until
            // Save or quit.
            Save();
        }

        public static int GetInt(string key, int defaultValue) => Get(key, 'i') is string v ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Get(key, 'f') is string v ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static string GetString(string key, string defaultValue) => Get(key, 's') ?? defaultValue;
        public static void SetInt(string key, int value) => Set(key, 'i', value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, 'f', value.ToString(CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, 's', value);
        public static bool HasKey(string key) => Prefs.ContainsKey(key);
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Prefs, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Compact = Options(false), Pretty = Options(true);

        static JsonSerializerOptions Options(bool indented) => new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = indented,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };

        // Unity writes public fields only, and leaves out those marked [NonSerialized].
        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            // Private fields are dropped too, even ones Unity would write because they carry
            // [SerializeField].
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (info.Properties[i].AttributeProvider is not FieldInfo f || f.IsDefined(typeof(NonSerializedAttribute))) info.Properties.RemoveAt(i);
        }

        public static string ToJson(object obj, bool prettyPrint) => JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Compact);
    }
}
