/*
 * Checks the MainMenu scene against the in-process server: its button labels and hidden buttons,
 * the warning shown while the hub connection is down, the groups badge fed from server state, the
 * scene each menu button opens, and the effects volume applied to sounds. The constructor saves
 * the account prefs and the guest flag, then acts as a new non-guest player. Dispose restores both
 * and resets the effects volume, because these tests change values that persist from one test to
 * the next.
 */
using System;
using System.Collections.Generic;
using GameServer;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Tests.BackgammonKit;

namespace Tests
{
    /// <summary>The Tavla menu's own buttons and badge, and the game's sounds at the saved effects volume.</summary>
    public class BackgammonMenuTests : IDisposable
    {
        /// <summary>
        /// Prefs that the tests here overwrite, either directly or by storing a guest session. They
        /// are saved before each test and restored after it.
        /// </summary>
        static readonly string[] Prefs = { "PlayerId", "AccountSessionToken", "AccountSessionExpiresAt", "PlayerDisplayName" };
        readonly Dictionary<string, string> saved;
        /// <summary>
        /// A new id for each test instance. It is used both as this client's PlayerId and as the
        /// owner of the group seeded for the badge test.
        /// </summary>
        readonly string me = Guid.NewGuid().ToString("D");
        readonly int savedGuest;

        public BackgammonMenuTests()
        {
            TestKit.Boot();
            saved = TestKit.SavePrefs(Prefs);
            savedGuest = PlayerPrefs.GetInt("IsGuestAccount", 0);
            PlayerPrefs.SetString("PlayerId", me);
            PlayerPrefs.SetInt("IsGuestAccount", 0);
        }

        public void Dispose()
        {
            PlayerPrefs.SetInt("IsGuestAccount", savedGuest);
            TestKit.RestorePrefs(saved);
            // Sets a fixed 0.8 rather than a value read before the test.
            AppPreferences.SetEffectsVolume(0.8f);
        }

        /// <summary>
        /// Reads a button's label from its first TMP_Text child, inactive ones included. It throws
        /// if no button has that name.
        /// </summary>
        static string Label(string button) => Named<Button>(button).GetComponentInChildren<TMP_Text>(true).text;

        [Fact]
        public void MainMenu_BuildsItsButtonsFromTheScene()
        {
            TestKit.Load("MainMenu");
            Assert.Equal("RASTGELE RAKİP BUL", Label("RandomOpponentButton"));
            Assert.Equal("BİLGİSAYARA KARŞI OYNA", Label("ComputerOpponentButton"));
            Assert.Equal("ANA MENÜ", Label("BackToGameSelectionButton"));
            // CreateGroupButton exists but stays hidden, while FindFriendsButton is not in the
            // scene at all, so the second check is for null rather than inactive.
            Assert.False(Named<Button>("CreateGroupButton").gameObject.activeSelf);
            Assert.Null(Named<Button>("FindFriendsButton"));
        }

