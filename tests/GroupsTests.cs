/*
 * Drives the Unity client through its group scenes (MainMenu, MyGroups, CreateGroup, FindFriends,
 * GroupLobby) as one signed-in member, while every other member acts through the HTTP helpers
 * against the in-process server whose state the asserts read under its Gate lock. Each test
 * registers fresh accounts, builds groups and challenges through the endpoints, then loads a scene
 * and waits with Engine.RunUntil for the UI or the server to reach the expected state. The
 * constructor saves the PlayerPrefs the tests overwrite, and Dispose writes them back. The later
 * tests skip the scenes and check the server's rules and status codes directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using GameServer;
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
    /// Groups: my groups, management (create, find and join, approve, remove, invite link), the Tavla
    /// group lobby (challenges, running matches, members), game nights and the mastery certificate.
    /// This client is one registered member; the others act through plain HTTP.
    /// </summary>
    public class GroupsTests : IDisposable
    {
        /// <summary>
        /// String prefs that SignIn, OpenLobby and the scenes themselves write, such as the
        /// selected group and the current match, so they are saved before each test and restored
        /// after it.
        /// </summary>
        static readonly string[] TextPrefs = { "PlayerId", "AccountSessionToken", "PlayerDisplayName", "SelectedGroupId", "SelectedGroupName", "GroupNavigationMode", "CurrentMatchId" };
        /// <summary>
        /// Kept apart from TextPrefs because they are read and written with GetInt and SetInt
        /// rather than as strings.
        /// </summary>
        static readonly string[] IntPrefs = { "IsGuestAccount", "IsSpectator" };
        /// <summary>
        /// The server's live state, shared with the HTTP handlers, so every read of its groups,
        /// matches or nights is wrapped in lock (server.Gate).
        /// </summary>
        readonly ServerState server;
        readonly Dictionary<string, string> savedText;
        /// <summary>
        /// Filled in the constructor from IntPrefs, while savedText comes whole from
        /// TestKit.SavePrefs.
        /// </summary>
        readonly Dictionary<string, int> savedInt = new Dictionary<string, int>();

        /// <summary>
        /// Boot must come first, since TestKit.State is only read after it and the settle waits
        /// assume a running engine.
        /// </summary>
        public GroupsTests()
        {
            TestKit.Boot();
            server = TestKit.State;
            TestKit.AwaitStartSettled(10);                                              // the first launch's guest flow has settled
            TestKit.Frames(2);                                                          // and the last test's scene has started
            savedText = TestKit.SavePrefs(TextPrefs);
            // A key never set is saved as 0, so Dispose writes 0 for it rather than leaving it
            // absent.
            foreach (var key in IntPrefs) savedInt[key] = PlayerPrefs.GetInt(key, 0);
        }

        public void Dispose()
        {
            TestKit.RestorePrefs(savedText);
            foreach (var pair in savedInt) PlayerPrefs.SetInt(pair.Key, pair.Value);
            // Flushes the restored values so the next test class starts from the same prefs.
            PlayerPrefs.Save();
        }

        // ------------------------------------------------------------------ jobs through the scenes

        [Fact]
        public void MyGroups_FromMainMenusBadge_ListsCountsAndBadges_AndARowOpensTheLobby()
        {
            // Two fresh accounts per test, so no group, request or badge from another test can be
            // counted here.
            var me = Register("Ayşe");
            var other = Register("Bora");
            string mine = CreateGroup(me, "Ayşenin");
            string theirs = CreateGroup(other, "Boranın");
            AddMember(theirs, me);
            Post("/api/groups/join", new { groupId = mine, playerId = other.id });                  // a request awaiting me
            Post("/api/groups/challenges/create", new { groupId = theirs, playerId = other.id, validMinutes = 15, gameType = "Backgammon" });

            // MainMenu's badge and the app icon count the same notifications; its GRUPLARIM opens the list.
            SignIn(me);
            SelectedGameContext.Select(AppGameType.Backgammon);
            TestKit.Load("MainMenu");
            // The badge reads 2: the join request in my own group plus the other member's
            // challenge in theirs.
            Assert.True(Engine.RunUntil(() => GameObject.Find("GroupsBadge") != null && Find<TMP_Text>("Count").text == "2"));
            // The platform's icon badge is checked against the same total of 2.
            Assert.Equal(2, PushNotificationManager.PlatformPushService.IconBadge);
            Click("MyGroupsButton");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MyGroups"));
            var content = Find<Transform>("GroupsScrollView").Find("Viewport/Content");
            Assert.True(Engine.RunUntil(() => content.childCount == 2), "the two groups are listed");

            // Row order is not asserted, so each row is picked by its name prefix below.
            var rows = Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).gameObject).ToList();
            var mineRow = rows.Single(r => TextOf(r, "GroupNameText").StartsWith("Ayşenin"));
            var theirsRow = rows.Single(r => TextOf(r, "GroupNameText").StartsWith("Boranın"));
            // Mine has only me, since the other player's join is still a request; theirs has its
            // owner plus me.
            Assert.Equal("1 üye", TextOf(mineRow, "MemberCountText"));
            Assert.Equal("2 üye", TextOf(theirsRow, "MemberCountText"));
            Assert.Equal("1", TextOf(mineRow, "ChallengeBadgeText"));     // the join request
            Assert.Equal("1", TextOf(theirsRow, "ChallengeBadgeText"));   // the other's challenge
            // The badge object itself is active, not just its text set.
            Assert.True(mineRow.transform.Find("ChallengeBadge").gameObject.activeSelf);

            // The list reloads itself every 10 s: a second request to my group shows on its badge.
            Post("/api/groups/join", new { groupId = mine, playerId = Register("Cem").id });
            // Cem's request raises my group's badge from 1 to 2; the wait of 12 outlasts the 10 s
            // reload named above.
            Assert.True(Engine.RunUntil(() => Rows(content).Any(r => TextOf(r, "GroupNameText").StartsWith("Ayşenin") && TextOf(r, "ChallengeBadgeText") == "2"), 12));
            // Looked up again after the reload rather than reusing the row found earlier.
            mineRow = Rows(content).Single(r => TextOf(r, "GroupNameText").StartsWith("Ayşenin"));

            // Invokes the button's listeners directly instead of simulating a pointer.
            mineRow.GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "GroupLobby"));
            // Opening the lobby leaves the chosen group in SelectedGroupId for the lobby scene to
            // read.
            Assert.Equal(mine, PlayerPrefs.GetString("SelectedGroupId"));
        }

        /// <summary>
        /// Both games share the KingMyGroups list scene but open different lobbies from a row.
        /// </summary>
        [Theory]
        [InlineData(AppGameType.King, "KingMyGroups", "KingLobby")]
        [InlineData(AppGameType.Okey, "KingMyGroups", "OkeyLobby")]
        public void MyGroups_OfKingAndOkey_OpenTheirGamesLobby(AppGameType game, string myGroups, string lobby)
        {
            var me = Register("Filiz");
            // The game's enum name only seeds the group name; CreateGroup appends a unique suffix.
            string groupId = CreateGroup(me, game.ToString());
            SignIn(me);
            // The per-game navigation mode, in which a row opens a lobby; in management mode (next
            // test) a row opens the overlay instead.
            GroupNavigationContext.OpenForGame();
            SelectedGameContext.Select(game);
            // The selected game decides which list scene MyGroups maps to, checked before it is
            // loaded.
            Assert.Equal(myGroups, SelectedGameContext.MyGroupsScene);
            TestKit.Load(myGroups);
            var content = Find<Transform>("GroupsScrollView").Find("Viewport/Content");
            Assert.True(Engine.RunUntil(() => content.childCount == 1));
            content.GetChild(0).GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == lobby));
            Assert.Equal(groupId, PlayerPrefs.GetString("SelectedGroupId"));
        }

        [Fact]
        public void Management_CreatesAGroup_AnswersRequests_RemovesAMember_AndCopiesTheInviteLink()
        {
            var me = Register("Ece");
            var other = Register("Fırat");
            var third = Register("Gizem");
            SignIn(me);
            TestKit.Load("GameSelection");
            // Reached from GameSelection, so this test also checks that the button sets management
            // mode and the title follows.
            Click("GroupsButton");                                        // GRUPLAR: the management mode
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MyGroups"));
            var title = Find<TMP_Text>("TitleText");
            Assert.True(Engine.RunUntil(() => title.text == "GRUP YÖNETİMİ"));
            Click("CreateGroupCommonButton");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "CreateGroup"));

            Click("CreateGroupButton");                                   // an empty name is refused here
            Assert.Equal("Grup adı giriniz.", Find<TMP_Text>("MessageText").text);
            // Six hex characters of a new Guid keep the name unique across runs, since the server
            // refuses duplicate names.
            string name = "Kulüp " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Leading and trailing spaces are typed on purpose: the stored name asserted below has
            // none.
            Find<TMP_InputField>("CreateGroupInputField").text = "  " + name + " ";
            Click("CreateGroupButton");
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MyGroups"));
            // Creating the group leaves its id in SelectedGroupId, the only way this test learns
            // it.
            string groupId = PlayerPrefs.GetString("SelectedGroupId");
            lock (server.Gate) Assert.Equal(name, server.Groups[groupId].Name);

            // Both requests come over HTTP as if from other clients; the owner answers them in the
            // overlay.
            Post("/api/groups/join", new { groupId, playerId = other.id });
            Post("/api/groups/join", new { groupId, playerId = third.id });
            var content = GameObject.Find("GroupsScrollView").transform.Find("Viewport/Content");
            Assert.True(Engine.RunUntil(() => content.childCount == 1));
            content.GetChild(0).GetComponent<Button>().onClick.Invoke();  // management: opens the overlay

            var rows = Find<Transform>("GroupManagementOverlay");
            // A pending request shows as the name followed by a request label; rows are matched on
            // the whole text.
            Assert.True(Engine.RunUntil(() => MemberRow(rows, "Gizem • KATILMA İSTEĞİ") != null), "the owner sees the requests");
            // One request accepted and the other rejected, so both buttons and both outcomes are
            // covered.
            MemberRow(rows, "Fırat • KATILMA İSTEĞİ").transform.Find("KABULButton").GetComponent<Button>().onClick.Invoke();
            MemberRow(rows, "Gizem • KATILMA İSTEĞİ").transform.Find("REDDETButton").GetComponent<Button>().onClick.Invoke();
            // Waits on the server: Fırat becomes a member and no request is left, Gizem's being
            // gone by rejection.
            Assert.True(Engine.RunUntil(() => IsMember(groupId, other.id) && Requests(groupId) == 0));
            Assert.False(IsMember(groupId, third.id));

            // Once approved, Fırat's row shows the bare name, which is how the removal button is
            // found.
            Assert.True(Engine.RunUntil(() => MemberRow(rows, "Fırat") != null), "the new member can be removed");
            MemberRow(rows, "Fırat").transform.Find("ÇIKARButton").GetComponent<Button>().onClick.Invoke();
            // The confirmation message is found through the confirm button's parent panel.
            Assert.Equal("Fırat gruptan çıkarılsın mı?", Find<Transform>("ConfirmRemoveButton").parent.Find("Message").GetComponent<TMP_Text>().text);
            Assert.True(IsMember(groupId, other.id));                     // not before the confirmation
            Click("ConfirmRemoveButton");
            Assert.True(Engine.RunUntil(() => !IsMember(groupId, other.id)));

            // Emptied first so the Contains below cannot pass on text left from earlier.
            GUIUtility.systemCopyBuffer = "";
            Click("InviteLinkButton");
            var caption = Find<Button>("InviteLinkButton").GetComponentInChildren<TMP_Text>(true);
            Assert.True(Engine.RunUntil(() => caption.text == "PANOYA KOPYALANDI"));
            Assert.Contains(name, GUIUtility.systemCopyBuffer);
            // The invite URL is taken as the last space-separated word of the copied message.
            string url = GUIUtility.systemCopyBuffer.Split(' ').Last();
            // The link ends in the group's invite code as the server stores it.
            lock (server.Gate) Assert.EndsWith("/invite/" + server.Groups[groupId].InviteCode, url);
        }

        [Fact]
        public void FindFriends_FindsAGroupByItsExactName_AndSendsAJoinRequest()
        {
            var me = Register("Gül");
            var owner = Register("Hakan");
            string groupId = CreateGroup(owner, "Tavlacılar");
            // The real name, with the suffix CreateGroup added, is read back because the search
            // needs the exact name.
            string name;
            lock (server.Gate) name = server.Groups[groupId].Name;
            SignIn(me);
            // Management mode, in which MyGroups offers the find-group button.
            GroupNavigationContext.OpenManagement();
            TestKit.Load("MyGroups");
            Click("FindGroupCommonButton");                               // GRUP BUL
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "FindFriends"));
            var input = Find<TMP_InputField>("GroupNameInput");
            var result = Find<TMP_Text>("ResultText");

            // A name no group has, to see the not-found message before the real search.
            input.text = "Böyle bir grup yok";
            Click("SearchButton");
            Assert.True(Engine.RunUntil(() => result.text == "Bu adda bir grup bulunamadı."));

            input.text = name;
            Click("SearchButton");
            // A hit shows the group's name, a line break, then its founder's display name.
            Assert.True(Engine.RunUntil(() => result.text == name + "\nKurucu: Hakan"));
            Click("JoinButton");
            Assert.True(Engine.RunUntil(() => result.text.StartsWith("Katılma isteği gönderildi")));
            // The request is stored on the group, yet the membership check below stays false.
            lock (server.Gate) Assert.Contains(server.Groups[groupId].Requests, r => r.PlayerId == me.id);
            Assert.False(IsMember(groupId, me.id));                       // pending until the owner answers
        }

        [Fact]
        public void Lobby_CreatesAndCancelsAChallenge_ThenAcceptsAnothersIntoItsMatch()
        {
            var me = Register("İpek");
            var other = Register("Jale");
            string groupId = CreateGroup(me, "Lobi");
            AddMember(groupId, other);
            OpenLobby(me, groupId);

            // Opens the duration popup; each choice creates the challenge directly.
            Click("ChallengeButton");                                     // the duration popup, styled from it
            var popup = Find<Transform>("DurationPanel");
            // GetComponentsInChildren also returns a Button on the popup itself, so that one is
            // excluded.
            var offered = popup.GetComponentsInChildren<Button>().Where(b => b.transform != popup).Select(b => b.name);
            // Exactly four durations, in this order.
            Assert.Equal(new[] { "Duration15Button", "Duration30Button", "Duration45Button", "Duration60Button" }, offered);
            Click("Duration30Button");
            Assert.True(Engine.RunUntil(() => Open(groupId).Any()), "the challenge is on the server");
            var mineOnServer = Open(groupId).Single();
            Assert.Equal(me.id, mineOnServer.CreatedBy);
            // A 30-minute choice gives ExpiresAt 30 minutes after CreatedAt; the window allows a
            // tenth of a minute either way.
            Assert.InRange((mineOnServer.ExpiresAt - mineOnServer.CreatedAt).TotalMinutes, 29.9, 30.1);

            var rows = Find<Transform>("ChallengesContent");
            // My own challenge's row offers only the cancel caption.
            Assert.True(Engine.RunUntil(() => ActionCaptions(rows).SequenceEqual(new[] { "İPTAL ET" })));
            rows.GetChild(0).Find("ActionButton").GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => !Open(groupId).Any()), "cancelled");

            // The lobby reloads by itself every 10 s from its start; well before the next reload, the
            // hub's ChallengeListChanged brings the other member's new challenge.
            Assert.True(Engine.RunUntil(() => Time.timeSinceLevelLoad % 10 is > 0.5f and < 4f, 12));
            // Posted as the other member; nothing in this client asks for it, so only the hub
            // event or a reload can show it.
            string challengeId = Post("/api/groups/challenges/create", new { groupId, playerId = other.id, validMinutes = 15, gameType = "Backgammon" })
                .GetProperty("challengeId").GetString();
            // The wait of 4 keeps this before the next reload: started at 0.5 to 4 s past a
            // reload, it ends by 8 s at most, short of 10.
            Assert.True(Engine.RunUntil(() => ActionCaptions(rows).SequenceEqual(new[] { "KABUL ET" }), 4), "the other's challenge shows");
            rows.GetChild(0).Find("ActionButton").GetComponent<Button>().onClick.Invoke();

            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "BackgammonGame"));
            StoredMatch match;
            // The accepted challenge records the id of the match it started.
            lock (server.Gate) match = server.Matches[server.Challenges[challengeId].MatchId];
            Assert.Equal(match.Id, PlayerPrefs.GetString("CurrentMatchId"));
            // The challenger plays white and the accepter, this client, plays black.
            Assert.Equal((other.id, me.id), (match.WhitePlayerId, match.BlackPlayerId));
            Assert.Equal(groupId, match.GroupId);
            // The accepted challenge no longer counts as open.
            Assert.Empty(Open(groupId));
        }

        [Fact]
        public void Lobby_TheCreatorEntersTheMatch_WhenAnotherMemberAccepts()
        {
            var me = Register("Deniz");
            var other = Register("Emre");
            string groupId = CreateGroup(me, "Bekleyen");
            AddMember(groupId, other);
            OpenLobby(me, groupId);

            Click("ChallengeButton");
            Click("Duration15Button");
            Assert.True(Engine.RunUntil(() => Open(groupId).Any()));
            // The acceptance comes over HTTP from the other member; this client only waits in the
            // lobby.
            string matchId = Post("/api/groups/challenges/accept", new { challengeId = Open(groupId).Single().Id, playerId = other.id })
                .GetProperty("matchId").GetString();

            // The creator's client follows into the game on its own, with no click.
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "BackgammonGame"));
            Assert.Equal(matchId, PlayerPrefs.GetString("CurrentMatchId"));
            // A player seat, not a spectator one.
            Assert.Equal(0, PlayerPrefs.GetInt("IsSpectator"));
        }

        [Fact]
        public void Lobby_TheOwnerAnswersRequestsFromTheMembersPanel_AndARunningMatchIsListedToWatch()
        {
            var me = Register("Kaan");
            var white = Register("Leyla");
            var black = Register("Mert");
            var newcomer = Register("Nil");
            var refused = Register("Oğuz");
            string groupId = CreateGroup(me, "İzleyiciler");
            AddMember(groupId, white);
            AddMember(groupId, black);
            // Two pending requests, one to approve and one to reject from the panel.
            Post("/api/groups/join", new { groupId, playerId = newcomer.id });
            Post("/api/groups/join", new { groupId, playerId = refused.id });

            OpenLobby(me, groupId);
            Click("MembersButton");
            // The members panel becomes active right away on the click.
            Assert.True(Find<Transform>("GroupMembersPanel").gameObject.activeSelf);
            var members = Find<Transform>("GroupMembersContent");
            // The panel joins name and label with two spaces around the bullet, unlike the
            // overlay's rows.
            Assert.True(Engine.RunUntil(() => Names(members).Contains("Nil  •  KATILMA İSTEĞİ") && Names(members).Contains("Oğuz  •  KATILMA İSTEĞİ")));
            // The owner's row carries its own owner label.
            Assert.Contains("Kaan  •  GRUP SAHİBİ", Names(members));
            // Rows are found by name prefix because the full text still carries the request label.
            Rows(members).First(r => TextOf(r, "PlayerNameText").StartsWith("Nil")).transform.Find("ApproveButton").GetComponent<Button>().onClick.Invoke();
            Rows(members).First(r => TextOf(r, "PlayerNameText").StartsWith("Oğuz")).transform.Find("RejectButton").GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => IsMember(groupId, newcomer.id) && Requests(groupId) == 0));
            Assert.False(IsMember(groupId, refused.id));
            // Nil now shows as a bare member row and Oğuz's row is gone.
            Assert.True(Engine.RunUntil(() => Names(members).Contains("Nil") && !Names(members).Any(n => n.StartsWith("Oğuz"))));

            // Two other members start a match while this lobby is open: its own 10 s reload lists it.
            var matches = Find<Transform>("MatchesContent");
            // No running match before the two members start one.
            Assert.Equal(0, matches.childCount);
            string challengeId = Post("/api/groups/challenges/create", new { groupId, playerId = white.id, validMinutes = 15, gameType = "Backgammon" })
                .GetProperty("challengeId").GetString();
            // White creates and black accepts, so the match runs between two members other than
            // this client.
            string matchId = Post("/api/groups/challenges/accept", new { challengeId, playerId = black.id }).GetProperty("matchId").GetString();
            // No event is relied on here; the 12 s wait lets the lobby's own 10 s reload list the
            // match.
            Assert.True(Engine.RunUntil(() => matches.childCount == 1, 12), "the lobby reloaded its match list");
            // Listed as white versus black.
            Assert.Equal("Leyla vs Mert", TextOf(matches.GetChild(0).gameObject, "PlayersText"));
            matches.GetChild(0).GetComponentInChildren<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "BackgammonGame"));
            Assert.Equal(matchId, PlayerPrefs.GetString("CurrentMatchId"));
            // Entering someone else's match from the list makes this client a spectator.
            Assert.Equal(1, PlayerPrefs.GetInt("IsSpectator"));
        }

        [Fact]
        public void GameNight_PlansConfirmsPastAConflict_AnswersBrowsesAndCancels()
        {
            var me = Register("Oya");
            string groupId = CreateGroup(me, "Geceler");
            OpenLobby(me, groupId);
            // One button whose caption and action change with the selected night's state.
            var primary = Find<Button>("Primary");
            // With no night planned it offers to plan one.
            Assert.True(Engine.RunUntil(() => Label(primary) == "OYUN GECESİ PLANLA"));

            // Plans a night two days ahead at the default time.
            primary.onClick.Invoke();
            Click("Day2");
            Click("Confirm");
            Assert.True(Engine.RunUntil(() => Nights(groupId).Count == 1));
            var first = Nights(groupId)[0];
            // Stored two days from today at 21:00 local time; StartsAt is converted before
            // comparing.
            Assert.Equal(DateTime.Today.AddDays(2).AddHours(21), first.StartsAt.ToLocalTime());
            // The planner is counted as going, so the button now offers to withdraw.
            Assert.True(Engine.RunUntil(() => Label(primary) == "GELİYORSUN • VAZGEÇ"));

            Click("New");
            Click("Day2");
            Click("Later");                                                // 21:30, within the conflict window
            Click("Confirm");
            Assert.True(Engine.RunUntil(() => GameObject.Find("GameNightConfirm") != null), "the 409 asks to confirm");
            // Until the conflict is confirmed, the server still holds a single night.
            Assert.Single(Nights(groupId));
            Click("Yes");
            Assert.True(Engine.RunUntil(() => Nights(groupId).Count == 2), "forced past the conflict");

            // The night that is not the first is the one the strip should now show.
            var shown = Nights(groupId).Single(n => n.Id != first.Id);     // the new night is selected
            var strip = Find<Transform>("Strip").Find("Text").GetComponent<TMP_Text>();
            // The strip shows the position among the group's nights: the second of two.
            Assert.True(Engine.RunUntil(() => strip.text.Contains("(2/2)")), "the strip shows the second of two nights");
            Assert.Contains("21:30", strip.text);
            Assert.Equal("GELİYORSUN • VAZGEÇ", Label(primary));
            // Withdraws from the shown night, the second one.
            primary.onClick.Invoke();
            // The server drops this player from that night's Going list.
            Assert.True(Engine.RunUntil(() => !Nights(groupId).Single(n => n.Id == shown.Id).Going.Contains(me.id)));
            Assert.True(Engine.RunUntil(() => Label(primary) == "GELİYORUM"));

            Click("Next");                                                 // browses round to the first night
            // Strip text updates at once on Next, so no wait is needed.
            Assert.Contains("(1/2)", strip.text);
            Assert.Contains("21:00", strip.text);
            // Still going to the first night, since only the second was left.
            Assert.Equal("GELİYORSUN • VAZGEÇ", Label(primary));
            Click("Next");
            Assert.Contains("(2/2)", strip.text);
            // Back on the second night, which this player left.
            Assert.Equal("GELİYORUM", Label(primary));

            // Cancels the shown night, the second one.
            Click("Cancel");
            Assert.True(Engine.RunUntil(() => Nights(groupId).Count == 1));
            // The first night is the one that remains.
            Assert.Equal(first.Id, Nights(groupId)[0].Id);
        }

        [Fact]
        public void Mastery_ShowsTheMonthsStandingsAndResults_FromTheStoredMatches()
        {
            var me = Register("Pelin");
            var other = Register("Rıza");
            string groupId = CreateGroup(me, "Ustalar");
            AddMember(groupId, other);
            // Three finished matches: this member wins two, one as creator and one as accepter,
            // and the other member wins the third.
            PlayAndFinish(groupId, me, other, winner: me);
            PlayAndFinish(groupId, other, me, winner: me);
            PlayAndFinish(groupId, me, other, winner: other);

            OpenLobby(me, groupId);
            Click("MasteryButton");
            var standings = Find<TMP_Text>("StandingsText");
            Assert.True(Engine.RunUntil(() => standings.text.Contains("Ayın ustası")));
            var lines = standings.text.Split('\n');
            // The month's leader is the member with two wins.
            Assert.Equal("Ayın ustası: Pelin", lines[0]);
            Assert.StartsWith("1. Pelin  •  2 galibiyet", lines[1]);
            Assert.StartsWith("2. Rıza  •  1 galibiyet", lines[2]);
            // A head-to-head line with the count of this member's wins over the other.
            Assert.Contains("Pelin > Rıza  •  2", lines);
            var recent = Find<TMP_Text>("RecentMatchesText").text.Split('\n');
            // Three matches plus the heading line.
            Assert.Equal(4, recent.Length);                                 // the heading and three matches
            // The newest match, the third, is listed first; Rıza won it with the score 1 that
            // PlayAndFinish gives a winner.
            Assert.Contains("★Rıza 1", recent[1]);                          // newest first
        }

        // ------------------------------------------------------------------ server rules

        [Fact]
        public void Mastery_CountsBothOkeyVariantsForOkey_WithoutBots_AndNamesLastMonthsChampion()
        {
            var a = Register("Sena");
            var b = Register("Tuna");
            string groupId = CreateGroup(a, "Okeyciler");
            AddMember(groupId, b);
            // An Okey match with a bot seat, whose score of 90 must not make it a ranked player.
            Store(groupId, "Okey", DateTime.UtcNow, (a.id, 60, true, false), (b.id, -20, false, false), (Guid.NewGuid().ToString(), 90, false, true));
            // An Okey101 match: a scores 10 but does not win, b wins with 30.
            Store(groupId, "Okey101", DateTime.UtcNow, (a.id, 10, false, false), (b.id, 30, true, false));
            // A King match that the Okey query must leave out.
            Store(groupId, "King", DateTime.UtcNow, (b.id, 500, true, false), (a.id, -100, false, false));
            // Three days before the first of this month, so always in the previous month.
            var lastMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(-3);
            // Last month's only Okey match, won by Tuna, who becomes the previous champion.
            Store(groupId, "Okey", lastMonth, (b.id, 10, true, false), (a.id, 0, false, false));

            var okey = JsonUtility.FromJson<MasteryResponse>(Get($"/api/groups/{groupId}/mastery?gameType=Okey").text);
            // Traced: a played Okey (60, won) and Okey101 (10, lost), so 2 played, 2 positive, 1
            // won; b played Okey (-20) and Okey101 (30, won), so 2, 1, 1.
            Assert.Equal(new[] { (a.id, 2, 2, 1), (b.id, 2, 1, 1) },
                okey.players.Select(p => (p.playerId, p.playedMatches, p.positiveMatches, p.wonMatches)).OrderBy(p => p.playerId == b.id));
            Assert.Equal("Tuna", okey.previousChampionName);
            Assert.Equal(2, okey.wins.Length);
            var recent = JsonUtility.FromJson<RecentMatchesResponse>(Get($"/api/groups/{groupId}/recent-matches?gameType=Okey").text);
            // Okey, Okey101 and last month's Okey make three; King is left out.
            Assert.Equal(3, recent.matches.Length);
        }

        [Fact]
        public void GroupErrors_EmptyName_UnknownGroup_AndANonOwnersApprove_AreRefused()
        {
            var owner = Register("Umut");
            var member = Register("Vildan");
            var asker = Register("Yiğit");
            string groupId = CreateGroup(owner, "Kurallar");
            AddMember(groupId, member);
            Post("/api/groups/join", new { groupId, playerId = asker.id });
            string requestId;
            // The asker's request is the group's only one at this point.
            lock (server.Gate) requestId = server.Groups[groupId].Requests.Single().RequestId;

            // A name of spaces only is refused as empty.
            Assert.Equal(400, Send(HttpMethod.Post, "/api/groups/create", new { ownerPlayerId = owner.id, groupName = "   " }).status);
            // Search for a name no group has.
            Assert.Equal(404, Get("/api/groups/search?groupName=" + Uri.EscapeDataString("yok " + Guid.NewGuid())).status);
            // A join to a group id that does not exist.
            Assert.Equal(404, Send(HttpMethod.Post, "/api/groups/join", new { groupId = Guid.NewGuid().ToString(), playerId = asker.id }).status);
            // A member asking to join again conflicts.
            Assert.Equal(409, Send(HttpMethod.Post, "/api/groups/join", new { groupId, playerId = member.id }).status);

            // Only the owner may approve a request.
            Assert.Equal(403, Send(HttpMethod.Post, "/api/groups/approve-request", new { requestId, ownerPlayerId = member.id }).status);
            // A non-owner may not remove, even the owner.
            Assert.Equal(403, Send(HttpMethod.Post, "/api/groups/remove-member", new { groupId, ownerPlayerId = member.id, memberPlayerId = owner.id }).status);
            // The owner cannot remove themselves.
            Assert.Equal(400, Send(HttpMethod.Post, "/api/groups/remove-member", new { groupId, ownerPlayerId = owner.id, memberPlayerId = owner.id }).status);
            // The asker's request stayed pending through the refused approval.
            Assert.False(IsMember(groupId, asker.id));
            var panel = JsonUtility.FromJson<GroupMemberPanelResponse>(Get($"/api/groups/member-panel?groupId={groupId}&requestingPlayerId={member.id}").text);
            Assert.False(panel.isOwner);
            // A member who is not the owner gets an empty request list.
            Assert.Empty(panel.requests);                                   // only the owner sees requests
        }

        [Theory]
        [InlineData("cancel by another member", 403)]
        [InlineData("accept one's own", 400)]
        [InlineData("sit at a Tavla challenge", 400)]
        [InlineData("a duration not offered", 400)]
        [InlineData("a second open challenge", 409)]
        [InlineData("fill a Tavla challenge with bots", 400)]
        public void ChallengeErrors_AreRefused(string attempt, int status)
        {
            var owner = Register("Zeki");
            var member = Register("Aslı");
            string groupId = CreateGroup(owner, "Meydan");
            AddMember(groupId, member);
            // The owner's one open Tavla challenge, which every attempt below must leave open.
            string challengeId = Post("/api/groups/challenges/create", new { groupId, playerId = owner.id, validMinutes = 15, gameType = "Backgammon" })
                .GetProperty("challengeId").GetString();
            // The member acting on the owner's challenge, shared by the cancel and join cases.
            var action = new { challengeId, playerId = member.id };
            // The attempt's name picks the request; any other name falls to the fill-bots case.
            var answer = attempt switch
            {
                "cancel by another member" => Send(HttpMethod.Post, "/api/groups/challenges/cancel", action),
                "accept one's own" => Send(HttpMethod.Post, "/api/groups/challenges/accept", new { challengeId, playerId = owner.id }),
                "sit at a Tavla challenge" => Send(HttpMethod.Post, "/api/groups/challenges/join", action),
                "a duration not offered" => Send(HttpMethod.Post, "/api/groups/challenges/create", new { groupId, playerId = member.id, validMinutes = 20, gameType = "Backgammon" }),
                "a second open challenge" => Send(HttpMethod.Post, "/api/groups/challenges/create", new { groupId, playerId = owner.id, validMinutes = 30, gameType = "Backgammon" }),
                _ => Send(HttpMethod.Post, "/api/groups/challenges/fill-bots", new { challengeId, playerId = owner.id }),
            };
            Assert.Equal(status, answer.status);
            // Whatever the refusal, the owner's challenge is still the group's single open one.
            Assert.Single(Open(groupId));                                   // the challenge stays open
        }

        [Fact]
        public void OkeyTable_FillsWithBots_OnlyForItsCreator_AndStartsThroughTheOkeyArea()
        {
            var owner = Register("Bahar");
            var member = Register("Can");
            string groupId = CreateGroup(owner, "Masa");
            AddMember(groupId, member);
            string challengeId = Post("/api/groups/challenges/create", new { groupId, playerId = owner.id, validMinutes = 15, gameType = "Okey101" })
                .GetProperty("challengeId").GetString();
            // A table with only its creator is refused bots.
            Assert.Equal(400, Send(HttpMethod.Post, "/api/groups/challenges/fill-bots", new { challengeId, playerId = owner.id }).status);  // alone
            // The member takes a seat, so the table has two humans.
            Post("/api/groups/challenges/join", new { challengeId, playerId = member.id });
            // Only the creator may fill the rest with bots.
            Assert.Equal(403, Send(HttpMethod.Post, "/api/groups/challenges/fill-bots", new { challengeId, playerId = member.id }).status);

            var full = Post("/api/groups/challenges/fill-bots", new { challengeId, playerId = owner.id });
            Assert.True(full.GetProperty("isMatchReady").GetBoolean());
            string matchId = full.GetProperty("matchId").GetString();
            lock (server.Gate)
                Assert.Equal(new[] { false, false, true, true }, server.Matches[matchId].Players.Select(p => p.IsBot));
            // The member finds the match the challenge started through the match endpoint.
            var match = JsonUtility.FromJson<ActivePlayerMatchResponse>(Get($"/api/matches/challenge-active?challengeId={challengeId}&playerId={member.id}").text).match;
            Assert.Equal((matchId, "Okey101"), (match.matchId, match.gameType));
            // A player not at the table gets 404.
            Assert.Equal(404, Get($"/api/matches/challenge-active?challengeId={challengeId}&playerId={Guid.NewGuid()}").status);
            // The filled table no longer counts as an open challenge.
            Assert.Empty(Open(groupId));
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>A registered account through the accounts endpoints, the code read from the server's mailbox.</summary>
        static Member Register(string name) => TestHttp.Register(name, "groups-test");

        /// <summary>This client signed in as the member (what a finished sign-in leaves in PlayerPrefs).</summary>
        static void SignIn(Member member)
        {
            // The keys a finished sign-in leaves, which the scenes read for the player and the
            // session.
            PlayerPrefs.SetString("PlayerId", member.id);
            PlayerPrefs.SetString("AccountSessionToken", member.token);
            PlayerPrefs.SetString("PlayerDisplayName", member.name);
            PlayerPrefs.SetInt("IsGuestAccount", 0);
            // Reset so a spectator flag from an earlier test does not carry into this player's
            // games.
            PlayerPrefs.SetInt("IsSpectator", 0);
            // Flushed so scenes loaded right after see the values.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Signs in, selects the Tavla game in per-game mode, sets the group, then loads the lobby.
        /// </summary>
        void OpenLobby(Member me, string groupId)
        {
            SignIn(me);
            GroupNavigationContext.OpenForGame();
            SelectedGameContext.Select(AppGameType.Backgammon);
            PlayerPrefs.SetString("SelectedGroupId", groupId);
            // The stored name with its suffix, read under the lock.
            lock (server.Gate) PlayerPrefs.SetString("SelectedGroupName", server.Groups[groupId].Name);
            TestKit.Load("GroupLobby");
            // The lobby registers this player on the hub, which the server's events need.
            Assert.True(Engine.RunUntil(() => server.IsOnline(Guid.Parse(me.id))), "registered on the hub");
        }

        /// <summary>Names are made unique per test, since group names are unique on the server.</summary>
        string CreateGroup(Member owner, string name) =>
            Post("/api/groups/create", new { ownerPlayerId = owner.id, groupName = name + " " + Guid.NewGuid().ToString("N").Substring(0, 6) })
                .GetProperty("groupId").GetString();

        /// <summary>A join request and its approval by the owner.</summary>
        void AddMember(string groupId, Member member)
        {
            // The request is posted as the member, then approved as the owner read from the
            // server.
            Post("/api/groups/join", new { groupId, playerId = member.id });
            string ownerId, requestId;
            lock (server.Gate)
            {
                ownerId = server.Groups[groupId].OwnerId;
                // Single throws unless the member has exactly one request in the group.
                requestId = server.Groups[groupId].Requests.Single(r => r.PlayerId == member.id).RequestId;
            }
            // The approval uses the owner's id, as the server requires for approve-request.
            Post("/api/groups/approve-request", new { requestId, ownerPlayerId = ownerId });
        }

        /// <summary>A Tavla challenge accepted through the endpoints, then ended as the game area ends it.</summary>
        void PlayAndFinish(string groupId, Member creator, Member accepter, Member winner)
        {
            // A 15-minute Tavla challenge by the creator, accepted so a match exists.
            string challengeId = Post("/api/groups/challenges/create", new { groupId, playerId = creator.id, validMinutes = 15, gameType = "Backgammon" })
                .GetProperty("challengeId").GetString();
            string matchId = Post("/api/groups/challenges/accept", new { challengeId, playerId = accepter.id }).GetProperty("matchId").GetString();
            // Of the two players, the one who is not the winner.
            var loser = winner == creator ? accepter : creator;
            // Ends the match on the server with the winner scoring 1, the loser 0, and the winner
            // named.
            server.FinishMatch(matchId, new Dictionary<string, int> { [winner.id] = 1, [loser.id] = 0 }, new[] { winner.id });
        }

        /// <summary>
        /// Writes a finished match straight into the server's store, for cases the endpoints cannot
        /// build, such as bots or an earlier month.
        /// </summary>
        void Store(string groupId, string gameType, DateTime finishedAt, params (string id, int score, bool winner, bool bot)[] players)
        {
            // A fresh id each call, started one hour before it finished.
            var match = new StoredMatch { Id = Guid.NewGuid().ToString(), GroupId = groupId, GameType = gameType, StartedAt = finishedAt.AddHours(-1), FinishedAt = finishedAt };
            foreach (var p in players)
                match.Players.Add(new StoredMatchPlayer { PlayerId = p.id, DisplayName = p.bot ? "Bilgisayar" : null, IsBot = p.bot, Score = p.score, Winner = p.winner });
            // Written under the lock because the handlers read the same dictionary.
            lock (server.Gate) server.Matches[match.Id] = match;
        }

        /// <summary>
        /// The group's open challenges as the server reports them.
        /// </summary>
        List<ChallengeRecord> Open(string groupId) => server.OpenChallenges(groupId);

        List<GameNightRecord> Nights(string groupId)
        {
            // Ordered by start time, so index 0 is the earliest night.
            lock (server.Gate) return server.GameNights.Where(n => n.GroupId == groupId).OrderBy(n => n.StartsAt).ToList();
        }

        int Requests(string groupId)
        {
            // The group's pending join requests.
            lock (server.Gate) return server.Groups[groupId].Requests.Count;
        }

        /// <summary>The overlay's row showing exactly this text, or null.</summary>
        static GameObject MemberRow(Transform overlay, string text) =>
            overlay.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "PlayerNameText" && t.text == text)?.transform.parent.gameObject;

        bool IsMember(string groupId, string playerId)
        {
            // Membership as the server's group record decides it.
            lock (server.Gate) return server.Groups[groupId].IsMember(playerId);
        }

        /// <summary>An active object of the scene, waiting while the scripts build it.</summary>
        static T Find<T>(string name) where T : Component
        {
            // Assigned inside the polled lambda so the object found on the last poll is the one
            // returned.
            GameObject found = null;
            // GameObject.Find only returns active objects, so this also waits for a panel to be
            // shown.
            Assert.True(Engine.RunUntil(() => (found = GameObject.Find(name)) != null), name + " is in the scene");
            return found.GetComponent<T>();
        }

        static void Click(string name) => Find<Button>(name).onClick.Invoke();

        /// <summary>
        /// Includes inactive children, so a caption is read even if its object is off.
        /// </summary>
        static string Label(Button button) => button.GetComponentInChildren<TMP_Text>(true).text;

        static string TextOf(GameObject row, string name) =>
            row.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == name).text;

        static IEnumerable<GameObject> Rows(Transform content) =>
            Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).gameObject).Where(r => r != null);

        /// <summary>
        /// The member name text of each row, in row order.
        /// </summary>
        static List<string> Names(Transform content) => Rows(content).Select(r => TextOf(r, "PlayerNameText")).ToList();

        static IEnumerable<string> ActionCaptions(Transform rows) =>
            Rows(rows).Select(r => r.transform.Find("ActionButton").GetComponentInChildren<TMP_Text>(true).text);
    }
}
