// Stand-in for the Unity engine's runtime services: Time (advanced by the loop), Debug (to the console),
// Application, Screen, SystemInfo, PlayerPrefs (a JSON file, path from PLAYERPREFS_FILE), JsonUtility (on
// Newtonsoft.Json with Unity's field rules), Resources (finds nothing: there are no assets), GUIUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static partial class Time
    {
        static double scaled, unscaled;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Unity smooths this value over recent frames; this stub returns the raw deltaTime.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333f;
        public static float time => (float)scaled;
        public static double timeAsDouble => scaled;
        public static float unscaledTime => (float)unscaled;
        public static double unscaledTimeAsDouble => unscaled;
        public static float timeSinceLevelLoad => (float)(scaled - levelLoadTime);
        public static float realtimeSinceStartup => (float)Engine.RealTime;
        public static double realtimeSinceStartupAsDouble => Engine.RealTime;
        public static int frameCount { get; private set; }
        static double levelLoadTime;
        /// <summary>
        /// Unity caps deltaTime at maximumDeltaTime; this stub does not clamp dt, so a long step
        /// passes through in full.
        /// </summary>
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaled += dt;
            scaled += deltaTime;
            frameCount++;
        }
        internal static void LevelLoaded() => levelLoadTime = scaled;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        /// <summary>Every message logged, for whoever listens (tests).</summary>
        public static event Action<LogType, string> Logged;
        public static bool isDebugBuild => true;
        static void Write(LogType type, object message)
        {
            var text = message?.ToString() ?? "Null";
            Logged?.Invoke(type, text);
            if (type == LogType.Log && Environment.GetEnvironmentVariable("UNITY_QUIET_LOG") == "1") return;
            Console.WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here; Unity links the message to it.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 a, Vector3 b, Color c = default, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 b, Color c = default, float d = 0f) { }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum SystemLanguage { English = 10, Turkish = 37, Unknown = 43 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public static partial class Application
    {
        public static bool isPlaying => true;
        /// <summary>
        /// Unlike Unity, platform, language, dpi, memory size and refresh rate are fixed values,
        /// not read from the machine.
        /// </summary>
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.Turkish;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string version => "1.0";
        public static string productName => "Game";
        public static string companyName => "Company";
        public static string identifier => "com.company.game";
        public static string unityVersion => "6000.0";
        public static string persistentDataPath => Dir("persistent");
        public static string temporaryCachePath => Dir("cache");
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        static string Dir(string kind)
        {
            var root = Environment.GetEnvironmentVariable("UNITY_DATA_DIR") ?? Path.Combine(Path.GetTempPath(), "unity-standin");
            var d = Path.Combine(root, kind);
            Directory.CreateDirectory(d);
            return d;
        }
        /// <summary>Every URL opened, for whoever listens; there is no browser here.</summary>
        public static event Action<string> UrlOpened;
        public static void OpenURL(string url) { Debug.Log("[Application] OpenURL " + url); UrlOpened?.Invoke(url); }
        public static void Quit() { Engine.QuitRequested = true; }
        public static void Quit(int exitCode) { Engine.QuitRequested = true; }
        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.SceneExists != null && Engine.SceneExists(levelName);
        public static event Action<bool> focusChanged;
        public static event Action quitting;
        public static event LogCallback logMessageReceived;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
    }

    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public partial struct Resolution { public int width, height; public int refreshRate; }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 160f;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static int sleepTimeout { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static partial class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static partial class SystemInfo
    {
        internal const string DeviceIdKey = "__standin_device_id";
        /// <summary>Stable per PlayerPrefs store: kept in it under a key of the stand-in's own.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                var id = PlayerPrefs.GetString(DeviceIdKey, "");
                if (id.Length == 0) { id = Guid.NewGuid().ToString("N"); PlayerPrefs.SetString(DeviceIdKey, id); PlayerPrefs.Save(); }
                return id;
            }
        }
        public static string deviceModel => "Headless";
        public static string deviceName => Environment.MachineName;
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int systemMemorySize => 8192;
        public static string graphicsDeviceName => "None";
    }

    public static partial class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static partial class PlayerPrefs
    {
        static Dictionary<string, JToken> store;
        static string path;
        static readonly object gate = new object();

        static Dictionary<string, JToken> Store
        {
            get
            {
                if (store != null) return store;
                path = Environment.GetEnvironmentVariable("PLAYERPREFS_FILE");
                if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetTempPath(), "unity-standin", "playerprefs.json");
                store = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) ?? new Dictionary<string, JToken>() : new Dictionary<string, JToken>();
                return store;
            }
        }

        public static void SetString(string key, string value) { lock (gate) Store[key] = value ?? ""; }
        public static void SetInt(string key, int value) { lock (gate) Store[key] = value; }
        public static void SetFloat(string key, float value) { lock (gate) Store[key] = value; }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { lock (gate) return Store.TryGetValue(key, out var v) && v.Type == JTokenType.String ? (string)v : defaultValue; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (gate) return Store.TryGetValue(key, out var v) && v.Type == JTokenType.Integer ? (int)v : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { lock (gate) return Store.TryGetValue(key, out var v) && (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) ? (float)v : defaultValue; }
        public static bool HasKey(string key) { lock (gate) return Store.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) Store.Remove(key); }
        /// <summary>Clears the store; the device id kept in it stays, as a device's id outlives its PlayerPrefs.</summary>
        public static void DeleteAll()
        {
            lock (gate)
            {
                Store.TryGetValue(SystemInfo.DeviceIdKey, out var device);
                Store.Clear();
                if (device != null) Store[SystemInfo.DeviceIdKey] = device;
            }
        }
        public static void Save()
        {
            lock (gate)
            {
                var s = Store;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, JsonConvert.SerializeObject(s));
            }
        }
        /// <summary>Stand-in only: forget the loaded store so the next call reads the file again (a new launch).</summary>
        public static void ReloadFromDisk() { lock (gate) store = null; }
    }

    public static partial class JsonUtility
    {
        /// <summary>Unity's rules: public and [SerializeField] instance fields only; properties are ignored.</summary>
        sealed class UnityFieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                // Unity only serializes nested classes marked [Serializable] and skips
                // dictionaries; this resolver takes any such field's type, dictionaries included.
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                            list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms)
            {
                var p = base.CreateProperty(member, ms);
                p.Readable = true; p.Writable = true;
                return p;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (!objectType.IsValueType && objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    c.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                return c;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Error = (s, e) => e.ErrorContext.Handled = true,
        };
        static readonly JsonSerializerSettings pretty = new JsonSerializerSettings { ContractResolver = settings.ContractResolver, Formatting = Formatting.Indented };

        public static string ToJson(object obj) => obj == null ? "" : JsonConvert.SerializeObject(obj, settings);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? pretty : settings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (json.TrimStart().StartsWith("[")) throw new ArgumentException("JSON must represent an object type.");
            CheckSyntax(json);
            return JsonConvert.DeserializeObject(json, type, settings);
        }
        public static void FromJsonOverwrite(string json, object target)
        {
            if (string.IsNullOrEmpty(json)) return;
            CheckSyntax(json);
            JsonConvert.PopulateObject(json, target, settings);
        }

        /// <summary>Malformed JSON (an HTML error page, a cut-off body) throws, as Unity's parser does; values that do not fit a field are skipped.</summary>
        static void CheckSyntax(string json)
        {
            try { using (var reader = new JsonTextReader(new StringReader(json))) while (reader.Read()) { } }
            catch (JsonReaderException ex) { throw new ArgumentException("JSON parse error: " + ex.Message); }
        }
    }

    public static partial class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type type) => null;
        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();
        public static Object[] LoadAll(string path) => Array.Empty<Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }
}
