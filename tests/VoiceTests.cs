using System;
using System.Collections.Generic;
using System.Linq;
using GameServer;
using Microsoft.AspNetCore.SignalR.Client;
using TMPro;
using Unity.Services.Authentication;
using Unity.Services.Vivox;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Tests.TestHttp;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Voice chat in online backgammon matches against the in-process server: this client enters its match from
    /// the group lobby (or from a random search) and GameVivoxVoiceController takes it from there; the other
    /// player acts through plain HTTP and hub calls, and takes its place in the channel through the server stand-in's
    /// voice channels, as its own client's Vivox stand-in would.
    /// </summary>
    public class VoiceTests : IDisposable
    {
        static readonly string[] Prefs = { "PlayerId", "AccountSessionToken", "PlayerDisplayName", "CurrentMatchId" };
        readonly ServerState server;
        readonly Dictionary<string, string> saved;

        public VoiceTests()
        {
            TestKit.Boot();
            server = TestKit.State;
            // The start's own guest sign-in is let finish first: it ends by opening GameSelection.
            TestKit.AwaitStartSettled();
            saved = TestKit.SavePrefs(Prefs);
            // Each test starts logged out of voice, as after a fresh launch.
            VivoxService.Instance.LogoutAsync().Wait();
        }

        public void Dispose()
        {
            TestKit.RestorePrefs(saved);
            PlayerPrefs.SetInt("IsSpectator", 0);
            PlayerPrefs.DeleteKey("IsRandomMatch");
            TavlaBotContext.Clear();
        }

        [Fact]
        public void GroupMatch_JoinsTheChannelWithServerTokens_ShowsAndMutesAParticipant_AndReleasesOnLeaving()
        {
            int tokens = VivoxStandIn.TokenActions.Count;
            var (me, other, matchId) = EnterGroupMatch("Deniz", "Ece");
            string channel = "match-" + Guid.Parse(matchId).ToString("N");
            Assert.True(Engine.RunUntil(() => VivoxService.Instance.ActiveChannels.ContainsKey(channel), 20), "the match channel was not joined");
            Engine.Frame();

            // Both the login and the join took their token from voice/token, which gave this player a lease.
            Assert.Equal(new[] { "login", "join" }, VivoxStandIn.TokenActions.Skip(tokens).ToArray());
            Assert.Equal(AuthenticationService.Instance.PlayerId, Lease(me.id, matchId).VoicePlayerId);
            Assert.False(VivoxService.Instance.IsInputDeviceMuted);
            // The permission was asked for before the join (granted here), so the button is live, not "İZİN".
            Assert.Equal("AÇIK", Named<Button>("MicrophoneButton").GetComponentInChildren<TMP_Text>().text);

            // The microphone button mutes and unmutes the input.
            TestKit.Press("MicrophoneButton");
            Assert.True(VivoxService.Instance.IsInputDeviceMuted);
            TestKit.Press("MicrophoneButton");
            Assert.False(VivoxService.Instance.IsInputDeviceMuted);

            // This client is in the channel that every client reaches, under the voice id of its login.
            string members = "/vivox/channels/" + channel;
            Assert.Contains(AuthenticationService.Instance.PlayerId, MemberIds(members));

            // The other player takes voice too (its own lease puts it on the server's roster) and joins the channel as
            // its client would; the list drops down from the panel's header.
            // Someone in the channel without a lease from the server is not on the roster and not listed.
            Post(members + "/join", new { playerId = "stranger-voice", displayName = "Yabancı" });
            Post("/api/voice/token", new { playerId = other.id, matchId, voicePlayerId = "ece-voice", action = "join" }, other.token);
            Post(members + "/join", new { playerId = "ece-voice", displayName = "Ece" });
            var grid = Named<RectTransform>("ParticipantGrid");
            Assert.True(Engine.RunUntil(() => grid.childCount > 0 && grid.GetChild(0).Find("Name").GetComponent<TMP_Text>().text == "Ece", 10), "the participant is not listed");
            Assert.Equal(1, grid.childCount);
            TestKit.Press("ParticipantsButton");
            Assert.True(grid.gameObject.activeSelf);
            var row = grid.GetChild(0);
            Assert.Equal("Ece", row.Find("Name").GetComponent<TMP_Text>().text);
            Assert.Equal("KİŞİLER (1)", Named<Button>("ParticipantsButton").GetComponentInChildren<TMP_Text>().text);

            // Speaking lights the row.
            var ece = Participant(channel, "ece-voice");
            var light = row.Find("Speaking").GetComponent<Image>();
            var silent = light.color;
            VivoxStandIn.SetSpeech(ece, true, 0.8);
            Assert.True(Engine.RunUntil(() => light.color != silent, 5), "speaking is not shown");

            // Muting her is local, and holds when she leaves and comes back.
            TestKit.Press(row.Find("MuteButton").GetComponent<Button>());
            Assert.True(ece.IsMuted);
            Post(members + "/leave", new { playerId = "ece-voice" });
            Assert.True(Engine.RunUntil(() => Participant(channel, "ece-voice") == null, 5), "her leaving is not seen");
            Post(members + "/join", new { playerId = "ece-voice", displayName = "Ece" });
            Assert.True(Engine.RunUntil(() => Participant(channel, "ece-voice") != null, 5), "her return is not seen");
            Assert.True(Participant(channel, "ece-voice").IsMuted);

            // Leaving the game scene leaves the channel, for the others too, and gives the lease back.
            TestKit.Load("MainMenu");
            Assert.True(Engine.RunUntil(() => !HasLease(me.id, matchId), 10), "the lease was not released");
            Assert.False(VivoxService.Instance.ActiveChannels.ContainsKey(channel));
            Assert.DoesNotContain(AuthenticationService.Instance.PlayerId, MemberIds(members));
        }

        [Fact]
        public void RefusedHeartbeat_SwitchesVoiceOff_ForTheRestOfTheMatch()
        {
            var (me, _, matchId) = EnterGroupMatch("Filiz", "Gül");
            string channel = "match-" + Guid.Parse(matchId).ToString("N");
            Assert.True(Engine.RunUntil(() => VivoxService.Instance.ActiveChannels.ContainsKey(channel), 20), "the match channel was not joined");
            Engine.Frame();

            // The server drops the lease; the heartbeat 30 s after the join is refused and voice goes off.
            lock (server.Gate) server.VoiceLeases.Remove(Lease(me.id, matchId).LeaseId);
            Assert.True(Engine.RunUntil(() => !VivoxService.Instance.ActiveChannels.ContainsKey(channel), 45), "voice stayed on");
            Engine.Run(0.5);                                                   // the leave at the voice service completes
            Assert.True(VivoxService.Instance.IsInputDeviceMuted);

            // From then on the microphone button no longer opens the input.
            TestKit.Press("MicrophoneButton");
            TestKit.Press("MicrophoneButton");
            Assert.False(GameVoicePanel.Instance.IsMicrophoneMuted);
            Assert.True(VivoxService.Instance.IsInputDeviceMuted);
            TestKit.Load("MainMenu");
        }

        [Fact]
        public void RandomMatch_GetsNoVoice()
        {
            var me = Guest("voice-random");
            PlayerPrefs.SetString("PlayerId", me.id);
            PlayerPrefs.SetString("AccountSessionToken", me.token);
            PlayerPrefs.SetInt("IsSpectator", 0);
            TavlaBotContext.Clear();
            Assert.True(Engine.RunUntil(() => ServerConnection.Instance != null && ServerConnection.Instance.IsConnected, 30), "no hub connection");
            var other = Guest("voice-random-other");
            lock (server.Gate) server.RandomSearchers.Clear();
            var hub = new HubConnectionBuilder().WithUrl(TestKit.ServerUrl.TrimEnd('/') + "/gamehub").Build();
            try
            {
                hub.StartAsync().Wait();
                hub.InvokeAsync("RegisterPlayerForDevice", Guid.Parse(other.id), other.token, "voice-random-other").Wait();
                Assert.Equal("Searching", hub.InvokeAsync<string>("JoinRandomMatchmaking", Guid.Parse(other.id)).Result);

                TestKit.Load("MainMenu");
                TestKit.Press("RandomOpponentButton");
                Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "BackgammonGame" && GameController.Instance != null, 15), "no match found");
                string matchId = PlayerPrefs.GetString("CurrentMatchId");
                Engine.Run(1.0);
                Assert.Null(Object.FindFirstObjectByType<GameVivoxVoiceController>());
                Assert.False(HasLease(me.id, matchId));

                // The other player leaves, which ends the match.
                Assert.True(hub.InvokeAsync<bool>("AbandonMatch", Guid.Parse(matchId), Guid.Parse(other.id)).Result);
            }
            finally
            {
                hub.DisposeAsync().AsTask().Wait();
            }
            TestKit.Load("MainMenu");
        }

        [Fact]
        public void LocalMatch_GetsNoVoice_EvenAfterAnOnlineMatch()
        {
            var me = Register("Hale");
            PlayerPrefs.SetString("PlayerId", me.id);
            PlayerPrefs.SetString("AccountSessionToken", me.token);
            PlayerPrefs.SetString("CurrentMatchId", Guid.NewGuid().ToString());      // left by an earlier online match
            int tokens = VivoxStandIn.TokenActions.Count;
            TestKit.Load("MainMenu");
            TestKit.Press("ComputerOpponentButton");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "BackgammonGame" && TavlaBotMatch.Instance != null, 10));
            Engine.Run(2.0);
            Assert.Equal(tokens, VivoxStandIn.TokenActions.Count);
            Assert.Empty(VivoxService.Instance.ActiveChannels);
            TestKit.Load("MainMenu");
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// Two registered members of a new group; the other one opens a Tavla challenge and this client accepts it in
        /// the group lobby, which opens the game scene of the match.
        /// </summary>
        (Member me, Member other, string matchId) EnterGroupMatch(string myName, string otherName)
        {
            var me = Register(myName);
            var other = Register(otherName);
            string groupId = Post("/api/groups/create", new { ownerPlayerId = me.id, groupName = "Ses " + Guid.NewGuid().ToString("N").Substring(0, 6) })
                .GetProperty("groupId").GetString();
            Post("/api/groups/join", new { groupId, playerId = other.id });
            string requestId;
            lock (server.Gate) requestId = server.Groups[groupId].Requests.Single(r => r.PlayerId == other.id).RequestId;
            Post("/api/groups/approve-request", new { requestId, ownerPlayerId = me.id });
            string challengeId = Post("/api/groups/challenges/create", new { groupId, playerId = other.id, validMinutes = 15, gameType = "Backgammon" })
                .GetProperty("challengeId").GetString();

            PlayerPrefs.SetString("PlayerId", me.id);
            PlayerPrefs.SetString("AccountSessionToken", me.token);
            PlayerPrefs.SetString("PlayerDisplayName", me.name);
            PlayerPrefs.SetInt("IsGuestAccount", 0);
            PlayerPrefs.SetInt("IsSpectator", 0);
            TavlaBotContext.Clear();
            GroupNavigationContext.OpenForGame();
            SelectedGameContext.Select(AppGameType.Backgammon);
            PlayerPrefs.SetString("SelectedGroupId", groupId);
            lock (server.Gate) PlayerPrefs.SetString("SelectedGroupName", server.Groups[groupId].Name);
            TestKit.Load("GroupLobby");

            var rows = GameObject.Find("ChallengesContent").transform;
            Assert.True(Engine.RunUntil(() => rows.childCount == 1, 15), "the challenge is not listed");
            TestKit.Press(rows.GetChild(0).Find("ActionButton").GetComponent<Button>());
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "BackgammonGame", 10), "the match did not open");
            string matchId;
            lock (server.Gate) matchId = server.Challenges[challengeId].MatchId;
            Assert.Equal(matchId, PlayerPrefs.GetString("CurrentMatchId"));
            return (me, other, matchId);
        }

        VoiceLease Lease(string playerId, string matchId)
        {
            lock (server.Gate)
                return server.VoiceLeases.Values.Single(l => l.PlayerId == Guid.Parse(playerId) && l.MatchId == Guid.Parse(matchId));
        }

        bool HasLease(string playerId, string matchId)
        {
            lock (server.Gate)
                return server.VoiceLeases.Values.Any(l => l.PlayerId == Guid.Parse(playerId) && l.MatchId == Guid.Parse(matchId));
        }

        /// <summary>This client's participant of that voice id in the channel, or null.</summary>
        static VivoxParticipant Participant(string channel, string voiceId) =>
            VivoxService.Instance.ActiveChannels.TryGetValue(channel, out var members) ? members.FirstOrDefault(p => p.PlayerId == voiceId) : null;

        /// <summary>The voice ids that the server stand-in has in the channel.</summary>
        static IEnumerable<string> MemberIds(string members) =>
            Get(members).json.GetProperty("members").EnumerateArray().Select(m => m.GetProperty("playerId").GetString()).ToList();

        static Member Register(string name) => TestHttp.Register(name, "voice-test");

        static T Named<T>(string name) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(c => c.name == name);
    }
}
