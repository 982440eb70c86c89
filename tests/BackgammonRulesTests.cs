using System;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Tests.BackgammonKit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// The move rules the game rests on, tried as the player tries them: a checker dragged on the board of the
    /// BackgammonGame scene, from a set position with set dice (the computer's driver stopped).
    /// </summary>
    public class BackgammonRulesTests : IDisposable
    {
        readonly string savedPlayer;

        public BackgammonRulesTests()
        {
            TestKit.Boot();
            savedPlayer = PlayerPrefs.GetString("PlayerId", "");
            PlayerPrefs.SetString("PlayerId", Guid.NewGuid().ToString());
            // A menu left open by an earlier test clears the bot mode in its Start: let it run first.
            TestKit.Frames(3);
            TavlaBotContext.Begin();
            Time.timeScale = 10f;
            TestKit.Load("BackgammonGame");
            Assert.True(RunUntil(() => TavlaBotMatch.Instance != null && Game.CurrentDie1 > 0, 10), "the board was not set up");
            Object.DestroyImmediate(TavlaBotMatch.Instance);
            // Drops resolve their point through the 3D board view.
            Assert.NotNull(Board3DView.Instance);
        }

        public void Dispose()
        {
            Time.timeScale = 1f;
            TavlaBotContext.Clear();
            PlayerPrefs.SetString("PlayerId", savedPlayer);
        }

        static void SetUp(string stacks, int die1, int die2)
        {
            var position = Position(stacks, CheckerColor.White, die1, die2);
            Board.ApplyRemoteBoardState(position);
            Game.LoadFromSnapshot(position);
            GameHistoryManager.Instance.ClearHistory();
            Engine.Run(0.5);
            Assert.Equal(30, AllCheckers());
        }

        [Theory]
        // A blot is hit: the black checker goes to its bar.
        [InlineData("W:P01:1,W:OFF:14,B:P04:1,B:P06:14", 3, 5, "P01", "P04", "P04", 1)]
        // A point held by two is blocked.
        [InlineData("W:P01:1,W:OFF:14,B:P04:2,B:P06:13", 3, 5, "P01", "P04", "P01", 0)]
        // A distance no die shows is refused.
        [InlineData("W:P01:1,W:OFF:14,B:P06:15", 3, 5, "P01", "P03", "P01", 0)]
        // With a checker on the bar only the bar checker moves: the other one is refused, by drag and by tap...
        [InlineData("W:BAR:1,W:P01:1,W:OFF:13,B:P10:15", 3, 5, "P01", "P04", "P01", 0)]
        [InlineData("W:BAR:1,W:P01:1,W:OFF:13,B:P10:15", 3, 5, "P01", "TAP", "P01", 0)]
        // ...and the bar checker enters on the die's point (a tap plays the higher die).
        [InlineData("W:BAR:1,W:P01:1,W:OFF:13,B:P10:15", 3, 5, "BAR", "P03", "P03", 0)]
        [InlineData("W:BAR:1,W:P01:1,W:OFF:13,B:P10:15", 3, 5, "BAR", "TAP", "P05", 0)]
        // Bearing off needs every checker home (19-24)...
        [InlineData("W:P20:1,W:P10:1,W:OFF:13,B:P02:15", 5, 3, "P20", "OFF", "P20", 0)]
        // ...and then takes the checker off, by drag or by tap.
        [InlineData("W:P20:1,W:P19:1,W:OFF:13,B:P02:15", 5, 3, "P20", "OFF", "BEAR_OFF_WHITE", 0)]
        [InlineData("W:P20:1,W:P19:1,W:OFF:13,B:P02:15", 5, 3, "P20", "TAP", "BEAR_OFF_WHITE", 0)]
        // When either die can be played but not both, the higher one must be: 1 is refused, 6 is played,
        // and a tap plays the 6.
        [InlineData("W:P10:1,W:OFF:14,B:P17:2,B:P05:13", 6, 1, "P10", "P11", "P10", 0)]
        [InlineData("W:P10:1,W:OFF:14,B:P17:2,B:P05:13", 6, 1, "P10", "P16", "P16", 0)]
        [InlineData("W:P10:1,W:OFF:14,B:P17:2,B:P05:13", 6, 1, "P10", "TAP", "P16", 0)]
        // A refused drag leaves the next tap its move.
        [InlineData("W:P10:1,W:OFF:14,B:P17:2,B:P05:13", 6, 1, "P10", "P11 TAP", "P16", 0)]
        public void ACheckerDraggedOrTapped_MovesOnlyWhereTheRulesAllow(string stacks, int die1, int die2, string from, string to, string endsOn, int blackOnBar)
        {
            SetUp(stacks, die1, die2);
            var checker = Top(from, CheckerColor.White);
            foreach (string step in to.Split(' '))
                if (step == "TAP") checker.OnPointerClick(null);
                else Drag(checker, step);
            Assert.Equal(endsOn, checker.currentPointName);
            Assert.Equal(blackOnBar, CheckersOn(Board.blackBar).Count);
            Assert.Equal(30, AllCheckers());
        }

        [Theory]
        // The last white checker off: 2 points when black bore off none, else 1.
        [InlineData("W:P24:1,W:OFF:14,B:P06:15", "2 - 0")]
        [InlineData("W:P24:1,W:OFF:14,B:P06:14,B:OFF:1", "1 - 0")]
        public void TheLastCheckerOff_EndsTheHand_ForTwoPointsOnlyWhenTheLoserBoreOffNone(string stacks, string score)
        {
            SetUp(stacks, 1, 2);
            Drag(Top("P24", CheckerColor.White), "OFF");
            Assert.True(Game.IsGameOver());
            Assert.Contains(" " + score + " ", Text("ScoreText"));
        }
    }
}
