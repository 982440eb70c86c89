using System;
using System.Collections.Generic;
using BradaRo.Okey;

namespace Player
{
    /// <summary>The Okey scenes: a group's Okey tables, one table's seats, and the table itself
    /// (offline standard, offline 101 and online in one scene).</summary>
    public static partial class SceneTable
    {
        static partial void RegisterOkey(Dictionary<string, Action> scenes)
        {
            scenes["OkeyGame"] = BuildOkeyGame;
            scenes["OkeyLobby"] = BuildOkeyLobby;
            scenes["OkeyTableLobby"] = BuildOkeyTableLobby;
        }

        /// <summary>The lobby's panel stays inactive while its controller is bound, as a scene loads;
        /// the duration buttons are its direct children (the variant buttons are cloned from Duration30Button).</summary>
        static void BuildOkeyLobby()
        {
            var canvas = SceneKit.Canvas();
            var content = SceneKit.Panel("Content", canvas.transform);
            content.gameObject.SetActive(false);
            var lobby = content.gameObject.AddComponent<OkeyLobbyController>();
            SceneKit.TablesLobby(lobby, content, "Duration");
            content.gameObject.SetActive(true);
        }

        static void BuildOkeyTableLobby()
        {
            var canvas = SceneKit.Canvas();
            var content = SceneKit.Panel("Content", canvas.transform);
            content.gameObject.SetActive(false);
            var tableLobby = content.gameObject.AddComponent<OkeyTableLobbyController>();
            SceneKit.TableSeats(tableLobby, content);
            content.gameObject.SetActive(true);
        }

        /// <summary>The three table controllers; the one whose ShouldRun holds builds the camera,
        /// tiles and HUD, the others switch themselves off.</summary>
        static void BuildOkeyGame()
        {
            SceneKit.Add<OkeyGameController>("OkeyGameController");
            SceneKit.Add<Okey101Controller>("Okey101Controller");
            SceneKit.Add<OkeyOnlineController>("OkeyOnlineController");
        }
    }
}
