/*
 * Exercises the account flows of the game client end to end. Each test loads scenes through
 * TestKit, presses buttons by their object names and polls with Engine.RunUntil until the active
 * scene, an on-screen text or the in-process server's state matches. The constructor boots the
 * kit, waits for the first launch's guest flow to settle, then wipes stored preferences so every
 * test begins as a new install. Accounts come either from a guest launch through the SignUp scene
 * or from TestHttp.Register, whose member SignIn writes into PlayerPrefs so the next SignUp or
 * GameSelection load resumes it. Dispose puts back the shared hooks and flags that tests change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameServer;
using Microsoft.AspNetCore.SignalR.Client;
using TMPro;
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
    /// Accounts: start with a server, guest session, resume, register, sign in, game selection, settings,
    /// push registration and registration tracking, through the scenes and buttons against the in-process server.
    /// </summary>
    public class AccountsTests : IDisposable
    {
        /// <summary>
        /// Server state shared with the hub and HTTP handlers; tests read its Accounts, Sessions
        /// and PushDevices only inside lock (server.Gate).
        /// </summary>
        readonly ServerState server;
        /// <summary>
        /// The server's own active-match check, saved so the second-device test can wrap it and
        /// Dispose can restore it afterwards.
        /// </summary>
        readonly Func<Guid, bool> hasActiveMatch;

        public AccountsTests()
        {
            TestKit.Boot();
            server = TestKit.Service<ServerState>();
            hasActiveMatch = server.HasActiveMatch;
            TestKit.AwaitStartSettled(10);                            // the first launch's guest flow has settled
            // Clearing comes after the settle wait, so each test starts with no stored account
            // whatever the first launch wrote.
            Fresh();
        }

        /// <summary>
        /// Resets the state tests change on shared objects (the hub's match check, the ad privacy
        /// requirement and the quit flag) so a later test in the same process starts from the
        /// defaults.
        /// </summary>
        public void Dispose()
        {
            server.HasActiveMatch = hasActiveMatch;
            GoogleTestBannerController.AdSdkStandIn.PrivacyOptionsRequired = false;
            Engine.QuitRequested = false;
        }

        // ------------------------------------------------------------------ start, guest, resume

        [Fact]
        public void Start_ConnectsToTheHub_AndRegistersThePlayerForItsDevice()
        {
            LaunchAsGuest();
            // GetString returns an empty string for a missing key, and Guid.Parse throws on it, so
            // a launch that stored no id fails here.
            var id = Guid.Parse(PlayerPrefs.GetString("PlayerId"));
            // Connection, player registration and the server's record of the connection arrive
            // asynchronously, so all three are polled in one predicate with a limit of 20.
            Assert.True(Engine.RunUntil(() => ServerConnection.Instance != null && ServerConnection.Instance.IsConnected
                && ServerConnection.Instance.IsPlayerRegistered && server.ConnectionsOf(id).Count > 0, 20), "the hub keeps the player's connection");
        }

        [Fact]
        public void FirstLaunch_CreatesAGuestSession_AndOpensGameSelection()
        {
            LaunchAsGuest();
            var id = Guid.Parse(PlayerPrefs.GetString("PlayerId"));
            string token = PlayerPrefs.GetString("AccountSessionToken");
            Assert.True(server.IsValidSession(id, token));
            // The stored expiry is parsed and turned to UTC before comparing: a session ending 30
            // days out passes, while one ending 29 days or less out fails.
            Assert.True(DateTime.Parse(PlayerPrefs.GetString("AccountSessionExpiresAt")).ToUniversalTime() > DateTime.UtcNow.AddDays(29));
            Assert.True(GuestAccount.IsGuest);
            lock (server.Gate) Assert.True(server.Accounts[id].Guest);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Launch_ResumesAValidRegisteredSession_ButNotAnExpiredOne(bool expired)
        {
            // The expired case writes an expiry one minute in the past into the client's stored
            // session, while the server session itself is left as registered.
            var me = Register("Deniz");
            SignIn(me, expired ? DateTime.UtcNow.AddMinutes(-1) : DateTime.UtcNow.AddDays(1));
            PlayerPrefs.ReloadFromDisk();                                       // a second launch reads the stored file
            TestKit.Load("SignUp");
            // Both cases end in GameSelection; only the stored PlayerId and the guest flag below
            // tell them apart.
            Assert.True(Engine.RunUntil(() => Scene() == "GameSelection"));
            if (expired)
            {
                Assert.NotEqual(me.id, PlayerPrefs.GetString("PlayerId"));     // a fresh guest instead
                Assert.True(GuestAccount.IsGuest);
            }
            else
            {
                Assert.Equal(me.id, PlayerPrefs.GetString("PlayerId"));
                Assert.False(GuestAccount.IsGuest);
            }
        }

        // ------------------------------------------------------------------ register, sign in

        [Fact]
        public void Register_UpgradesTheGuest_WithTheMailedCode_AndReturnsWhereItCameFrom()
        {
            var tracked = new List<string>();
            // Collects only log lines with the tracking prefix, so the final Assert.Single proves
            // the registration produced exactly one tracked event.
            Action<LogType, string> listen = (type, message) => { if (message.StartsWith("TikTok olayı")) tracked.Add(message); };
            Debug.Logged += listen;
            // The finally below detaches the listener so later tests' log lines are not captured.
            try
            {
                LaunchAsGuest();
                string guestId = PlayerPrefs.GetString("PlayerId");
                Click("GroupsButton");                                             // a guest is sent to register
                Assert.True(Engine.RunUntil(() => Scene() == "SignUp"));
                // The prompt text shows SignUp was opened for the groups feature rather than as a
                // plain form.
                Assert.True(Engine.RunUntil(() => Message().StartsWith("Arkadaşlarınla grup")));

                Click("SignUpButton");                                             // empty fields
                // Checked without waiting: the empty-field check answers on the click itself,
                // before any request.
                Assert.Equal("E-posta adresinizi ve oyuncu adınızı girin.", Message());

                string email = NewEmail();
                // Padded and upper-cased on purpose; the asserts below expect the unpadded
                // NewEmail value back, in prefs and on the server.
                Find<TMP_InputField>("EmailInput").text = " " + email.ToUpperInvariant();
                // The trailing space is expected to be trimmed, since the server record is checked
                // against "Ece".
                Find<TMP_InputField>("DisplaynameInput").text = "Ece ";
                Click("SignUpButton");
                Assert.True(Engine.RunUntil(() => Find<TMP_InputField>("VerificationCodeInput") != null), "the code step opens");
                string instruction = "6 haneli doğrulama kodunu " + email + " adresine gönderdik. E-postadaki kodu aşağıdaki alana yazın.";
                Assert.Equal(instruction, Message());

                string first = server.LastMailTo(email);
                Click("AccountSecondaryButton");                                   // KODU TEKRAR GÖNDER
                // The resend shows its progress text at once, and the instruction returns only
                // after the new code is mailed, so the code read below is the resent one.
                Assert.Equal("Yeni kod gönderiliyor...", Message());
                Assert.True(Engine.RunUntil(() => Message() == instruction));
                string code = server.LastMailTo(email);
                Assert.Matches("^[0-9]{6}$", code);

                // A wrong code that can never match: if the mailed code is 000000 the test types
                // 111111, otherwise it types 000000.
                Find<TMP_InputField>("VerificationCodeInput").text = code == "000000" ? "111111" : "000000";
                Click("SignUpButton");
                Assert.True(Engine.RunUntil(() => Message() == "Doğrulama kodu hatalı."));

                Find<TMP_InputField>("VerificationCodeInput").text = code;
                Click("SignUpButton");
                // The guest was sent here from the Groups button, so a finished registration
                // returns to MyGroups rather than GameSelection.
                Assert.True(Engine.RunUntil(() => Scene() == "MyGroups"), "back to where registration was asked for");
                // The upgrade keeps the guest's id instead of creating a new player.
                Assert.Equal(guestId, PlayerPrefs.GetString("PlayerId"));         // the guest keeps its id
                Assert.False(GuestAccount.IsGuest);
                Assert.Equal(email, PlayerPrefs.GetString("PlayerEmail"));
                lock (server.Gate)
                {
                    var account = server.Accounts[Guid.Parse(guestId)];
                    Assert.False(account.Guest);
                    Assert.Equal(email, account.Email);
                    Assert.Equal("Ece", account.DisplayName);
                }
                Assert.Single(tracked);                                            // the registration is tracked once
            }
            finally { Debug.Logged -= listen; }
        }

        [Fact]
        public void SignIn_WithTheMailedCode_OpensTheAccount_AndRegistersTheDeviceForPush()
        {
            var me = Register("Kaan");
            // A group owned by this account; the join request below gives the owner exactly one
            // pending item.
            string groupId = Post("/api/groups/create", new { ownerPlayerId = me.id, groupName = "Kaan " + Guid.NewGuid().ToString("N").Substring(0, 6) })
                .GetProperty("groupId").GetString();
            Post("/api/groups/join", new { groupId, playerId = Register("Lale").id });  // a join request waits for this owner
            LaunchAsGuest();
            // Zeroed first so the badge check at the end sees the value set after sign-in, not one
            // left by an earlier test.
            PushNotificationManager.SetApplicationBadgeCount(0);
            TestKit.Load("SignUp");                                                 // a guest is offered the form
            Click("AccountSecondaryButton");                                       // ZATEN HESABIM VAR
            // The button label is how the test knows the form switched to sign-in mode.
            Assert.Equal("KOD GÖNDER", Label("SignUpButton"));

            // An address never registered, to see the not-found answer before the real sign-in.
            Find<TMP_InputField>("EmailInput").text = NewEmail();
            Click("SignUpButton");
            Assert.True(Engine.RunUntil(() => Message() == "Bu e-posta adresiyle kayıtlı hesap bulunamadı."));

            Find<TMP_InputField>("EmailInput").text = me.email;
            Click("SignUpButton");
            // The label change marks the code step.
            Assert.True(Engine.RunUntil(() => Label("SignUpButton") == "KODU DOĞRULA"));
            Find<TMP_InputField>("VerificationCodeInput").text = server.LastMailTo(me.email);
            Click("SignUpButton");
            Assert.True(Engine.RunUntil(() => Scene() == "GameSelection"));
            Assert.Equal(me.id, PlayerPrefs.GetString("PlayerId"));
            Assert.Equal("Kaan", PlayerPrefs.GetString("PlayerDisplayName"));

            // Push records are keyed by the pair of player id and this device's identifier.
            var key = (Guid.Parse(me.id), SystemInfo.deviceUniqueIdentifier);
            Assert.True(Engine.RunUntil(() => { lock (server.Gate) return server.PushDevices.ContainsKey(key); }), "the device is registered for push");
            lock (server.Gate) Assert.True(server.PushDevices[key].NotificationsEnabled);
            // Badge 1 stands for the one join request sent by the second account.
            Assert.True(Engine.RunUntil(() => PushNotificationManager.PlatformPushService.IconBadge == 1), "the register answer's badge: the waiting request");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Hub_RefusesASecondDeviceDuringAMatch_AndAnExpiredSession(bool otherDevice)
        {
            var me = Register("Mert");
            var id = Guid.Parse(me.id);
            HubConnection other = null;
            string otherConnectionId = null;
            LaunchAsGuest();
            // The guest's hub registration finishes before the stored session is swapped in for
            // the launch below.
            Assert.True(Engine.RunUntil(() => ServerConnection.Instance != null && ServerConnection.Instance.IsPlayerRegistered, 20));
            try
            {
                if (otherDevice)
                {
                    // A second raw hub client registers the same player under another device id;
                    // the wrapped check then reports a match for this player only and defers every
                    // other player to the saved check.
                    other = new HubConnectionBuilder().WithUrl(TestKit.ServerUrl.TrimEnd('/') + "/gamehub").Build();
                    other.StartAsync().Wait();
                    other.InvokeAsync("RegisterPlayerForDevice", id, me.token, "other-device").Wait();
                    otherConnectionId = other.ConnectionId;
                    server.HasActiveMatch = p => p == id || hasActiveMatch(p);
                }
                else
                    lock (server.Gate) server.Sessions[me.token].ExpiresAt = DateTime.UtcNow.AddSeconds(-1);

                SignIn(me, DateTime.UtcNow.AddDays(1));
                TestKit.Load("SignUp");                                             // a launch with the stored session registers the player
                string expected = otherDevice
                    ? "Bu hesap devam eden maçı başka bir cihazdan yönetiyor."
                    : "Hesap oturumu doğrulanamadı. Lütfen yeniden giriş yapın.";
                Assert.True(Engine.RunUntil(() => ServerConnection.Instance.PlayerRegistrationError == expected));
                Assert.False(ServerConnection.Instance.IsPlayerRegistered);
                // Only the second-device case counts as blocked; an expired session is an error
                // without a block.
                Assert.Equal(otherDevice, ServerConnection.Instance.IsPlayerRegistrationBlocked);
                // No connection of this player may remain except the other device's; in the
                // expired case otherConnectionId is null, so any connection fails the check.
                Assert.DoesNotContain(server.ConnectionsOf(id), c => c != otherConnectionId);
            }
            finally { other?.DisposeAsync().AsTask().Wait(); }
        }

        // ------------------------------------------------------------------ game selection

        [Theory]
        [InlineData("BackgammonButton", "MainMenu")]
        [InlineData("KingButton", "KingMainMenu")]
        public void GameSelection_GameButtonsOpenTheirMenus(string button, string scene)
        {
            // A registered session is stored first so GameSelection opens for a non-guest player.
            SignIn(Register("Nil"), DateTime.UtcNow.AddDays(1));
            TestKit.Load("GameSelection");
            Click(button);
            Assert.True(Engine.RunUntil(() => Scene() == scene));
        }

        [Fact]
        public void GameSelection_OkeyOpensItsPopup()
        {
            SignIn(Register("Oya"), DateTime.UtcNow.AddDays(1));
            TestKit.Load("GameSelection");
            Click("OkeyButton");
            // Checked right after the click with no frame run, so the popup opens within the click
            // handler.
            Assert.True(Find<Transform>("OkeyVariantPopup").gameObject.activeInHierarchy);
            Click("BotsButton");                                                    // RASTGELE RAKİP BUL: the variant page
            Assert.NotNull(Find<Button>("StandardButton"));
            Assert.NotNull(Find<Button>("YuzBirButton"));
        }

        [Theory]
        [InlineData(true, "SignUp")]
        [InlineData(false, "MyGroups")]
        public void GameSelection_GroupsSendsAGuestToSignUp_AndAPlayerToManagement(bool guest, string scene)
        {
            if (guest) LaunchAsGuest();
            else { SignIn(Register("Pelin"), DateTime.UtcNow.AddDays(1)); TestKit.Load("GameSelection"); }
            // Setting the context with OpenForGame first means the later IsManagement check
            // reflects what the Groups button set.
            GroupNavigationContext.OpenForGame();
            Click("GroupsButton");
            Assert.True(Engine.RunUntil(() => Scene() == scene));
            Assert.True(GroupNavigationContext.IsManagement);
        }

        [Fact]
        public void GameSelection_HowToPlayOpensOnTheFirstVisit_AndFromItsButton()
        {
            // Fresh marks the popup as shown, so the key is removed here to get a first visit.
            PlayerPrefs.DeleteKey("HowToPlayShown");
            SignIn(Register("Rana"), DateTime.UtcNow.AddDays(1));
            TestKit.Load("GameSelection");
            Assert.True(Engine.RunUntil(() => GameObject.Find("HowToPlayPopup") != null), "opens by itself the first time");
            // Removed at once so the null check after the reload cannot find this copy.
            Object.DestroyImmediate(GameObject.Find("HowToPlayPopup"));
            // Marked as shown, so the second load must not open the popup by itself.
            PlayerPrefs.SetInt("HowToPlayShown", 1);
            TestKit.Load("GameSelection");
            Assert.Null(GameObject.Find("HowToPlayPopup"));
            Click("HowToPlayButton");
            Assert.NotNull(GameObject.Find("HowToPlayPopup"));
        }

        [Fact]
        public void GameSelection_ExitQuits()
        {
            SignIn(Register("Sena"), DateTime.UtcNow.AddDays(1));
            TestKit.Load("GameSelection");
            Click("ExitButton");
            // The quit request is recorded in Engine.QuitRequested, which Dispose clears.
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void GameSelection_BadgeShowsJoinRequests_AndMainMenuSetsTheIconBadge()
        {
            var me = Register("Tuna");
            var other = Register("Ufuk");
            string groupId = Post("/api/groups/create", new { ownerPlayerId = me.id, groupName = "Rozet " + Guid.NewGuid().ToString("N").Substring(0, 6) })
                .GetProperty("groupId").GetString();
            // One join request from the second account, so the badge below is expected to read
            // "1".
            Post("/api/groups/join", new { groupId, playerId = other.id });
            SignIn(me, DateTime.UtcNow.AddDays(1));
            PushNotificationManager.SetApplicationBadgeCount(0);

            TestKit.Load("GameSelection");
            Assert.True(Engine.RunUntil(() => GameObject.Find("JoinRequestBadge") != null));
            Assert.Equal("1", GameObject.Find("JoinRequestBadge").GetComponentInChildren<TMP_Text>().text);

            // Loading MainMenu is what sets the platform icon badge.
            TestKit.Load("MainMenu");
            Assert.True(Engine.RunUntil(() => PushNotificationManager.PlatformPushService.IconBadge == 1));
        }

        // ------------------------------------------------------------------ settings

        [Fact]
        public void Settings_SavesPreferences_OpensLinks_AndReturnsToItsSource()
        {
            var me = Register("Vural");
            SignIn(me, DateTime.UtcNow.AddDays(1));
            TestKit.Load("GameSelection");
            Click("SettingsButton");
            Assert.True(Engine.RunUntil(() => Scene() == "Settings"));
            // One frame is run after the scene switch before the controls are changed.
            Engine.Frame();

            Find<Slider>("MusicSlider").value = 0.25f;
            Find<Slider>("EffectsSlider").value = 0.5f;
            Find<Toggle>("NotificationsToggle").isOn = false;
            // One press moves the language index from 0 to 1, which the value text shows as
            // English.
            Click("LanguageButton");
            // The music volume is read from the raw pref key and the others through
            // AppPreferences, checking both paths the change reaches.
            Assert.Equal(0.25f, PlayerPrefs.GetFloat("MusicVolume"));
            Assert.Equal(0.5f, AppPreferences.EffectsVolume);
            Assert.False(AppPreferences.NotificationsEnabled);
            Assert.Equal(1, AppPreferences.LanguageIndex);
            Assert.Equal("English", Find<TMP_Text>("LanguageValue").text);

            // The notifications choice reaches the server's record of this device.
            var key = (Guid.Parse(me.id), SystemInfo.deviceUniqueIdentifier);
            // TryGetValue lets the poll continue until the device record exists and shows
            // notifications switched off.
            Assert.True(Engine.RunUntil(() => { lock (server.Gate) return server.PushDevices.TryGetValue(key, out var d) && !d.NotificationsEnabled; }));

            var urls = new List<string>();
            // Captures opened addresses in order, so the assert checks both buttons and their
            // order.
            Action<string> opened = urls.Add;
            Application.UrlOpened += opened;
            try { Click("PrivacyButton"); Click("SupportButton"); }
            finally { Application.UrlOpened -= opened; }
            Assert.Equal(new[] { "https://www.publisher.example/privacy/", "https://www.publisher.example/support/" }, urls);

            // Settings was opened from GameSelection, so Back returns there.
            Click("BackButton");
            Assert.True(Engine.RunUntil(() => Scene() == "GameSelection"));
        }

        [Fact]
        public void Settings_SwitchAccount_LogsOut_AndTheNextSessionConnectsAgain()
        {
            var me = Register("Yaren");
            SignIn(me, DateTime.UtcNow.AddDays(1));
            // Kept so the end of the test can show a different connection object serves the new
            // guest.
            var oldConnection = ServerConnection.Instance;
            OpenSettings();
            Click("SwitchAccountButton");
            Assert.Equal("HESAP DEĞİŞTİR", Find<TMP_Text>("Title").text);
            Click("PrimaryButton");                                                 // DEVAM ET
            // Either scene may appear first after logout; the server check follows right away.
            Assert.True(Engine.RunUntil(() => Scene() == "SignUp" || Scene() == "GameSelection"));
            Assert.False(server.IsValidSession(Guid.Parse(me.id), me.token));      // logged out on the server

            Assert.True(Engine.RunUntil(() => Scene() == "GameSelection"));        // a new guest
            var guest = Guid.Parse(PlayerPrefs.GetString("PlayerId"));
            Assert.NotEqual(Guid.Parse(me.id), guest);
            Assert.True(Engine.RunUntil(() => server.ConnectionsOf(guest).Count > 0, 20), "the placed connection connects the new session");
            // A new ServerConnection instance, not the old one, carries the new guest.
            Assert.NotSame(oldConnection, ServerConnection.Instance);
        }

        [Fact]
        public void Settings_DeleteAccount_AsksForTheMailedCode_ThenDeletesAndClearsEverything()
        {
            var me = Register("Zeki");
            SignIn(me, DateTime.UtcNow.AddDays(1));
            AppPreferences.SetMusicVolume(0.3f);
            OpenSettings();
            Click("DeleteAccountButton");
            // Before a code is requested the primary button only offers to send one.
            Assert.Equal("KOD GÖNDER", Label("PrimaryButton"));

            Click("PrimaryButton");
            Assert.True(Engine.RunUntil(() => Find<TMP_InputField>("DeletionCodeInput") != null), "the code step opens");
            var code = Find<TMP_InputField>("DeletionCodeInput");
            Assert.Equal("HESABI SİL", Label("PrimaryButton"));

            // Three digits are rejected by the length check on the click itself, so Status is read
            // without waiting.
            code.text = "123";
            Click("PrimaryButton");
            Assert.Equal("E-postanıza gelen 6 haneli kodu yazın.", Find<TMP_Text>("Status").text);

            string mailed = server.LastMailTo(me.email);
            // The same never-matching wrong code as in registration: 111111 if the mailed code is
            // 000000, else 000000.
            code.text = mailed == "000000" ? "111111" : "000000";
            Click("PrimaryButton");
            Assert.True(Engine.RunUntil(() => Find<TMP_Text>("Status").text == "Doğrulama kodu hatalı."));
            // A wrong code leaves the account on the server.
            lock (server.Gate) Assert.True(server.Accounts.ContainsKey(Guid.Parse(me.id)));

            code.text = mailed;
            Click("PrimaryButton");
            // A changed PlayerId shows deletion cleared the stored account and a new guest began.
            Assert.True(Engine.RunUntil(() => PlayerPrefs.GetString("PlayerId", "") != me.id));
            Assert.False(PlayerPrefs.HasKey("MusicVolume"));                        // every preference went
            PlayerPrefs.SetInt("SignalRUzunYoklama", 1);                           // (keeps the next connection off the WebSocket host)
            Assert.True(Engine.RunUntil(() => Scene() == "GameSelection"));
            lock (server.Gate) Assert.False(server.Accounts.ContainsKey(Guid.Parse(me.id)));
        }

        [Fact]
        public void Settings_AdPrivacyButtonFollowsTheConsentAnswer()
        {
            SignIn(Register("Ada"), DateTime.UtcNow.AddDays(1));
            OpenSettings();
            // With the default consent answer the privacy button is not shown.
            Assert.Null(GameObject.Find("AdPrivacyButton"));

            GoogleTestBannerController.AdSdkStandIn.PrivacyOptionsRequired = true;
            // Read right after the flag changes, with no frame run in between.
            Assert.Equal("REKLAM GİZLİLİĞİ", Label("AdPrivacyButton"));
            int shown = GoogleTestBannerController.AdSdkStandIn.PrivacyOptionsFormsShown;
            Click("AdPrivacyButton");
            // Each click shows the privacy form once, so the count rises by exactly one.
            Assert.Equal(shown + 1, GoogleTestBannerController.AdSdkStandIn.PrivacyOptionsFormsShown);

            GoogleTestBannerController.AdSdkStandIn.PrivacyOptionsRequired = false;
            Assert.Null(GameObject.Find("AdPrivacyButton"));
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>A new install: no stored account (the long-polling choice of an earlier launch stays).</summary>
        static void Fresh()
        {
            // Removes stored account data; SignalRUzunYoklama is the one choice expected to stay.
            TestKit.ClearPrefs();
            // Keeps the how-to-play popup from covering GameSelection in every test except the one
            // that deletes this key.
            PlayerPrefs.SetInt("HowToPlayShown", 1);
            // Written to disk, since the resume test reloads preferences from the stored file.
            PlayerPrefs.Save();
        }

        static void LaunchAsGuest()
        {
            TestKit.Load("SignUp");
            Assert.True(Engine.RunUntil(() => Scene() == "GameSelection" && GuestAccount.IsGuest), "a guest reaches GameSelection");
            // Two more frames after arrival before the test goes on.
            TestKit.Frames(2);
        }

        static void OpenSettings()
        {
            TestKit.Load("GameSelection");
            Click("SettingsButton");
            Assert.True(Engine.RunUntil(() => Scene() == "Settings"));
            Engine.Frame();
            Engine.Frame();
        }

        /// <summary>
        /// Every account in this class is registered with the same "accounts-test" tag.
        /// </summary>
        static Member Register(string name) => TestHttp.Register(name, "accounts-test");

        static void SignIn(Member member, DateTime expiresAt)
        {
            // Writes the same keys a signed-in client keeps, so the next SignUp or GameSelection
            // load treats this member as its stored account.
            PlayerPrefs.SetString("PlayerId", member.id);
            PlayerPrefs.SetString("PlayerEmail", member.email);
            PlayerPrefs.SetString("PlayerDisplayName", member.name);
            PlayerPrefs.SetString("AccountSessionToken", member.token);
            // Stored in round-trip "o" form, which DateTime.Parse reads back on launch.
            PlayerPrefs.SetString("AccountSessionExpiresAt", expiresAt.ToString("o"));
            PlayerPrefs.SetInt("IsGuestAccount", 0);
            // Saved to disk so a reload from the stored file sees the member.
            PlayerPrefs.Save();
        }

        static string Scene() => SceneManager.GetActiveScene().name;

        static T Find<T>(string name) where T : Component
        {
            var go = GameObject.Find(name);
            // Null when no active object has that name or it lacks the component.
            return go != null ? go.GetComponent<T>() : null;
        }

        static void Click(string name)
        {
            var button = Find<Button>(name);
            // A missing button fails with its name instead of a NullReferenceException.
            Assert.True(button != null, name + " is on screen");
            // Runs the button's listeners directly and synchronously, without simulated input.
            button.onClick.Invoke();
        }

        /// <summary>
        /// Searches inactive children too, and yields null if the button or its text is missing.
        /// </summary>
        static string Label(string button) => Find<Button>(button)?.GetComponentInChildren<TMP_Text>(true)?.text;

        /// <summary>
        /// An empty string when the message object is missing, so the StartsWith and equality
        /// checks never throw.
        /// </summary>
        static string Message() => Find<TMP_Text>("SignUpMessageText")?.text ?? "";
    }
}
