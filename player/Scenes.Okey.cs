using System;
using System.Collections.Generic;
using BradaRo.Okey;
using TMPro;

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
            SceneKit.Bind(lobby, "groupTitleText", SceneKit.Text("GroupTitleText", content));
            SceneKit.Bind(lobby, "statusText", SceneKit.Text("StatusText", content));
            SceneKit.Bind(lobby, "tablesContent", SceneKit.Panel("TablesContent", content).transform);
            foreach (var minutes in new[] { 15, 30, 45, 60 })
                SceneKit.Wire(SceneKit.Button("Duration" + minutes + "Button", content, minutes + " DK"), lobby, "CreateTable" + minutes);
            SceneKit.Wire(SceneKit.Button("BackButton", content, "GERİ"), lobby, nameof(OkeyLobbyController.BackToGroups));
            content.gameObject.SetActive(true);
        }

        static void BuildOkeyTableLobby()
        {
            var canvas = SceneKit.Canvas();
            var content = SceneKit.Panel("Content", canvas.transform);
            content.gameObject.SetActive(false);
            var tableLobby = content.gameObject.AddComponent<OkeyTableLobbyController>();
            var seats = new TMP_Text[4];
            for (int i = 0; i < 4; i++) seats[i] = SceneKit.Text("Seat" + (i + 1) + "Text", content);
            SceneKit.Bind(tableLobby, "seatTexts", seats);
            SceneKit.Bind(tableLobby, "statusText", SceneKit.Text("StatusText", content));
            var action = SceneKit.Button("ActionButton", content, "MASAYA KATIL");
            SceneKit.Wire(action, tableLobby, nameof(OkeyTableLobbyController.PerformTableAction));
            SceneKit.Bind(tableLobby, "actionButton", action);
            SceneKit.Wire(SceneKit.Button("BackButton", content, "GERİ"), tableLobby, nameof(OkeyTableLobbyController.BackToTables));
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
