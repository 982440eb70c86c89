using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BradaRo.Okey;
using GameServer;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Tests.OkeyTableTests;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Online Okey on the server's OkeyOnlineSession: a group table filled with the computer, and the random search.</summary>
    public class OkeyOnlineTests : IDisposable
    {
        static readonly HttpClient Http = new HttpClient();
        static readonly string[] Prefs = { "PlayerId", "AccountSessionToken", "AccountSessionExpiresAt", "SelectedGroupId", "SelectedGroupName", "SelectedOkeyChallengeId" };
        readonly ServerState server;
        readonly Dictionary<string, string> savedPrefs = new Dictionary<string, string>();

        public OkeyOnlineTests()
        {
            TestKit.Boot();
            // The first launch signs in as a guest of its own first; the tests set their player after it.
            Engine.RunUntil(() => SceneManager.GetActiveScene().name != "SignUp", 15);
            server = TestKit.State;
            foreach (var key in Prefs) savedPrefs[key] = PlayerPrefs.GetString(key, "");
            server.OkeyBotStepSeconds = 0.05;
        }

        public void Dispose()
        {
            foreach (var pair in savedPrefs) PlayerPrefs.SetString(pair.Key, pair.Value);
            server.OkeyBotStepSeconds = 0.25;
            server.OkeyRandomWaitSeconds = 30;
            OkeyPlayContext.Clear();
        }

        static (int status, string text) Send(HttpMethod method, string path, object body = null, string token = null)
        {
            var request = new HttpRequestMessage(method, TestKit.ServerUrl.TrimEnd('/') + path);
            if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Add("X-Session-Token", token);
            var response = Http.Send(request);
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        static JsonElement Post(string path, object body, string token = null)
        {
            var (status, text) = Send(HttpMethod.Post, path, body, token);
            Assert.True(status == 200, path + ": " + text);
            return JsonDocument.Parse(text).RootElement.Clone();
        }

        static (string id, string token) Guest()
        {
            var guest = Post("/api/auth/guest", new { guestId = Guid.NewGuid().ToString(), deviceId = "okey-test", deviceName = "test" });
            return (guest.GetProperty("playerId").GetString(), guest.GetProperty("sessionToken").GetString());
        }

        static OkeyOnlineView Act(string matchId, string playerId, string action, int tile = -1) =>
            JsonUtility.FromJson<OkeyOnlineView>(Send(HttpMethod.Post, $"/api/okey-matches/{matchId}/action",
                new { playerId, action, tile, groups = "", meldIndex = -1 }).text);

        static string DialogTitle(OkeyHud hud) => hud.transform.Find("Dialog/Box/Title").GetComponent<TMP_Text>().text;

        [Fact]
        public void GroupTable_FilledWithTheComputer_IsPlayedOnlineFromOkeyGame()
        {
            var (me, token) = Guest();
            var (other, _) = Guest();
            var (late, _) = Guest();
            string groupId = Post("/api/groups/create", new { ownerPlayerId = me, groupName = "Okey " + Guid.NewGuid().ToString("N").Substring(0, 8) })
                .GetProperty("groupId").GetString();
            lock (server.Gate)
                foreach (var id in new[] { other, late })
                    server.Groups[groupId].Members.Add(new GroupMemberRecord { PlayerId = id, Role = "Member", JoinedAt = DateTime.UtcNow });
            PlayerPrefs.SetString("PlayerId", me);
            PlayerPrefs.SetString("AccountSessionToken", token);
            PlayerPrefs.SetString("AccountSessionExpiresAt", DateTime.UtcNow.AddDays(1).ToString("o"));
            PlayerPrefs.SetString("SelectedGroupId", groupId);
            PlayerPrefs.SetString("SelectedGroupName", "OKEY GRUBU");
            PlayerPrefs.SetInt("OkeyLobbyVariant", (int)OkeyVariant.Standard);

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
            Assert.Equal(404, Send(HttpMethod.Post, "/api/groups/challenges/join", new { challengeId, playerId = late }).Item1);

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
            var std = Field<OkeyGame>(table, "std");
            Tap(tiles[std.DrawPile[std.DrawPile.Count - 1]]);
            Assert.True(Engine.RunUntil(() => View().hand.Length == 15 && View().phase == 1 && !Field<bool>(table, "busy"), 10));
            int thrown = View().hand[0];
            Tap(tiles[thrown]);
            Tap(tiles[thrown]);
            Assert.True(Engine.RunUntil(() => View().discards[0].tiles.LastOrDefault() == thrown && View().current != 0, 10));
            Assert.True(Engine.RunUntil(() => View().current == 0 || View().handOver, 20));

            // Leaving from the menu: the last human gone ends the table.
            Press(hud, "Safe Area/Menu Button");
            Press(hud, "Dialog/Box/Third");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OkeyLobby", 10));
            lock (server.Gate) Assert.True(server.OkeyTables[matchId].Session.Cancelled);
        }

        [Fact]
        public void RandomSearch_CancelledThenPairedWithThreeOthers()
        {
            server.OkeyRandomWaitSeconds = 300;
            var (me, token) = Guest();
            PlayerPrefs.SetString("PlayerId", me);
            PlayerPrefs.SetString("AccountSessionToken", token);
            PlayerPrefs.SetString("AccountSessionExpiresAt", DateTime.UtcNow.AddDays(1).ToString("o"));
            TestKit.Load("GameSelection");
            var selection = Object.FindFirstObjectByType<GameSelectionController>().transform;
            selection.Find("OkeyButton").GetComponent<Button>().onClick.Invoke();
            GameObject.Find("BotsButton").GetComponent<Button>().onClick.Invoke();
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

            // A search with a session the server does not know is refused.
            Assert.Equal(401, Send(HttpMethod.Post, "/api/okey-random/search", new { playerId = me, variant = 0 }, "unknown").Item1);
        }
    }
}
