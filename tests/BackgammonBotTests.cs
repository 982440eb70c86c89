/*
 * Drives whole hands against the computer through the scene objects a player uses, with
 * BackgammonKit's Press, drag-based MakeAnyMove and RunUntil, which runs frames until a condition
 * holds or its time limit passes. Every test starts through StartFromMainMenu and then waits on
 * scene state such as the dice, WinnerText or ScoreText. The constructor gives each test a new
 * player id and clears the saved match state. Dispose puts back the time scale, the bot auto-play
 * flag, the bot context and the earlier player id, because all of these are static or persisted
 * and would otherwise carry into later tests.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Tests.BackgammonKit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Backgammon against the computer, from MainMenu, through the scene's checkers and buttons.</summary>
    public class BackgammonBotTests : IDisposable
    {
        /// <summary>
        /// The player id that was stored before the test replaced it, so that Dispose can write it
        /// back. It is empty when no id was stored.
        /// </summary>
        readonly string savedPlayer;

        public BackgammonBotTests()
        {
            TestKit.Boot();
            savedPlayer = PlayerPrefs.GetString("PlayerId", "");
            // xUnit builds a new instance for each test, so each test plays under a fresh random
            // id.
            PlayerPrefs.SetString("PlayerId", Guid.NewGuid().ToString());
            PlayerPrefs.SetString("PlayerDisplayName", "Deneme");
            // The online tests set these two prefs to open a match as a spectator, so they are
            // reset here before a bot match is opened.
            PlayerPrefs.DeleteKey("CurrentMatchId");
            PlayerPrefs.SetInt("IsSpectator", 0);
        }

        public void Dispose()
        {
            // The time scale and the bot flags are static. Without this reset the next test would
            // run sped up, or with the bot still playing the human seat.
            Time.timeScale = 1f;
            TavlaBotMatch.AutoPlayHuman = false;
            TavlaBotContext.Clear();
            PlayerPrefs.SetString("PlayerId", savedPlayer);
        }

        /// <summary>Opens a bot match from MainMenu's computer button and waits for the set-up board.</summary>
        static void StartFromMainMenu()
        {
            TestKit.Load("MainMenu");
            Press("ComputerOpponentButton");
            // Waits up to 10 seconds for the scene switch, for both singletons, and for all 30
            // checkers. Counting the checkers keeps the test from acting before the board is laid
            // out.
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "BackgammonGame" && Board != null
                && TavlaBotMatch.Instance != null && AllCheckers() == 30, 10), "the bot match did not start");
        }

        /// <summary>
        /// Reads the first "number - number" pair in ScoreText as (white, black). If no pair is
        /// found, the groups are empty and int.Parse throws, which fails the test.
        /// </summary>
        static (int white, int black) Score()
        {
            var m = Regex.Match(Text("ScoreText"), @"(\d+) - (\d+)");
            return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        }

        [Fact]
        public void HumanAgainstComputer_PlaysAHandThroughCheckersAndButtons_AndScoresIt()
        {
            StartFromMainMenu();
            // The human seat is white, so every move below is made for white.
            Assert.Equal(CheckerColor.White, ServerConnection.Instance.MyColor);
            // The voice panel is hidden in a match against the computer.
            Assert.True(RunUntil(() => !Named<RectTransform>("VoiceParticipantsPanel").gameObject.activeSelf, 5));
            // Speeds up scaled time so the computer's timed play finishes well inside the
            // 240-second wait.
            Time.timeScale = 40f;
            bool undone = false;
            var winner = Named<TMPro.TMP_Text>("WinnerText");
            int whiteOff = 0, blackOff = 0;

            // The body runs once per RunUntil check. It records the bear-off counts when
            // WinnerText appears. Otherwise it plays white's whole turn whenever white has dice,
            // and returns false to keep running.
            bool handOver = RunUntil(() =>
            {
                if (winner.gameObject.activeSelf)
                {
                    whiteOff = CheckersOn(Board.whiteBearOffArea).Count;
                    blackOff = CheckersOn(Board.blackBearOffArea).Count;
                    return true;
                }
                // There is nothing to do until white is on turn locally with rolled dice.
                // CurrentDie1 is 0 before the roll.
                if (Game.CurrentTurn != CheckerColor.White || !Game.IsLocalPlayersTurn() || Game.CurrentDie1 == 0) return false;

                if (!undone)
                {
                    // The first move is taken back with UnDoButton: the same position and dice come back.
                    string before = Snapshot();
                    // If these dice allow no move, the undo check waits for a later turn, because
                    // the flag is still false.
                    if (!MakeAnyMove(CheckerColor.White)) return false;
                    Assert.NotEqual(before, Snapshot());
                    Press("UnDoButton");
                    Assert.True(RunUntil(() => Snapshot() == before, 5), "undo did not restore the board");
                    undone = true;
                }

                // Moving stops when no die is left or when no drag is accepted, since the dice can
                // block the remaining moves.
                while (Game.HasAvailableMoveDie() && MakeAnyMove(CheckerColor.White)) { }
                // After the winning move the hand is already over, so there is nothing to accept.
                if (!Game.IsGameOver()) Press("AcceptButton");
                return false;
            }, 240);

            Assert.True(handOver, "the hand did not end");
            var (white, black) = Score();
            // 15 off wins; the loser's borne-off count makes it 1 point, none makes it 2.
            Assert.True(whiteOff == 15 || blackOff == 15);
            // Example: white has 15 off and black has 3 off, so expected is 1 and the score must
            // be (1, 0). If black had 0 off, expected would be 2 and the score (2, 0).
            int expected = (whiteOff == 15 ? blackOff : whiteOff) == 0 ? 2 : 1;
            Assert.Equal(whiteOff == 15 ? (expected, 0) : (0, expected), (white, black));

            // A new hand starts from the opening position.
            Assert.True(RunUntil(() => !winner.gameObject.activeSelf && CheckersOn(Point(1)).Count == 2 && CheckersOn(Point(24)).Count == 2, 20));
        }

        /// <summary>
        /// Puts the game's turn and dice state and the board's checkers into one JSON string, so
        /// two positions compare as plain strings. The undo check relies on equal strings meaning
        /// the same position and dice.
        /// </summary>
        static string Snapshot()
        {
            var snapshot = new GameSnapshot();
            Game.WriteToSnapshot(snapshot);
            Board.WriteToSnapshot(snapshot);
            return JsonUtility.ToJson(snapshot);
        }

        [Fact]
        public void ComputerAgainstComputer_PlaysToFive_SharesTheResult_AndReturnsToMainMenu()
        {
            // The bot also plays the human seat, so the match runs to its end with no input.
            TavlaBotMatch.AutoPlayHuman = true;
            StartFromMainMenu();
            Time.timeScale = 120f;

            Assert.True(RunUntil(() => Game.IsMatchFinished, 300), "the match did not finish");
            var (white, black) = Score();
            // XOR fails the test when both sides or neither side reached 5. The failure message
            // shows the score.
            Assert.True(white >= 5 ^ black >= 5, white + " - " + black);
            Assert.Contains("MAÇI KAZANDI", Text("WinnerText"));

            // Deleting the folder first means the check after the share counts only the PNG
            // written by this press.
            string card = Path.Combine(Application.temporaryCachePath, "paylasim");
            if (Directory.Exists(card)) Directory.Delete(card, true);
            Assert.True(RunUntil(() => Named<UnityEngine.UI.Button>("ResultShareButton") != null, 5));
            Press("ResultShareButton");
            Assert.True(Directory.Exists(card) && Directory.GetFiles(card, "*.png").Length == 1);

            // The finished match returns to MainMenu by itself. The two frames after that let the
            // new scene start before the bot context is checked as cleared.
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 15));
            TestKit.Frames(2);
            Assert.False(TavlaBotContext.Active);
        }

        [Theory]
        [InlineData("GiveOnePointButton", 1)]
        [InlineData("GiveTwoPointsButton", 2)]
        [InlineData("CancelButton", 0)]
        public void GivingUp_EndsTheHandForTheChosenPoints_AndLeavingReturnsToMainMenu(string choice, int points)
        {
            StartFromMainMenu();
            // Waits for the first dice so that giving up happens inside a running hand.
            Assert.True(RunUntil(() => Game.CurrentDie1 > 0, 10));
            Press("GiveUpButton");
            Assert.True(Named<RectTransform>("GiveUpPanel").gameObject.activeSelf);
            Press(choice);
            // In a bot match the computer takes the hand; cancelling leaves it running.
            Assert.True(RunUntil(() => Score() == (0, points), 5), Text("ScoreText"));
            Assert.False(Named<RectTransform>("GiveUpPanel").gameObject.activeSelf);

            // Leaving a bot match goes straight back to MainMenu.
            Press("BackToLobbyButton");
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 5));
        }
    }
}
