// Stands in for the Unity engine's Application, Debug, Resources, PlayerPrefs and JsonUtility.
// A plain stand-in: files come from the repo's Assets folder and the persistent data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        /// <summary>GAMEFORAI_DATA_PATH when set, else ~/.local/share/GameForAI; the folder is created.</summary>
        public static string persistentDataPath
        {
            get
            {
                // Unity builds this path from the company and product names; here it comes from
                // the environment or a fixed folder.
                var path = Environment.GetEnvironmentVariable("GAMEFORAI_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "GameForAI");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>The repo's Assets folder: the first folder above the program's that holds one.</summary>
        public static string dataPath
        {
            get
            {
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    var assets = Path.Combine(dir.FullName, "Assets");
                    if (Directory.Exists(assets)) return assets;
                }
                return Path.Combine(Directory.GetCurrentDirectory(), "Assets");
            }
        }

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// Fixed true here; in Unity it is false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>
        /// Only the three desktop player values exist here, while the Unity editor reports its own
        /// editor platforms instead.
        /// </summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>Prints the URL; EngineHost.LastOpenedUrl keeps it.</summary>
        public static void OpenURL(string url)
        {
            // Nothing is opened here, whereas Unity opens the URL with the system's default
            // handler.
            EngineHost.LastOpenedUrl = url;
            Console.WriteLine($"OpenURL: {url}");
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string message, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null) return;
            string stackTrace = type == LogType.Error || type == LogType.Exception ? Environment.StackTrace : "";
            handlers(message, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log, Console.Out);
        public static void LogWarning(object message) => Write(message, LogType.Warning, Console.Out);
        public static void LogError(object message) => Write(message, LogType.Error, Console.Error);

        private static void Write(object message, LogType type, TextWriter writer)
        {
            var text = message?.ToString() ?? "Null";
            writer.WriteLine(text);
            Application.RaiseLog(text, type);
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        private static readonly Dictionary<Type, string[]> _extensions = new Dictionary<Type, string[]>
        {
            { typeof(TextAsset), new[] { ".txt", ".csv", ".json" } },
            { typeof(Sprite), new[] { ".png", ".jpg", ".jpeg" } },
            { typeof(AudioClip), new[] { ".wav", ".ogg", ".mp3" } },
            { typeof(TMPro.TMP_FontAsset), null }
        };

        /// <summary>Assets/Resources/&lt;path&gt;.&lt;ext&gt; as the asked type, or null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            lock (cache)
            {
                if (cache.TryGetValue((path, typeof(T)), out var cached) && cached != null) return (T)cached;
                var file = FindFile(path, typeof(T));
                if (file == null) return null;
                Object asset = null;
                string name = Path.GetFileNameWithoutExtension(file);
                // Only a TextAsset gets the file's content; a Sprite is left empty and an
                // AudioClip holds just a length, where Unity loads the image and sound data.
                if (typeof(T) == typeof(TextAsset)) asset = new TextAsset(File.ReadAllText(file));
                else if (typeof(T) == typeof(Sprite)) asset = new Sprite();
                else if (typeof(T) == typeof(AudioClip)) asset = new AudioClip(WavLength(file));
                else if (typeof(T) == typeof(TMPro.TMP_FontAsset)) asset = new TMPro.TMP_FontAsset();
                asset.name = name;
                cache[(path, typeof(T))] = asset;
                return (T)asset;
            }
        }

        private static string FindFile(string path, Type type)
        {
            // Types outside the table give null here, while Unity can load any asset type.
            if (!_extensions.TryGetValue(type, out var extensions)) return null;
            var full = Path.Combine(Application.dataPath, "Resources", path);
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var stem = Path.GetFileName(full);
            return Directory.GetFiles(dir, stem + ".*")
                .Where(f => Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta"))
                .FirstOrDefault(f => extensions == null || extensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        }

        /// <summary>Seconds of a PCM wav file; 0 for anything else.</summary>
        private static float WavLength(string file)
        {
            try
            {
                var bytes = File.ReadAllBytes(file);
                if (bytes.Length < 44 || BitConverter.ToInt32(bytes, 0) != 0x46464952) return 0f;
                int byteRate = 0;
                for (int i = 12; i + 8 <= bytes.Length;)
                {
                    string id = System.Text.Encoding.ASCII.GetString(bytes, i, 4);
                    int size = BitConverter.ToInt32(bytes, i + 4);
                    if (id == "fmt ") byteRate = BitConverter.ToInt32(bytes, i + 16);
                    if (id == "data") return byteRate > 0 ? (float)size / byteRate : 0f;
                    i += 8 + size + (size & 1);
                }
            }
            catch (Exception)
            {
                // An unreadable file has no length.
            }
            return 0f;
        }

        /// <summary>Every object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineHost.Find<T>(true).ToArray();
    }

    /// <summary>Kept in PlayerPrefs.json under persistentDataPath; each change is written at once.</summary>
    public static class PlayerPrefs
    {
        private static JObject _values;
        private static string _file;

        private static JObject Values
        {
            get
            {
                var file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (_values == null || file != _file)
                {
                    _file = file;
                    _values = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                }
                return _values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (typeof(PlayerPrefs)) return Values.TryGetValue(key, out var v) && v.Type == JTokenType.Integer ? (int)v : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (typeof(PlayerPrefs)) return Values.TryGetValue(key, out var v) && v.Type == JTokenType.String ? (string)v : defaultValue;
        }

        public static bool HasKey(string key)
        {
            lock (typeof(PlayerPrefs)) return Values.ContainsKey(key);
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);

        public static void Save()
        {
            lock (typeof(PlayerPrefs))
            {
                var values = Values;
                File.WriteAllText(_file, values.ToString());
            }
        }

        private static void Set(string key, JToken value)
        {
            lock (typeof(PlayerPrefs))
            {
                var values = Values;
                values[key] = value;
                // Each Set writes the file at once; Unity keeps changes in memory until Save is
                // called or the application quits.
                File.WriteAllText(_file, values.ToString());
            }
        }
    }

    /// <summary>Public fields and [SerializeField] fields, through Newtonsoft.Json; as in the engine, dictionaries are skipped.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, _settings);

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, _settings);
        }

        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                // The field's type is not checked for [Serializable] here, whereas Unity skips
                // fields of custom classes that lack it.
                return objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)))
                    .Where(f => !typeof(System.Collections.IDictionary).IsAssignableFrom(f.FieldType))
                    .Cast<MemberInfo>()
                    .ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }
        }
    }
}
