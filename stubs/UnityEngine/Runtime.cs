// Stand-in for Unity's runtime services (UnityEngine): Time, Debug, Application, PlayerPrefs,
// Screen, Resources, JsonUtility, GUI, the legacy Input class and the inspector attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        internal static void Start() { clock.Restart(); time = 0; deltaTime = 0; }
        internal static void Advance()
        {
            float now = realtimeSinceStartup;
            deltaTime = Math.Max(now - time, 1e-4f);
            time = now;
        }
    }

    public static class Debug
    {
        static void Write(string kind, object message)
        {
            // Line breaks in the message become " | " so each entry stays on one line, unlike
            // Unity, which keeps multi-line log messages intact.
            string line = (kind + (message?.ToString() ?? "Null")).Replace("\r", "").Replace("\n", " | ");
            lock (Engine.Log) Engine.Log.Add(line);
            Console.WriteLine(line);
        }
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception e) => Write("Exception: ", e?.GetType().Name + ": " + e?.Message + " at " + e?.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
    }

    public static class Application
    {
        public static string dataPath => Path.Combine(Engine.Root, "Assets");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath => Path.Combine(Engine.Root, "persistent");
        /// <summary>
        /// Always true here, unlike Unity, where it is false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// Only prints the URL, unlike Unity, which opens it in the system browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs = new Dictionary<string, object>();
        static string FilePath => Path.Combine(Engine.Root, "PlayerPrefs.json");
        internal static void Load() => prefs = File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) : new Dictionary<string, object>();
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(prefs, Formatting.Indented));
        /// <summary>
        /// Every setter rewrites the whole file, unlike Unity, which keeps changes in memory until
        /// Save or quit.
        /// </summary>
        static void Set(string k, object v) { prefs[k] = v; Save(); }
        public static bool HasKey(string key) => prefs.ContainsKey(key);
        public static void SetString(string key, string value) => Set(key, value);
        public static string GetString(string key, string defaultValue = "") => prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, writable fields here, unlike Unity, where these are read-only properties giving
        /// the current window size.
        /// </summary>
        public static int width = 1280, height = 720;
    }

    public static class Resources
    {
        /// <summary>
        /// Does nothing and returns nothing, unlike Unity, which returns an AsyncOperation for the
        /// unload.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }

    public static class JsonUtility
    {
        // Unity serialises public fields and [SerializeField] private fields, never properties.
        class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t)
            {
                var list = new List<MemberInfo>();
                for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                    list.InsertRange(0, x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)));
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo m, MemberSerialization s)
            {
                var p = base.CreateProperty(m, s);
                p.Readable = p.Writable = true;
                return p;
            }
        }
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsResolver() };
        public static string ToJson(object obj, bool prettyPrint = false) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
    }

    public static class GUI
    {
        public static Color color = Color.white;
        /// <summary>
        /// Draws nothing; only the call shape of Unity's method is kept.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Method)] public class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

    public enum KeyCode { A = 97, I = 105, Delete = 127, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325 }

    /// <summary>The legacy input manager; shares its state with the Input System stand-in. The
    /// host sets keys, buttons and the pointer through Press/Release/MoveMouse/Scroll.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; private set; }
        internal static Vector2 mouseDelta, scrollDelta;

        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool GetMouseButtonDown(int b) => down.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => up.Contains(KeyCode.Mouse0 + b);

        public static void Press(KeyCode k) { if (held.Add(k)) down.Add(k); }
        public static void Release(KeyCode k) { if (held.Remove(k)) up.Add(k); }
        public static void MoveMouse(Vector2 p) { mouseDelta += p - (Vector2)mousePosition; mousePosition = p; }
        public static void Scroll(float y) => scrollDelta += new Vector2(0, y);
        internal static void EndFrame() { down.Clear(); up.Clear(); mouseDelta = Vector2.zero; scrollDelta = Vector2.zero; }
        internal static void ResetAll() { held.Clear(); EndFrame(); mousePosition = Vector3.zero; }
    }
}
