/*
 * Checks the player's start-up and scene switching against the in-process server through TestKit.
 * The first test boots the player, confirms that the load hooks created their hosts and the
 * diagnostics timer, and checks that running frames advances the frame count by one per frame. The
 * second loads Settings and then GameSelection, and checks that only objects marked
 * DontDestroyOnLoad survive the switch.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void PlayerRunsHooksLoadsSignUpAndRunsFrames()
        {
            // Boot starts the server and the player only on the first call in the process, so
            // later tests reuse that state.
            TestKit.Boot();
            // The BeforeSceneLoad hooks created their hosts, kept across scene loads.
            Assert.NotNull(GameObject.Find("UnityWebRequestHttpHandler"));
            Assert.NotNull(Object.FindFirstObjectByType<ServerConnection>());
            Assert.NotNull(Object.FindFirstObjectByType<PushNotificationManager>());
            // The AfterSceneLoad hook (private) ran too.
            Assert.NotNull(Object.FindFirstObjectByType<BradaRo.UI.SceneThemeCoordinator>());
            // The start diagnostics' hooks (private) ran: the thread-pool sampling timer and the main-thread heartbeat.
            Assert.NotNull(typeof(StartupDiagnostics).GetField("timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
            Assert.NotNull(GameObject.Find("TaniKalpAtisi"));
            int frame = Time.frameCount;
            TestKit.Frames(3);
            // For example, a count of 100 before the three frames must read 103 after them.
            Assert.Equal(frame + 3, Time.frameCount);
        }

        [Fact]
        public void SceneChangeReplacesTheSceneAndKeepsDontDestroyOnLoadObjects()
        {
            TestKit.Load("Settings");
            var kept = new GameObject("KeptAcrossLoads");
            Object.DontDestroyOnLoad(kept);
            var dropped = new GameObject("DroppedOnLoad");
            var settings = Object.FindFirstObjectByType<SettingsController>();
            Assert.NotNull(settings);

            string loaded = null;
            void OnLoaded(Scene s, LoadSceneMode m) => loaded = s.name;
            // The handler is attached only around this load, so `loaded` records this switch
            // alone.
            SceneManager.sceneLoaded += OnLoaded;
            TestKit.Load("GameSelection");
            SceneManager.sceneLoaded -= OnLoaded;

            Assert.Equal("GameSelection", loaded);
            // Unity's overloaded == treats destroyed objects as null, which is why these checks
            // use == rather than Assert.Null.
            Assert.True(kept != null);
            Assert.True(dropped == null);
            Assert.True(settings == null);
            Assert.NotNull(Object.FindFirstObjectByType<GameSelectionController>());
            // The kept object is destroyed here because it would otherwise outlive this test and
            // remain in the shared player.
            Object.Destroy(kept);
        }
    }
}
