using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Player
{
    /// <summary>
    /// Does the Unity player's part and no more: the main-thread context, the game assembly's
    /// [RuntimeInitializeOnLoadMethod] hooks in Unity's order around the first scene, then the frame loop.
    /// </summary>
    public static class PlayerHost
    {
        public const string FirstScene = "SignUp";
        static bool booted;
        public static bool Booted => booted;

        public static void Main(string[] args)
        {
            Boot();
            while (!Engine.QuitRequested)
            {
                var start = DateTime.UtcNow;
                Engine.Frame();
                var spare = TimeSpan.FromSeconds(1.0 / 60) - (DateTime.UtcNow - start);
                if (spare > TimeSpan.Zero) Thread.Sleep(spare);
            }
        }

        /// <summary>Starts the player once per process: hooks, the first scene, and one frame.</summary>
        public static void Boot()
        {
            if (booted) return;
            booted = true;
            Engine.Init();
            Engine.SceneBuilder = SceneTable.Build;
            Engine.SceneExists = SceneTable.Has;
            var game = typeof(ServerConfig).Assembly;
            RunHooks(game, RuntimeInitializeLoadType.SubsystemRegistration);
            RunHooks(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunHooks(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunHooks(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadNow(FirstScene);
            RunHooks(game, RuntimeInitializeLoadType.AfterSceneLoad);
            Engine.Frame();
        }

        /// <summary>Every static method of the assembly marked for that load type, private and nested ones too.</summary>
        static void RunHooks(Assembly game, RuntimeInitializeLoadType when)
        {
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var hooks = game.GetTypes()
                .SelectMany(t => t.GetMethods(all))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == when);
            foreach (var hook in hooks)
            {
                try { hook.Invoke(null, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
        }
    }
}
