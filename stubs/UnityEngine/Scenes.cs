// Stand-in for UnityEngine.SceneManagement: LoadScene takes effect at the end of the frame; the old scene's
// roots go (not DontDestroyOnLoad ones), the player's scene table builds the new one, sceneLoaded fires.
using System;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal string sceneName;
        public string name => sceneName;
        public string path => sceneName == null ? "" : "Assets/Scenes/" + sceneName + ".unity";
        /// <summary>
        /// Unlike Unity, where buildIndex is the scene's position in the build settings, this stub
        /// returns the handle, which starts at 2 and goes up by one with every load.
        /// </summary>
        public int buildIndex => handle;
        public bool isLoaded => handle != 0 && (SceneManager.IsLoaded(this));
        public bool IsValid() => handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() => Engine.RootsOf(this).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        static int nextHandle = 2;
        static Scene active = new Scene { handle = 1, sceneName = "" };
        internal static readonly Scene DontDestroyScene = new Scene { handle = -1, sceneName = "DontDestroyOnLoad" };
        static string pendingName;
        static AsyncOperation pendingOp;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 32;

        internal static bool IsLoaded(Scene s) => s == active || s == DontDestroyScene;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int index) => active;
        public static Scene GetSceneByName(string name) => active.name == name ? active : default;
        /// <summary>
        /// This stub never changes the active scene and returns true only for the scene already
        /// active, unlike Unity, which makes any loaded scene the active one.
        /// </summary>
        public static bool SetActiveScene(Scene s) => s == active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The mode is ignored in this stub, so an Additive load replaces the active scene, and
        /// sceneLoaded reports Single, unlike Unity, which keeps the loaded scenes.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (Engine.SceneExists != null && !Engine.SceneExists(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            pendingName = sceneName;
        }
        /// <summary>
        /// Unlike Unity, which loads the scene at that build index, this stub only logs an error.
        /// </summary>
        public static void LoadScene(int index) => Debug.LogError("Scenes are loaded by name here (index " + index + ")");
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            LoadScene(sceneName, mode);
            pendingOp = new AsyncOperation();
            if (pendingName == null) pendingOp.Complete();
            return pendingOp;
        }

        /// <summary>Called by the loop at the end of a frame.</summary>
        internal static void ProcessPendingLoad()
        {
            if (pendingName == null) return;
            var name = pendingName; pendingName = null;
            var op = pendingOp; pendingOp = null;
            LoadNow(name);
            op?.Complete();
        }

        /// <summary>Replaces the active scene at once (the player's first scene, and the end-of-frame load).</summary>
        public static void LoadNow(string name)
        {
            var old = active;
            Engine.DestroyScene(old);
            if (old.IsValid() && old.name.Length > 0) Raise(() => sceneUnloaded?.Invoke(old));
            active = new Scene { handle = nextHandle++, sceneName = name };
            Time.LevelLoaded();
            using (Engine.DeferAwake()) Engine.SceneBuilder?.Invoke(name);
            Raise(() => activeSceneChanged?.Invoke(old, active));
            Raise(() => sceneLoaded?.Invoke(active, LoadSceneMode.Single));
        }

        /// <summary>As in Unity, an exception thrown by a scene event handler is logged, not fatal to the loop.</summary>
        static void Raise(Action raise)
        {
            try { raise(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
