using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using BradaRo.Okey;
using GameServer;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Tests.TestHttp;
using static Tests.OkeyTableTests;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Online Okey on the server's OkeyOnlineSession: a group table filled with the computer, and the random search.</summary>
    public class OkeyOnlineTests : IDisposable
    {
        static readonly string[] Prefs = { "PlayerId", "AccountSessionToken", "AccountSessionExpiresAt", "SelectedGroupId", "SelectedGroupName", "SelectedOkeyChallengeId" };
        readonly ServerState server;
        readonly Dictionary<string, string> savedPrefs;

        public OkeyOnlineTests()
        {
            TestKit.Boot();
            // The first launch signs in as a guest of its own first; the tests set their player after it.
            TestKit.AwaitStartSettled();
            server = TestKit.State;
            savedPrefs = TestKit.SavePrefs(Prefs);
            server.OkeyBotStepSeconds = 0.05;
        }

        public void Dispose()
        {
            TestKit.RestorePrefs(savedPrefs);
            server.OkeyBotStepSeconds = 0.25;
            server.OkeyRandomWaitSeconds = 30;
            OkeyPlayContext.Clear();
        }

        static (string id, string token) Guest() => TestHttp.Guest("okey-test");

        static OkeyOnlineView Act(string matchId, string playerId, string action, int tile = -1) =>
            JsonUtility.FromJson<OkeyOnlineView>(Send(HttpMethod.Post, $"/api/okey-matches/{matchId}/action",
                new { playerId, action, tile, groups = "", meldIndex = -1 }).text);

        /// <summary>A new group of this client's player with the others as members, selected in the Okey lobby's prefs.</summary>
        static string SignInToNewGroup(string me, string token, IEnumerable<string> members)
        {
            string groupId = GroupWith(me, "Okey ", members);
            PlayerPrefs.SetString("PlayerId", me);
            PlayerPrefs.SetString("AccountSessionToken", token);
            PlayerPrefs.SetString("AccountSessionExpiresAt", DateTime.UtcNow.AddDays(1).ToString("o"));
            PlayerPrefs.SetString("SelectedGroupId", groupId);
            PlayerPrefs.SetString("SelectedGroupName", "OKEY GRUBU");
            PlayerPrefs.SetInt("OkeyLobbyVariant", (int)OkeyVariant.Standard);
            return groupId;
        }

        static string DialogTitle(OkeyHud hud) => hud.transform.Find("Dialog/Box/Title").GetComponent<TMP_Text>().text;

        [Fact]
        public void GroupTable_FilledWithTheComputer_IsPlayedOnlineFromOkeyGame()
        {
            var (me, token) = Guest();
            var (other, _) = Guest();
            var (late, _) = Guest();
            string groupId = SignInToNewGroup(me, token, new[] { other, late });

            // OkeyLobby: a 15-minute table, opened from its row.
            TestKit.Load("OkeyLobby");
            var lobby = Object.FindFirstObjectByType<OkeyLobbyController>().transform;
            lobby.Find("Duration15Button").GetComponent<Button>().onClick.Invoke();
            var status = lobby.Find("StatusText").GetComponent<TMP_Text>();
            var rows = lobby.Find("TablesContent");
            Assert.True(Engine.RunUntil(() => status.text == "1 açık okey masası" && rows.childCount == 1, 10));
            rows.GetChild(0).GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyTableLobby", 5));

            // OkeyTableLobby: a second player joins over HTTP; the creator seats the computer in the rest.
            var seats = Object.FindFirstObjectByType<OkeyTableLobbyController>().transform;
            Assert.True(Engine.RunUntil(() => seats.Find("ActionButton").GetComponentInChildren<TMP_Text>(true).text == "MASAYI İPTAL ET", 5));
            string challengeId = PlayerPrefs.GetString("SelectedOkeyChallengeId", "");
            Assert.False(Post("/api/groups/challenges/join", new { challengeId, playerId = other }).GetProperty("isMatchReady").GetBoolean());
            Assert.True(Engine.RunUntil(() => seats.Find("FillBotsButton") != null && seats.Find("FillBotsButton").gameObject.activeSelf, 10));
            seats.Find("FillBotsButton").GetComponent<Button>().onClick.Invoke();

            OkeyOnlineController table = null;
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyGame"
                && (table = Object.FindFirstObjectByType<OkeyOnlineController>()) != null && Field<OkeyOnlineView>(table, "view") != null, 15));
            Assert.True(table.enabled);
            Assert.False(Object.FindFirstObjectByType<OkeyGameController>().enabled);
            string matchId = OkeyPlayContext.MatchId;
            var hud = Field<OkeyHud>(table, "hud");
            var tiles = Field<OkeyTileView[]>(table, "tiles");
            OkeyOnlineView View() => Field<OkeyOnlineView>(table, "view");
            Assert.Equal(0, View().seat);
            Assert.Equal(new[] { me, other }, View().participants.Take(2).Select(p => p.playerId).ToArray());
            Assert.Equal(new[] { 2, 3 }, View().guests);

            // The full table takes nobody else.
            Assert.Equal(404, Send(HttpMethod.Post, "/api/groups/challenges/join", new { challengeId, playerId = late }).status);

            // Seat 1 is on turn: a discard from this player is refused with the server's code.
            Assert.Equal(1, View().current);
            var refused = Act(matchId, me, "discard", View().hand[0]);
            Assert.True(refused.ok);
            Assert.Equal("NotYourTurn", refused.error);

            // The other player leaves; this player lets the computer play for them.
            Assert.Equal(200, Send(HttpMethod.Post, $"/api/okey-matches/{matchId}/leave", new { playerId = other, action = "leave", tile = 0, groups = "", meldIndex = 0 }).status);
            Assert.True(Engine.RunUntil(() => hud.DialogOpen && DialogTitle(hud) == "Oyuncu ayrıldı", 10));
            Press(hud, "Dialog/Box/Primary");

            // The computer plays round to this player: a tap on the pile draws, a double tap discards.
            bool MyDraw() => View().current == 0 && View().phase == 0 && !View().handOver
                && !Field<bool>(table, "dealing") && !Field<bool>(table, "busy") && !hud.DialogOpen;
            Assert.True(Engine.RunUntil(MyDraw, 20));

            // The other player comes back (their table polls again): the seat is theirs, not the computer's.
            Assert.Equal(200, Get($"/api/okey-matches/{matchId}/state?playerId={other}").status);
            Assert.True(Engine.RunUntil(() => !View().bots.Contains(1) && !View().exited.Contains(1) && MyDraw(), 5));
            var std = Field<OkeyGame>(table, "std");
            Tap(tiles[std.DrawPile[std.DrawPile.Count - 1]]);
            Assert.True(Engine.RunUntil(() => View().hand.Length == 15 && View().phase == 1 && !Field<bool>(table, "busy"), 10));
            int thrown = View().hand[0];
            Tap(tiles[thrown]);
            Tap(tiles[thrown]);
            Assert.True(Engine.RunUntil(() => View().discards[0].tiles.LastOrDefault() == thrown && View().current != 0, 10));

            // The next turn is the returned player's own: they draw and discard.
            var back = Act(matchId, other, "draw");
            Assert.Equal("", back.error);
            Assert.Equal("", Act(matchId, other, "discard", back.hand[0]).error);
            Assert.True(Engine.RunUntil(() => View().current == 0 || View().handOver, 20));

            // Leaving from the menu, and the other player again: the last human gone ends the table.
            Press(hud, "Safe Area/Menu Button");
            Press(hud, "Dialog/Box/Third");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyLobby", 10));
            Assert.Equal(200, Send(HttpMethod.Post, $"/api/okey-matches/{matchId}/leave", new { playerId = other, action = "leave", tile = 0, groups = "", meldIndex = 0 }).status);
            lock (server.Gate)
            {
                Assert.True(server.OkeyTables[matchId].Session.Cancelled);
                // The group's match is recorded as ended, its players (the computer's seats too) those of the table.
                Assert.True(server.Matches[matchId].IsFinished);
                Assert.Equal(server.OkeyTables[matchId].PlayerIds, server.Matches[matchId].Players.Select(p => p.PlayerId));
            }
        }

        [Fact]
        public void GroupTables_101OpenedAndCancelled_TheLastSeatTakenFromTheTableLobby_AndTheMatchResumedFromTheLobby()
        {
            var (me, token) = Guest();
            var people = Enumerable.Range(0, 3).Select(_ => Guest().id).ToArray();
            string groupId = SignInToNewGroup(me, token, people);

            // The lobby's 101 button sets the variant of the next table; this player opens one for 30 minutes and cancels it.
            TestKit.Load("OkeyLobby");
            Transform Lobby() => Object.FindFirstObjectByType<OkeyLobbyController>().transform;
            Lobby().Find("VariantYuzBirButton").GetComponent<Button>().onClick.Invoke();
            Lobby().Find("Duration30Button").GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => Lobby().Find("TablesContent").childCount == 1, 10));
            lock (server.Gate) Assert.Equal("Okey101", server.Challenges.Values.Single(c => c.GroupId == groupId).GameType);
            Lobby().Find("TablesContent").GetChild(0).GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyTableLobby", 5));
            Transform Seats() => Object.FindFirstObjectByType<OkeyTableLobbyController>().transform;
            Assert.True(Engine.RunUntil(() => Seats().Find("ActionButton").GetComponentInChildren<TMP_Text>(true).text == "MASAYI İPTAL ET", 5));
            Seats().Find("ActionButton").GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyLobby", 5));
            lock (server.Gate) Assert.DoesNotContain(server.Challenges.Values, c => c.GroupId == groupId);

            // Another member opens a standard table and a second sits down; this player takes a seat from the table's lobby.
            string challengeId = Post("/api/groups/challenges/create", new { groupId, playerId = people[0], validMinutes = 15, gameType = "Okey" })
                .GetProperty("challengeId").GetString();
            Post("/api/groups/challenges/join", new { challengeId, playerId = people[1] });
            Assert.True(Engine.RunUntil(() => Lobby().Find("TablesContent").childCount == 1, 10));
            Lobby().Find("TablesContent").GetChild(0).GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyTableLobby"
                && Seats().Find("StatusText").GetComponent<TMP_Text>().text.Contains("2/4"), 10));
            Assert.Equal("MASAYA KATIL", Seats().Find("ActionButton").GetComponentInChildren<TMP_Text>(true).text);
            Seats().Find("ActionButton").GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => Seats().Find("StatusText").GetComponent<TMP_Text>().text.Contains("3/4"), 5),
                Seats().Find("StatusText").GetComponent<TMP_Text>().text);

            // The fourth fills the table: the match opens here (the lobby's poll) and the others find it too.
            var full = Post("/api/groups/challenges/join", new { challengeId, playerId = people[2] });
            Assert.True(full.GetProperty("isMatchReady").GetBoolean());
            string matchId = full.GetProperty("matchId").GetString();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyGame" && OkeyPlayContext.MatchId == matchId, 10));
            Assert.Equal(matchId, JsonDocument.Parse(Send(HttpMethod.Get, $"/api/matches/challenge-active?challengeId={challengeId}&playerId={people[0]}").text)
                .RootElement.GetProperty("match").GetProperty("matchId").GetString());

            // Back in the lobby without leaving the table, the running match is offered and reopens.
            TestKit.Load("OkeyLobby");
            Assert.True(Engine.RunUntil(() => Lobby().Find("TablesContent").childCount == 1
                && Lobby().Find("TablesContent").GetChild(0).GetComponentInChildren<TMP_Text>(true).text.StartsWith("SÜREN MAÇINA DÖN"), 10));
            OkeyPlayContext.Clear();
            Lobby().Find("TablesContent").GetChild(0).GetComponent<Button>().onClick.Invoke();
            OkeyOnlineController table = null;
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyGame" && OkeyPlayContext.MatchId == matchId
                && (table = Object.FindFirstObjectByType<OkeyOnlineController>()) != null && Field<OkeyOnlineView>(table, "view") != null, 10));
            Assert.Equal(4, Field<OkeyOnlineView>(table, "view").participants.Length);
        }

        /// <summary>
        /// A 101 table for this player and another, the computer in the other two seats, opened as the table lobby opens
        /// it. The other player's end vote is rejected, this player's own proposed and withdrawn; the other leaves and
        /// the computer takes the seat. Then ÇİFT AÇ, taking the okey, laying off, the discard taken and given back, and
        /// at the end of the pile the next hand, each sent as an action and shown from the server's view.
        /// </summary>
        [Fact]
        public void YuzBirTable_VotesBotTakeoverMeldsOkeyLayOffReturnAndNextHand()
        {
            var (me, _) = Guest();
            var (other, _) = Guest();
            OkeyServerTable t;
            int ten, wild;
            lock (server.Gate)
            {
                t = server.StartOkeyTable(OkeyVariant.YuzBir, new[] { me, other, null, null }, new[] { "Ben", "Öteki", "Bilgisayar 3", "Bilgisayar 4" });
                (_, ten, wild) = RigOkeyToTake(t.Session.YuzBir);
            }
            var game = t.Session.YuzBir;
            PlayerPrefs.SetString("PlayerId", me);
            OkeyTableLobbyController.OpenGame(t.Id, "Okey101");
            OkeyOnlineController table = null;
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyGame"
                && (table = Object.FindFirstObjectByType<OkeyOnlineController>()) != null && Field<OkeyOnlineView>(table, "view") != null, 15));
            var hud = Field<OkeyHud>(table, "hud");
            var tiles = Field<OkeyTileView[]>(table, "tiles");
            OkeyOnlineView View() => Field<OkeyOnlineView>(table, "view");
            bool Idle() => !Field<bool>(table, "dealing") && !Field<bool>(table, "busy");
            Assert.Equal(1, View().variant);

            // The other player proposes ending the game; this player is asked and rejects it.
            Assert.Equal("", Act(t.Id, other, "endvote").error);
            Assert.True(Engine.RunUntil(() => hud.DialogOpen && DialogTitle(hud) == "Oyunu bitirme önerisi", 10));
            Press(hud, "Dialog/Box/Secondary");
            Assert.True(Engine.RunUntil(() => Idle() && View().endVotes.Length == 0, 5));
            Assert.Equal(0, t.Session.EndVotes);

            // The menu proposes ending, and the same button withdraws it.
            Press(hud, "Safe Area/Menu Button");
            Press(hud, "Dialog/Box/Primary");
            Assert.True(Engine.RunUntil(() => Idle() && View().endVotes.SequenceEqual(new[] { 0 }), 5));
            Press(hud, "Safe Area/Menu Button");
            Press(hud, "Dialog/Box/Primary");
            Assert.True(Engine.RunUntil(() => Idle() && View().endVotes.Length == 0, 5));

            // The other player (first to play) leaves; the computer plays on for them.
            Assert.Equal(200, Send(HttpMethod.Post, $"/api/okey-matches/{t.Id}/leave", new { playerId = other, action = "leave", tile = 0, groups = "", meldIndex = 0 }).status);
            Assert.True(Engine.RunUntil(() => hud.DialogOpen && DialogTitle(hud) == "Oyuncu ayrıldı", 10));
            Press(hud, "Dialog/Box/Primary");
            Assert.True(Engine.RunUntil(() => t.Session.IsBot(1), 5));

            bool MyTurn(int phase) => View().current == 0 && View().phase == phase && !View().handOver && Idle() && !hud.DialogOpen;
            Assert.True(Engine.RunUntil(() => MyTurn(0), 20));
            var yb = Field<Okey101Game>(table, "yb");
            Tap(tiles[yb.DrawPile[yb.DrawPile.Count - 1]]);
            Assert.True(Engine.RunUntil(() => MyTurn(1), 5));

            // ÇİFT AÇ: the server lays my five pairs.
            Press(hud, "Safe Area/Action ÇİFT AÇ");
            Assert.True(Engine.RunUntil(() => Idle() && View().opened[0] == (int)Okey101Open.Pairs, 5));
            Assert.Equal(5, View().melds.Count(m => m.owner == 0));

            // My 10 on the okey of seat 2's meld takes it back into my hand; the okey goes back on that run as its end.
            Engine.Run(0.5);
            Drag(tiles[ten], ScreenOf(tiles[wild].transform.position));
            Assert.True(Engine.RunUntil(() => Idle() && View().hand.Contains(wild), 5));
            Assert.DoesNotContain(ten, View().hand);
            Engine.Run(0.5);
            Drag(tiles[wild], ScreenOf(tiles[ten].transform.position));
            Assert.True(Engine.RunUntil(() => Idle() && !View().hand.Contains(wild), 5));
            Assert.Contains(View().melds, m => m.owner == 2 && m.tiles.Contains(wild) && m.tiles.Contains(ten));
            yb = Field<Okey101Game>(table, "yb");
            int thrown = yb.Hands[0].First(x => yb.DiscardPenaltyKind(0, x) == 0);
            Tap(tiles[thrown]);
            Tap(tiles[thrown]);
            Assert.True(Engine.RunUntil(() => Idle() && View().current != 0, 5));

            // Next turn: the last discard taken, then given back with GERİ BIRAK for 101.
            Assert.True(Engine.RunUntil(() => MyTurn(0), 20));
            yb = Field<Okey101Game>(table, "yb");
            int taken = yb.AvailableDiscard();
            Tap(tiles[taken]);
            Assert.True(Engine.RunUntil(() => Idle() && View().takenDiscard == taken, 5));
            hud.transform.Find("Safe Area/Action GERİ BIRAK").GetComponent<Button>().onClick.Invoke();
            Press(hud, "Dialog/Box/Primary");
            Assert.True(Engine.RunUntil(() => Idle() && !View().hand.Contains(taken), 5));
            Assert.Equal(101, View().penalties[0]);

            // The pile runs down to its last tile; after my discard and the next seat's the hand is over, and YENİ EL deals the next.
            lock (server.Gate)
            {
                game.Discards[2].InsertRange(0, game.DrawPile.Take(game.DrawPile.Count - 1));
                game.DrawPile.RemoveRange(0, game.DrawPile.Count - 1);
            }
            yb = Field<Okey101Game>(table, "yb");
            thrown = yb.Hands[0].First(x => yb.DiscardPenaltyKind(0, x) == 0);
            Tap(tiles[thrown]);
            Tap(tiles[thrown]);
            Assert.True(Engine.RunUntil(() => hud.DialogOpen && DialogTitle(hud) == "Taşlar bitti", 15));
            Press(hud, "Dialog/Box/Primary");
            Assert.True(Engine.RunUntil(() => View().handNumber == 2 && !View().handOver, 10));
            Assert.Equal(2, game.HandNumber);
        }

        [Fact]
        public void RandomSearch_CancelledThenPairedWithThreeOthers()
        {
            server.OkeyRandomWaitSeconds = 300;
            var (me, token) = Guest();
            OpenOkeyOpponentChoice(me, token);
            var standard = GameObject.Find("StandardButton").GetComponent<Button>();
            standard.onClick.Invoke();
            bool Searching() { lock (server.Gate) return server.OkeySearches.ContainsKey(me); }
            Assert.True(Engine.RunUntil(Searching, 10));

            // VAZGEÇ cancels the search on the server.
            GameObject.Find("CloseButton").GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => !Searching(), 10));

            // Three others are searching; this player's next search seats the four.
            var others = Enumerable.Range(0, 3).Select(_ => Guest()).ToArray();
            foreach (var (id, otherToken) in others)
                Assert.Equal("searching", Post("/api/okey-random/search", new { playerId = id, variant = 0 }, otherToken).GetProperty("status").GetString());
            standard.onClick.Invoke();
            OkeyOnlineController table = null;
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyGame"
                && (table = Object.FindFirstObjectByType<OkeyOnlineController>()) != null && Field<OkeyOnlineView>(table, "view") != null, 15));
            Assert.True(OkeyPlayContext.IsRandom);
            string matchId = OkeyPlayContext.MatchId;
            var view = Field<OkeyOnlineView>(table, "view");
            Assert.Equal(4, view.participants.Length);
            Assert.Empty(view.guests);
            foreach (var (id, otherToken) in others)
            {
                var found = Post("/api/okey-random/search", new { playerId = id, variant = 0 }, otherToken);
                Assert.Equal("matched", found.GetProperty("status").GetString());
                Assert.Equal(matchId, found.GetProperty("matchId").GetString());
            }

            // Leaving a random match returns to the game selection it came from.
            var hud = Field<OkeyHud>(table, "hud");
            Press(hud, "Safe Area/Menu Button");
            Press(hud, "Dialog/Box/Third");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "GameSelection", 10));

            // A search with a session the server does not know is refused.
            Assert.Equal(401, Send(HttpMethod.Post, "/api/okey-random/search", new { playerId = me, variant = 0 }, "unknown").status);
        }
    }
}
