using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Tests
{
    /// <summary>
    /// One player and one in-process server for the whole run, as the game has one client per process
    /// (static singletons, one PlayerPrefs). Tests are plain synchronous methods: the calling thread is the
    /// player's main thread while it runs frames.
    /// </summary>
    public static class TestKit
    {
        static readonly object gate = new object();
        static WebApplication server;
        public static string ServerUrl { get; private set; }

        public static void Boot()
        {
            lock (gate)
            {
                if (server == null)
                {
                    var (app, url) = GameServer.GameServerApp.StartAsync().GetAwaiter().GetResult();
                    server = app;
                    ServerUrl = url;
                    Environment.SetEnvironmentVariable("GAME_SERVER_URL", url);
                    var prefs = Path.Combine(Path.GetTempPath(), "player-tests-" + Environment.ProcessId + ".json");
                    File.Delete(prefs);
                    Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", prefs);
                    Environment.SetEnvironmentVariable("UNITY_QUIET_LOG", "1");
                    // As a second launch does: skip the 5 s WebSocket try and go straight to long polling.
                    PlayerPrefs.SetInt("SignalRUzunYoklama", 1);
                    PlayerPrefs.Save();
                }
                Engine.Init();
                if (!PlayerHost.Booted)
                {
                    PlayerHost.Boot();
                    // The player's own start (a guest session, then GameSelection) finishes before any test goes on.
                    Engine.RunUntil(() => SceneManager.GetActiveScene().name != PlayerHost.FirstScene, 15);
                    Frames(3);
                }
            }
        }

        /// <summary>The server's own services (its in-memory state), for tests that look behind the client.</summary>
        public static T Service<T>() => (T)server.Services.GetService(typeof(T));

        /// <summary>The server's in-memory state.</summary>
        public static GameServer.ServerState State { get { Boot(); return Service<GameServer.ServerState>(); } }

        /// <summary>Loads a scene through the player's table and runs frames until it is up.</summary>
        public static void Load(string scene)
        {
            Boot();
            SceneManager.LoadScene(scene);
            Assert(Engine.RunUntil(() => SceneManager.GetActiveScene().name == scene, 5), "scene " + scene + " did not load");
            Frames(3);
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }

        public static bool Until(Func<bool> condition, double seconds = 10) => Engine.RunUntil(condition, seconds);

        /// <summary>An active object of the scene by name (the first found).</summary>
        public static GameObject Find(string name) => GameObject.Find(name);

        /// <summary>Presses a button as a user's tap does: only when it is active and interactable.</summary>
        public static void Press(string buttonName)
        {
            var go = GameObject.Find(buttonName);
            Assert(go != null, "no active button " + buttonName);
            Press(go.GetComponent<Button>());
        }

        public static void Press(Button button)
        {
            Assert(button != null && button.isActiveAndEnabled && button.IsInteractable(), "button not pressable: " + button?.name);
            button.onClick.Invoke();
            Frames(1);
        }

        /// <summary>A fresh start: PlayerPrefs cleared (as after a reinstall), long polling kept.</summary>
        public static void ClearPrefs()
        {
            PlayerPrefs.DeleteAll();
            PlayerPrefs.SetInt("SignalRUzunYoklama", 1);
            PlayerPrefs.Save();
        }

        /// <summary>PlayerPrefs text values as they are now, for RestorePrefs after the test.</summary>
        public static Dictionary<string, string> SavePrefs(IEnumerable<string> keys) => keys.ToDictionary(key => key, key => PlayerPrefs.GetString(key, ""));

        public static void RestorePrefs(Dictionary<string, string> saved)
        {
            foreach (var pair in saved) PlayerPrefs.SetString(pair.Key, pair.Value);
        }

        /// <summary>Lets the first launch's own guest sign-in finish (it ends by leaving SignUp) before a test sets its player.</summary>
        public static void AwaitStartSettled(double seconds = 15) => Engine.RunUntil(() => SceneManager.GetActiveScene().name != "SignUp", seconds);

        static void Assert(bool ok, string message) { if (!ok) throw new Xunit.Sdk.XunitException(message); }
    }
}
