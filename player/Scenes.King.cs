/*
 * Registers builders for the four King scenes in a shared name-to-builder table; each builder
 * assembles its scene's objects in code when called. Every builder starts from KingContent, which
 * makes a canvas, a background panel and an inactive content panel. The builder adds its
 * controller to that panel, creates the child UI, wires buttons to controller methods by name and
 * binds controller fields, and it activates the panel last. The game builder also makes a camera,
 * a table cloth and an inactive 3D view object bound to the game controller, and activates it
 * after the content.
 */
using System;
using System.Collections.Generic;
using BradaRo.King;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>The King scenes: menu, group lobby, table lobby and the card table.</summary>
    public static partial class SceneTable
    {
        /// <summary>
        /// Each key maps to a builder that is called with no arguments, so a builder must create
        /// everything its scene needs on its own.
        /// </summary>
        static partial void RegisterKing(Dictionary<string, Action> scenes)
        {
            scenes["KingMainMenu"] = BuildKingMainMenu;
            scenes["KingGame"] = BuildKingGame;
            scenes["KingLobby"] = BuildKingLobby;
            scenes["KingTableLobby"] = BuildKingTableLobby;
        }

        /// <summary>A content panel that stays inactive while its controller is bound, as a scene loads.</summary>
        static RectTransform KingContent(string name, out Canvas canvas)
        {
            canvas = SceneKit.Canvas();
            SceneKit.Panel("Background", canvas.transform);
            var content = SceneKit.Panel(name, canvas.transform);
            // Components added to an inactive object do not get Awake or OnEnable until it is
            // activated, so the fields the builders bind afterwards are already set when the
            // controller first runs.
            content.gameObject.SetActive(false);
            return content;
        }

        static void BuildKingMainMenu()
        {
            var content = KingContent("KingMainMenu", out _);
            var menu = content.gameObject.AddComponent<KingMainMenuController>();
            SceneKit.Text("Title", content, "KING");
            SceneKit.Text("Subtitle", content, "Kağıt oyunu");
            var continueButton = SceneKit.Button("ContinueButton", content, "DEVAM ET");
            SceneKit.Wire(continueButton, menu, nameof(KingMainMenuController.ContinueMatch));
            SceneKit.Wire(SceneKit.Button("GroupsButton", content, "GRUPLARIM"), menu, nameof(KingMainMenuController.OpenMyGroups));
            SceneKit.Wire(SceneKit.Button("SettingsButton", content, "AYARLAR"), menu, nameof(KingMainMenuController.OpenSettings));
            SceneKit.Wire(SceneKit.Button("BackToGamesButton", content, "OYUNLAR"), menu, nameof(KingMainMenuController.BackToGameSelection));
            // Binds by field name as a string, so this must match the menu controller's field
            // exactly.
            SceneKit.Bind(menu, "continueButton", continueButton);
            content.gameObject.SetActive(true);
        }

        static void BuildKingGame()
        {
            var content = KingContent("KingGame", out var canvas);
            // Under the canvas: the content stays inactive while the controller is bound, and the
            // voice controller waits for GameVoicePanel.Instance, set when the panel wakes.
            SceneKit.Obj("VoiceParticipantsPanel", canvas.transform, typeof(RectTransform)).AddComponent<GameVoicePanel>();
            var game = content.gameObject.AddComponent<KingGameController>();
            foreach (var name in new[] { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" })
                SceneKit.Text("Name", SceneKit.Panel(name, content), name);
            var table = SceneKit.Panel("CardTable", content);
            foreach (var slot in new[] { "BottomCard", "RightCard", "TopCard", "LeftCard" })
                SceneKit.Panel(slot, table);
            var hand = SceneKit.Panel("LocalHand", content);
            // Thirteen empty card panels, Card0 through Card12.
            for (int i = 0; i < 13; i++) SceneKit.Panel("Card" + i, hand);

            var contracts = SceneKit.Panel("ContractPanel", content);
            SceneKit.Text("Title", contracts, "OYUN SEÇ");
            foreach (var name in new[] { "NoTricks", "NoHearts", "NoQueens", "NoMen", "LastTwo", "Rifki", "Trump" })
                SceneKit.Wire(SceneKit.Button(name, contracts, name), game, "Choose" + name);
            var trumps = SceneKit.Panel("TrumpSuitPanel", content);
            foreach (var suit in new[] { "Clubs", "Diamonds", "Hearts", "Spades" })
                SceneKit.Wire(SceneKit.Button(suit, trumps, suit), game, "Choose" + suit + "Trump");

            SceneKit.Wire(SceneKit.Button("BackButton", content, "MENÜ"), game, nameof(KingGameController.BackToKingMenu));
            var endVote = SceneKit.Button("EndVoteButton", content, "MAÇI BİTİR");
            SceneKit.Wire(endVote, game, nameof(KingGameController.ToggleEndVote));
            SceneKit.Bind(game, "statusText", SceneKit.Text("StatusText", content));
            SceneKit.Bind(game, "contractText", SceneKit.Text("ContractText", content));
            SceneKit.Bind(game, "dealText", SceneKit.Text("DealText", content));
            SceneKit.Bind(game, "contractPanel", contracts.gameObject);
            SceneKit.Bind(game, "trumpSuitPanel", trumps.gameObject);
            SceneKit.Bind(game, "endVoteButton", endVote);

            // The 3D mirror of the table: its camera, the cloth and the card mesh and materials.
            var camera = SceneKit.Obj("Main Camera", null, typeof(Camera)).GetComponent<Camera>();
            camera.tag = "MainCamera";
            camera.transform.position = new Vector3(0f, 6f, -4f);
            // Places the camera 6 up and 4 back and tilts it 60 degrees down, so it looks forward
            // along +z and down toward the table.
            camera.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
            var cloth = SceneKit.Obj("Table Cloth", null, typeof(MeshFilter), typeof(MeshRenderer));
            cloth.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            var viewObject = SceneKit.Obj("King3DView");
            // Kept inactive, like the content, while its camera, controller, mesh and materials
            // are bound.
            viewObject.SetActive(false);
            var view = viewObject.AddComponent<King3DView>();
            SceneKit.Bind(view, "viewCamera", camera);
            SceneKit.Bind(view, "controller", game);
            SceneKit.Bind(view, "cardMesh", new Mesh());
            foreach (var material in new[] { "faceMaterial", "backMaterial", "edgeMaterial", "glowMaterial" })
                SceneKit.Bind(view, material, new Material(Shader.Find("Universal Render Pipeline/Lit")));

            // The content is activated first, so the game controller wakes before the view that is
            // bound to it.
            content.gameObject.SetActive(true);
            viewObject.SetActive(true);
        }

        static void BuildKingLobby()
        {
            var content = KingContent("KingLobby", out _);
            var lobby = content.gameObject.AddComponent<KingLobbyController>();
            SceneKit.TablesLobby(lobby, content, "CreateTable");
            content.gameObject.SetActive(true);
        }

        static void BuildKingTableLobby()
        {
            var content = KingContent("KingTableLobby", out _);
            var tableLobby = content.gameObject.AddComponent<KingTableLobbyController>();
            SceneKit.TableSeats(tableLobby, content);
            content.gameObject.SetActive(true);
        }
    }
}
