using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>The Tavla scenes: its main menu and the match screen.</summary>
    public static partial class SceneTable
    {
        static partial void RegisterBackgammon(Dictionary<string, Action> scenes)
        {
            scenes["MainMenu"] = BuildMainMenu;
            scenes["BackgammonGame"] = BuildBackgammonGame;
        }

        /// <summary>
        /// The menu buttons MainMenuController clones (CreateGroupButton, SettingsButton) or removes
        /// (FindFriendsButton), the groups badge, the status text "renk" and a Canvas for the warning panel.
        /// </summary>
        static void BuildMainMenu()
        {
            var canvas = SceneKit.Canvas();
            var content = SceneKit.Panel("MainMenu", canvas.transform);
            content.gameObject.SetActive(false);
            var menu = content.gameObject.AddComponent<MainMenuController>();
            var buttons = SceneKit.Obj("MenuButtons", content, typeof(RectTransform)).transform;
            SceneKit.Wire(SceneKit.Button("CreateGroupButton", buttons, "GRUP OLUŞTUR"), menu, nameof(MainMenuController.CreateGroup));
            SceneKit.Button("FindFriendsButton", buttons, "ARKADAŞ BUL");
            var groups = SceneKit.Button("MyGroupsButton", buttons, "GRUPLARIM");
            SceneKit.Wire(groups, menu, nameof(MainMenuController.OpenMyGroups));
            SceneKit.Wire(SceneKit.Button("SettingsButton", buttons, "AYARLAR"), menu, nameof(MainMenuController.OpenSettings));
            var badge = SceneKit.Panel("GroupsBadge", groups.transform);
            SceneKit.Bind(menu, "groupsBadgeObject", badge.gameObject);
            SceneKit.Bind(menu, "groupsBadgeText", SceneKit.Text("Count", badge, "0"));
            SceneKit.Text("renk", content);
            content.gameObject.SetActive(true);
        }

        /// <summary>
        /// The match screen: the controllers on one object, the 3D board view with its camera, and under the
        /// Canvas the safe area GameResponsiveLayout lays out (BoardPanel, RightPanel and what it moves), the
        /// points P01..P24, bars, bear-off areas, dice, texts, popups and the buttons the scene wires.
        /// Checker templates lie outside the scene, as prefabs do.
        /// </summary>
        static void BuildBackgammonGame()
        {
            var managers = new GameObject("GameManager");
            // Every manager wakes together only at the end of the build, after all the Bind and
            // Wire calls.
            managers.SetActive(false);
            var game = managers.AddComponent<GameController>();
            var board = managers.AddComponent<BoardSetup>();
            managers.AddComponent<GameHistoryManager>();
            managers.AddComponent<MatchApi>();
            var debug = managers.AddComponent<OnlineDebugUI>();
            managers.AddComponent<OnlineMatchLoader>();

            var camera = SceneKit.Add<Camera>("Main Camera");
            // Tagged so that Camera.main resolves to it.
            camera.gameObject.tag = "MainCamera";
            var view3D = new GameObject("Board3D");
            // Board3DView wakes last, after the managers, once its camera, board and UI references
            // are bound.
            view3D.SetActive(false);
            var view = view3D.AddComponent<Board3DView>();
            var board3D = SceneKit.Obj("Board", view3D.transform).transform;

            var canvas = SceneKit.Canvas();
            var safeArea = SceneKit.Obj("SafeArea", canvas.transform, typeof(RectTransform)).GetComponent<RectTransform>();
            // Hidden so GameResponsiveLayout, added near the end, wakes with BoardPanel,
            // RightPanel and the popups already in place.
            safeArea.gameObject.SetActive(false);

            // Board.
            var boardPanel = SceneKit.Obj("BoardPanel", safeArea, typeof(RectTransform)).GetComponent<RectTransform>();
            var boardRoot = SceneKit.Obj("BoardRoot", boardPanel, typeof(RectTransform)).GetComponent<RectTransform>();
            var points = SceneKit.Obj("Points", boardRoot, typeof(RectTransform)).GetComponent<RectTransform>();
            // The "00" format pads to two digits, so i = 7 gives "P07"; siblings follow point
            // order 1 to 24.
            for (int i = 1; i <= 24; i++)
                SceneKit.Panel("P" + i.ToString("00"), points);
            var whiteBar = SceneKit.Obj("WhiteBar", boardRoot, typeof(RectTransform)).transform;
            var blackBar = SceneKit.Obj("BlackBar", boardRoot, typeof(RectTransform)).transform;
            var whiteOff = SceneKit.Panel("WhiteBearOffArea", boardRoot);
            var blackOff = SceneKit.Panel("BlackBearOffArea", boardRoot);
            // On the centre column, each bar in its colour's half and each bear-off area at its home's edge
            // (unrotated, White's home is the top right); Board3DView aligns their x with the 3D bar.
            ((RectTransform)whiteBar).anchoredPosition = new Vector2(0f, 150f);
            ((RectTransform)blackBar).anchoredPosition = new Vector2(0f, -150f);
            // The bear-off areas sit three times as far from the centre as the bars (450 against
            // 150).
            whiteOff.anchoredPosition = new Vector2(0f, 450f);
            blackOff.anchoredPosition = new Vector2(0f, -450f);
            board.whiteBearOffArea = whiteOff;
            board.blackBearOffArea = blackOff;
            board.whiteBearOffCountText = SceneKit.Text("WhiteBearOffCountText", whiteOff);
            board.blackBearOffCountText = SceneKit.Text("BlackBearOffCountText", blackOff);
            board.pointsParent = points;
            board.whiteBar = whiteBar;
            board.blackBar = blackBar;
            SceneKit.Bind(board, "boardRoot", boardRoot);

            // On a later load this returns the same template object, not a new one.
            board.whiteCheckerPrefab = CheckerPrefab("WhiteChecker");
            board.blackCheckerPrefab = CheckerPrefab("BlackChecker");

            // Dice: both images start in the left panel; the controller moves them to the turn's side.
            var leftDice = SceneKit.Obj("LeftDicePanel", boardPanel, typeof(RectTransform)).transform;
            var rightDice = SceneKit.Obj("RightDicePanel", boardPanel, typeof(RectTransform)).transform;
            SceneKit.Bind(game, "leftDicePanel", leftDice);
            SceneKit.Bind(game, "rightDicePanel", rightDice);
            // Both dice go under the left panel; the right panel starts empty.
            SceneKit.Bind(game, "dice1Image", SceneKit.Panel("Dice1Image", leftDice).GetComponent<Image>());
            SceneKit.Bind(game, "dice2Image", SceneKit.Panel("Dice2Image", leftDice).GetComponent<Image>());
            // faces[i] is named for the face value i + 1, so faces[0] is "1" and faces[5] is "6".
            var faces = new Sprite[6];
            for (int i = 0; i < 6; i++)
            {
                faces[i] = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                faces[i].name = (i + 1).ToString();
            }
            SceneKit.Bind(game, "diceSprites", faces);

            var functions = SceneKit.Obj("FunctionsPanel", boardPanel, typeof(RectTransform)).transform;
            var start = SceneKit.Button("StartButton", functions, "OYUNA BAŞLA");
            SceneKit.Bind(game, "startButton", start);
            SceneKit.Bind(game, "diceResultText", SceneKit.Text("DiceResultText", functions));
            var accept = SceneKit.Button("AcceptButton", boardPanel, "ONAY");
            SceneKit.Wire(accept, game, nameof(GameController.ConfirmTurn));
            var undo = SceneKit.Button("UnDoButton", boardPanel, "GERİ AL");
            // The target is the GameHistoryManager on the GameManager object, not a separate
            // object.
            SceneKit.Wire(undo, managers.GetComponent<GameHistoryManager>(), nameof(GameHistoryManager.UndoLastMove));

            // Right column.
            var right = SceneKit.Obj("RightPanel", safeArea, typeof(RectTransform)).transform;
            SceneKit.Obj("VoiceParticipantsPanel", right, typeof(RectTransform)).AddComponent<GameVoicePanel>();
            SceneKit.Bind(game, "scoreText", SceneKit.Text("ScoreText", right));
            SceneKit.Wire(SceneKit.Button("BackToLobbyButton", right, "LOBİYE DÖN"), game, nameof(GameController.BackToLobby));
            SceneKit.Bind(game, "turnTimerText", SceneKit.Text("TurnTimerText", right));
            SceneKit.Bind(game, "matchInfoText", SceneKit.Text("MatchInfoText", right));
            SceneKit.Wire(SceneKit.Button("GiveUpButton", right, "PES ET"), game, nameof(GameController.OpenGiveUpPanel));
            var giveUp = SceneKit.Panel("GiveUpPanel", right);
            SceneKit.Bind(game, "giveUpPanel", giveUp.gameObject);
            SceneKit.Bind(game, "giveUpQuestionText", SceneKit.Text("QuestionText", giveUp));
            SceneKit.Bind(game, "giveOnePointButtonText", PopupButton(giveUp, "GiveOnePointButton", game, nameof(GameController.GiveUpWithOnePoint)));
            SceneKit.Bind(game, "giveTwoPointsButtonText", PopupButton(giveUp, "GiveTwoPointsButton", game, nameof(GameController.GiveUpWithTwoPoints)));
            SceneKit.Bind(game, "giveUpCancelButtonText", PopupButton(giveUp, "CancelButton", game, nameof(GameController.CloseGiveUpPanel)));
            // Bound while still active and hidden only afterwards, so the controller gets
            // references to the hidden panel.
            giveUp.gameObject.SetActive(false);

            // Texts and popups over the board.
            var winnerText = SceneKit.Text("WinnerText", safeArea);
            // Hidden at build; the controller holds the reference and decides when to show it.
            winnerText.gameObject.SetActive(false);
            SceneKit.Bind(game, "winnerText", winnerText);
            var winnerPopup = SceneKit.Panel("WinnerPopup", safeArea);
            SceneKit.Bind(game, "winnerPopup", winnerPopup.gameObject);
            SceneKit.Bind(game, "winnerPopupQuestionText", SceneKit.Text("QuestionText", winnerPopup));
            // On the winner popup, yes starts a new hand and no returns to the lobby.
            SceneKit.Bind(game, "winnerPopupYesButtonText", PopupButton(winnerPopup, "YesButton", game, nameof(GameController.StartNewHand)));
            SceneKit.Bind(game, "winnerPopupNoButtonText", PopupButton(winnerPopup, "NoButton", game, nameof(GameController.BackToLobby)));
            winnerPopup.gameObject.SetActive(false);
            var matchEnd = SceneKit.Panel("MatchEndPopup", safeArea);
            SceneKit.Bind(game, "matchEndPopup", matchEnd.gameObject);
            SceneKit.Bind(game, "matchEndQuestionText", SceneKit.Text("QuestionText", matchEnd));
            // On the match-end popup, yes starts a new match; no returns to the lobby, as on the
            // winner popup.
            SceneKit.Bind(game, "matchEndYesButtonText", PopupButton(matchEnd, "YesButton", game, nameof(GameController.StartNewMatch)));
            SceneKit.Bind(game, "matchEndNoButtonText", PopupButton(matchEnd, "NoButton", game, nameof(GameController.BackToLobby)));
            matchEnd.gameObject.SetActive(false);
            var lost = SceneKit.Panel("ConnectionLostPanel", safeArea);
            SceneKit.Bind(game, "connectionLostPanel", lost.gameObject);
            SceneKit.Bind(game, "connectionLostText", SceneKit.Text("ConnectionLostText", lost));
            lost.gameObject.SetActive(false);
            var offer = SceneKit.Panel("ResignOfferPanel", safeArea);
            SceneKit.Bind(game, "resignOfferPanel", offer.gameObject);
            SceneKit.Bind(game, "resignOfferText", SceneKit.Text("ResignOfferText", offer));
            // The resign-offer labels are not bound to the controller, so their text is set here.
            PopupButton(offer, "AcceptResignButton", game, nameof(GameController.AcceptResignOffer)).text = "KABUL ET";
            PopupButton(offer, "RejectResignButton", game, nameof(GameController.RejectResignOffer)).text = "REDDET";
            offer.gameObject.SetActive(false);
            SceneKit.Bind(debug, "debugText", SceneKit.Text("OnlineDebugText", safeArea));

            SceneKit.Bind(view, "viewCamera", camera);
            SceneKit.Bind(view, "board", board3D);
            SceneKit.Bind(view, "boardPanel", boardPanel);
            SceneKit.Bind(view, "uiBoardRoot", boardRoot);
            SceneKit.Bind(view, "pointsParent", points);
            SceneKit.Bind(view, "acceptButton", (RectTransform)accept.transform);
            SceneKit.Bind(view, "undoButton", (RectTransform)undo.transform);

            // Added while SafeArea is still inactive, so the layout wakes only at the next line.
            safeArea.gameObject.AddComponent<GameResponsiveLayout>();
            // Wake order: layout first, then the managers, then the 3D view.
            safeArea.gameObject.SetActive(true);
            managers.SetActive(true);
            view3D.SetActive(true);
        }

        /// <summary>
        /// Static, so it outlives scene loads. The holder is reused by every later BackgammonGame
        /// build.
        /// </summary>
        static GameObject checkerPrefabs;

        /// <summary>
        /// A checker template kept like a prefab asset: outside every scene (under an inactive holder that
        /// survives loads), so clearing the board's checkers never reaches it.
        /// </summary>
        static GameObject CheckerPrefab(string name)
        {
            // Unity's == also treats a destroyed holder as null, so the holder is recreated if it
            // is ever destroyed.
            if (checkerPrefabs == null)
            {
                checkerPrefabs = new GameObject("CheckerPrefabs");
                checkerPrefabs.SetActive(false);
                // Kept inactive and moved out of the loaded scene, so scene unloads and board
                // clears leave the templates alone.
                UnityEngine.Object.DontDestroyOnLoad(checkerPrefabs);
            }
            // Looked up by name, so each colour's template is built only once for all loads.
            var found = checkerPrefabs.transform.Find(name);
            return found != null ? found.gameObject : SceneKit.Obj(name, checkerPrefabs.transform, typeof(RectTransform), typeof(Image));
        }

        /// <summary>A popup's button wired to the controller; returns its label, which the controller binds.</summary>
        static TMP_Text PopupButton(Transform popup, string name, UnityEngine.Object target, string method)
        {
            var button = SceneKit.Button(name, popup);
            SceneKit.Wire(button, target, method);
            // Passing true also finds the label when the popup is inactive.
            return button.GetComponentInChildren<TMP_Text>(true);
        }
    }
}
