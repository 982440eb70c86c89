using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>What the backgammon tests do as the player does: drags and taps on checkers, buttons by name.</summary>
    static class BackgammonKit
    {
        public static GameController Game => GameController.Instance;
        public static BoardSetup Board => BoardSetup.Instance;

        /// <summary>Presses an active, interactable button of the scene by name, as a tap does.</summary>
        public static void Press(string name) => TestKit.Press(name);

        public static T Named<T>(string name) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(c => c.name == name);

        public static Transform Point(int number) => Board.pointsParent.Find("P" + number.ToString("00"));

        public static List<Checker> CheckersOn(Transform parent) =>
            Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).GetComponent<Checker>()).Where(c => c != null).ToList();

        public static int AllCheckers() => Object.FindObjectsByType<Checker>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length;

        /// <summary>The top checker of a location: "P01".."P24", "BAR" (white's or black's bar by colour).</summary>
        public static Checker Top(string location, CheckerColor color)
        {
            Transform parent = location == "BAR" ? (color == CheckerColor.White ? Board.whiteBar : Board.blackBar) : Board.pointsParent.Find(location);
            return CheckersOn(parent).LastOrDefault(c => c.checkerColor == color);
        }

        /// <summary>
        /// Drags a checker and drops it on a point ("Pnn") or on its colour's bear-off area ("OFF"), at the drop
        /// target's screen position, as a finger would.
        /// </summary>
        public static void Drag(Checker checker, string target)
        {
            Transform drop = target == "OFF"
                ? (checker.checkerColor == CheckerColor.White ? Board.whiteBearOffArea : Board.blackBearOffArea)
                : Board.pointsParent.Find(target);
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, drop.position);
            Vector2 start = RectTransformUtility.WorldToScreenPoint(null, checker.transform.position);
            var data = new PointerEventData(EventSystem.current) { position = start, delta = Vector2.zero };
            checker.OnBeginDrag(data);
            data.delta = screen - start;
            data.position = screen;
            checker.OnDrag(data);
            checker.OnEndDrag(data);
        }

        /// <summary>A position as a snapshot: "W:P01:2,B:BAR:1,W:OFF:13", with the turn and dice.</summary>
        public static GameSnapshot Position(string stacks, CheckerColor turn, int die1, int die2)
        {
            var snapshot = new GameSnapshot { currentTurn = turn, die1 = die1, die2 = die2, isDouble = die1 == die2, doubleMovesLeft = die1 == die2 ? 4 : 0 };
            int white = 0, black = 0;
            foreach (var part in stacks.Split(','))
            {
                var bits = part.Split(':');
                var color = bits[0] == "W" ? CheckerColor.White : CheckerColor.Black;
                string location = bits[1] == "OFF" ? (color == CheckerColor.White ? "BEAR_OFF_WHITE" : "BEAR_OFF_BLACK") : bits[1];
                for (int i = 0, n = int.Parse(bits[2]); i < n; i++)
                {
                    int id = color == CheckerColor.White ? ++white : ++black;
                    snapshot.checkers.Add(new CheckerSaveData
                    {
                        checkerId = color + "_" + id.ToString("00"), location = location, color = color,
                        stackIndex = i, saveOrder = snapshot.checkers.Count,
                    });
                    if (location == "BEAR_OFF_WHITE") snapshot.whiteBearOffCount++;
                    if (location == "BEAR_OFF_BLACK") snapshot.blackBearOffCount++;
                }
            }
            return snapshot;
        }

        /// <summary>
        /// One legal move for the colour on turn, tried through drags with every available die and every checker
        /// (the bar first); true when one was made.
        /// </summary>
        public static bool MakeAnyMove(CheckerColor color)
        {
            var sources = new List<Checker>();
            var bar = Top("BAR", color);
            if (bar != null) sources.Add(bar);
            else
                for (int p = 1; p <= 24; p++)
                {
                    var top = Top("P" + p.ToString("00"), color);
                    if (top != null) sources.Add(top);
                }

            for (int die = 6; die >= 1; die--)
            {
                if (!Game.IsDieAvailable(die)) continue;
                foreach (var checker in sources)
                {
                    int from = checker.currentPointName == "BAR" ? (color == CheckerColor.White ? 0 : 25) : int.Parse(checker.currentPointName.Substring(1));
                    int to = color == CheckerColor.White ? from + die : from - die;
                    string target = to >= 1 && to <= 24 ? "P" + to.ToString("00") : "OFF";
                    string before = checker.currentPointName;
                    Drag(checker, target);
                    if (checker.currentPointName != before) return true;
                }
            }
            return false;
        }

        public static string Text(string name) => Named<TMP_Text>(name)?.text ?? "";

        public static bool RunUntil(Func<bool> condition, double seconds) => Engine.RunUntil(condition, seconds);
    }
}
