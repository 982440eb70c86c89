using System;
using System.Collections.Generic;

namespace Player
{
    /// <summary>
    /// The player's scene table: for each scene name that src loads, a builder creating what that scene holds.
    /// Each area registers its builders in a file of its own (Scenes.*.cs).
    /// </summary>
    public static partial class SceneTable
    {
        public static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();

        static SceneTable()
        {
            RegisterAccounts(Scenes);
            RegisterBackgammon(Scenes);
            RegisterGroups(Scenes);
            RegisterKing(Scenes);
            RegisterOkey(Scenes);
        }

        static partial void RegisterAccounts(Dictionary<string, Action> scenes);
        static partial void RegisterBackgammon(Dictionary<string, Action> scenes);
        static partial void RegisterGroups(Dictionary<string, Action> scenes);
        static partial void RegisterKing(Dictionary<string, Action> scenes);
        static partial void RegisterOkey(Dictionary<string, Action> scenes);

        public static bool Has(string name) => Scenes.ContainsKey(name);

        public static void Build(string name)
        {
            if (Scenes.TryGetValue(name, out var build)) build();
        }
    }
}