        [Fact]
        public void MainMenu_WarnsWhileNoHubConnectionComesUp_AndHidesTheWarningOnceItDoes()
        {
            // The network goes away: every request finds no server, and the hub connection drops.
            var hub = (Microsoft.AspNetCore.SignalR.Client.HubConnection)typeof(ServerConnection)
                .GetField("connection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(ServerConnection.Instance);
            // New connection attempts go to an address where no server answers, so the connection
            // tried on loading MainMenu fails.
            Environment.SetEnvironmentVariable("GAME_SERVER_URL", "http://127.0.0.1:9");
            try
            {
                // The hub connection is read by reflection from ServerConnection's private field
                // and stopped. The test waits up to 10 seconds for the stop before loading the
                // menu.
                var stop = hub.StopAsync();
                Assert.True(RunUntil(() => stop.IsCompleted, 10));
                TestKit.Load("MainMenu");
                Assert.False(ServerConnection.Instance.IsConnected);
                Assert.True(RunUntil(() => GameObject.Find("InternetWarningPanel") != null, 6), "no connection warning");
            }
            finally
            {
                // Putting the real URL back in finally, even after a failed assert, lets the
                // connection's retries reach the server and keeps later tests working.
                Environment.SetEnvironmentVariable("GAME_SERVER_URL", TestKit.ServerUrl);
            }

            // The connection's own retries bring it back, and the warning goes.
            Assert.True(RunUntil(() => ServerConnection.Instance.IsConnected && GameObject.Find("InternetWarningPanel") == null, 30), "the warning stayed");
        }

        [Fact]
        public void TheGroupsBadge_CountsTheRequestsAwaitingTheOwner()
        {
            // Seeds a group owned by this player with two pending join requests straight into
            // server state, under the server's Gate lock. The badge must then read 2.
            var server = TestKit.Service<ServerState>();
            var group = new GroupRecord { Id = Guid.NewGuid().ToString("D"), Name = "Rozet", OwnerId = me, InviteCode = "ROZET1" };
            group.Members.Add(new GroupMemberRecord { PlayerId = me, Role = "Owner", JoinedAt = DateTime.UtcNow });
            for (int i = 0; i < 2; i++)
                group.Requests.Add(new GroupJoinRequest { RequestId = Guid.NewGuid().ToString("D"), PlayerId = Guid.NewGuid().ToString("D"), CreatedAt = DateTime.UtcNow });
            lock (server.Gate) server.Groups[group.Id] = group;
            try
            {
                TestKit.Load("MainMenu");
                var badge = Named<RectTransform>("GroupsBadge");
                Assert.True(RunUntil(() => badge.gameObject.activeSelf, 10), "the badge stayed hidden");
                Assert.Equal("2", badge.GetComponentInChildren<TMP_Text>(true).text);
            }
            finally
            {
                // The group is removed even on failure, so it does not add to the badge in other
                // tests.
                lock (server.Gate) server.Groups.Remove(group.Id);
            }
        }

        [Theory]
        [InlineData("MyGroupsButton", true, "SignUp")]
        [InlineData("MyGroupsButton", false, "MyGroups")]
        [InlineData("SettingsButton", false, "Settings")]
        [InlineData("BackToGameSelectionButton", false, "GameSelection")]
        public void MenuButtons_OpenTheirScenes_AndMyGroupsSendsAGuestToSignUpFirst(string button, bool guest, string opens)
        {
            // In the guest case a guest session is created over HTTP and stored, which makes
            // MyGroupsButton open SignUp instead of MyGroups.
            if (guest)
            {
                // A live guest session, so SignUp offers registration instead of making a new guest.
                string json = TestHttp.Send(System.Net.Http.HttpMethod.Post, "/api/auth/guest", new { guestId = Guid.NewGuid().ToString(), deviceId = "bg-menu", deviceName = "test" }).text;
                GuestAccount.StoreGuestSession(JsonUtility.FromJson<PlayerAuthResponse>(json));
            }
            TestKit.Load("MainMenu");
            Press(button);
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == opens, 5), SceneManager.GetActiveScene().name);
            // A few frames let the opened scene start before Dispose restores the prefs.
            TestKit.Frames(3);
        }

        [Fact]
        public void Sounds_PlayAtTheSavedEffectsVolume_AndFollowItsChanges()
        {
            // Plays the clip at 0.5 and then at 0.25, with a null clip in between that must not
            // throw.
            AppPreferences.SetEffectsVolume(0.5f);
            var clip = AudioClip.Create("zar", 441, 1, 44100, false);
            GameAudio.PlaySfx(null);
            GameAudio.PlaySfx(clip);
            AppPreferences.SetEffectsVolume(0.25f);
            GameAudio.PlaySfx(clip);

            var source = GameObject.Find("GameAudio").GetComponent<AudioSource>();
            // Only the last two recorded one-shots are compared, so earlier plays on the same
            // source do not matter. Each entry pairs the clip with the volume it was given.
            Assert.Equal(new[] { (clip, 0.5f), (clip, 0.25f) }, source.PlayedOneShots.GetRange(source.PlayedOneShots.Count - 2, 2));
        }
    }
}
