/*
 * End-to-end tests of online King that press the client's scene buttons by name while the other
 * seats act over HTTP on the ServerState service. The constructor waits out a first guest sign-in,
 * then snapshots the player prefs. Dispose restores those prefs and the server's King timings.
 * Each test makes guests and a group, starts a table either from the lobby scenes or straight over
 * HTTP, and stores the match in prefs before loading a King scene. It then reads per-player match
 * state from the initial-state endpoint to drive turns, contracts and votes until the client shows
 * the expected panels. PlayOne, PlayDeal and SpinUntil are the shared loops that move a deal
 * forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using BradaRo.King;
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
    /// <summary>Online King: a group table from the lobby scenes to a scored deal on the server's KingLocalMatch.</summary>
    public class KingOnlineTests : IDisposable
    {
        /// <summary>
        /// Only the first entry is read: the first test checks that all four seats' scores for its
        /// completed contract-0 deal sum to it.
        /// </summary>
        static readonly int[] DealTotals = { -650, -390, -400, -480, -360, -320, 650 };
        /// <summary>
        /// Taken once in the constructor; the tests shorten its King timing fields and lock its
        /// Gate to reach a match engine directly.
        /// </summary>
        readonly ServerState server;
        /// <summary>
        /// Snapshot of every key in Prefs, taken after any first sign-in has settled and written
        /// back in Dispose.
        /// </summary>
        readonly Dictionary<string, string> savedPrefs;
        /// <summary>
        /// Every PlayerPrefs key the tests below write is in this list, so Dispose brings each of
        /// them back.
        /// </summary>
        static readonly string[] Prefs = { "PlayerId", "AccountSessionToken", "PlayerDisplayName", "SelectedGroupId", "SelectedGroupName", "CurrentMatchId", "CurrentGameType" };

        /// <summary>
        /// The order matters: the sign-in wait comes before SavePrefs, so the saved values are the
        /// ones that sign-in left and the test's own writes come later.
        /// </summary>
        public KingOnlineTests()
        {
            TestKit.Boot();
            // A first start signs in as a guest and moves on; that finishes before this test sets its prefs.
            if (SceneManager.GetActiveScene().name == "SignUp" && !GuestAccount.IsGuest)
                TestKit.Until(() => SceneManager.GetActiveScene().name != "SignUp", 5);
            // The same object the HTTP endpoints answer from, so timing changes here affect the
            // matches the tests create.
            server = TestKit.Service<ServerState>();
            savedPrefs = TestKit.SavePrefs(Prefs);
            KingBotContext.Leave();
        }

        /// <summary>
        /// Prefs go back first; then the three timings are set to 2, 5 and 4 seconds, undoing the
        /// short windows that several tests set.
        /// </summary>
        public void Dispose()
        {
            TestKit.RestorePrefs(savedPrefs);
            server.KingTrickShowSeconds = 2; server.KingDealSummarySeconds = 5; server.KingRedealNoticeSeconds = 4;
        }

        /// <summary>
        /// The state is the view of one player: hand, legalCards and availableContracts belong to
        /// playerId. That is why the loops ask seat 0 whose turn it is, then ask the mover's own
        /// view what it may play.
        /// </summary>
        static KingInitialStateDto StateFor(string matchId, string playerId)
            => JsonUtility.FromJson<KingInitialStateDto>(Send(HttpMethod.Get, $"/api/king-matches/{matchId}/initial-state?playerId={playerId}").text);

        /// <summary>Four guests in one group; the first is the player of this client.</summary>
        (string[] ids, string[] tokens, string groupId) Players(int count)
        {
            // Guests are named "king-test-0" onward. The first id creates the group and the rest
            // are passed to GroupWith as members. With a count of 5, the fifth guest is in the
            // group but never seated by StartedMatch.
            var ids = new string[count];
            var tokens = new string[count];
            for (int i = 0; i < count; i++)
                (ids[i], tokens[i]) = Guest("king-test-" + i);
            return (ids, tokens, GroupWith(ids[0], "King ", ids.Skip(1)));
        }

        /// <summary>
        /// Find by path under root; a missing path gives a null Transform and the GetComponent call
        /// then throws.
        /// </summary>
        static Button ButtonAt(Transform root, string path) => root.Find(path).GetComponent<Button>();
        /// <summary>
        /// The text is searched in inactive children too, so a caption can be read before its
        /// button is shown.
        /// </summary>
        static string Caption(Button button) => button.GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>A table of the group opened by the first player and filled by the next three over HTTP; the started match.</summary>
        static string StartedMatch(string[] ids, string groupId)
        {
            // A 15-minute King challenge by the first id. Only ids[1..3] join, so callers need at
            // least four ids, and only the last join's response is read for the match id.
            string challengeId = Post("/api/groups/challenges/create", new { groupId, playerId = ids[0], validMinutes = 15, gameType = "King" }).GetProperty("challengeId").GetString();
            JsonElement joined = default;
            foreach (var id in ids.Skip(1).Take(3)) joined = Post("/api/groups/challenges/join", new { challengeId, playerId = id });
            return joined.GetProperty("matchId").GetString();
        }

        /// <summary>This client signed in as the player, with the King match stored as the game keeps it.</summary>
        static void StoreKingMatch(string playerId, string token, string matchId)
        {
            // Together these make the client act as playerId on matchId; the tests load KingGame
            // or KingMainMenu only after this call.
            PlayerPrefs.SetString("PlayerId", playerId);
            PlayerPrefs.SetString("AccountSessionToken", token);
            PlayerPrefs.SetString("CurrentGameType", "King");
            PlayerPrefs.SetString("CurrentMatchId", matchId);
        }

        /// <summary>Plays one legal card for whoever's turn it is in the deal; false once the deal is over.</summary>
        static bool PlayOne(string matchId, string[] seatIds, int deal)
        {
            // Up to 200 tries, each sleeping 20 ms while the mover has no legal cards. That bounds
            // the wait for a trick on show to about 4 seconds plus request time, after which false
            // is returned.
            for (int guard = 0; guard < 200; guard++)
            {
                var state = StateFor(matchId, seatIds[0]);
                // A new dealNumber means the deal has ended and the next one began. Without a
                // contract, or with a negative seat, nobody can play a card.
                if (state.dealNumber != deal || !state.hasContractSelection || state.currentPlayerSeat < 0) return false;
                var mover = StateFor(matchId, seatIds[state.currentPlayerSeat]);
                if (mover.legalCards.Length == 0) { System.Threading.Thread.Sleep(20); continue; }   // the last trick is on show
                // Always the first legal card, so a deal plays the same way for the same state.
                var card = mover.legalCards[0];
                Post($"/api/king-matches/{matchId}/play-card", new { playerId = seatIds[state.currentPlayerSeat], suit = card.suit, rank = card.rank });
                return true;
            }
            return false;
        }

        /// <summary>Plays the deal to its end over HTTP, checking the refused plays once on the way.</summary>
        static void PlayDeal(string matchId, string[] seatIds, int deal, ref bool errorsChecked)
        {
            // The check is retried after each card until it succeeds once. The flag is passed by
            // ref so later deals in the same test skip it.
            while (PlayOne(matchId, seatIds, deal))
                if (!errorsChecked) errorsChecked = CheckRefusedCards(matchId, seatIds);
        }

        [Fact]
        public void Table_FilledOverHttp_StartsAMatchPlayedFromTheGameButtons()
        {
            // Short trick, summary and redeal windows, so the several deals played before this
            // player's turn end quickly.
            server.KingTrickShowSeconds = 0.05; server.KingDealSummarySeconds = 0.3; server.KingRedealNoticeSeconds = 0.05;
            // Five guests: four take the seats, and the fifth is the late joiner refused once the
            // table is full.
            var (ids, tokens, groupId) = Players(5);
            PlayerPrefs.SetString("PlayerId", ids[0]);
            PlayerPrefs.SetString("AccountSessionToken", tokens[0]);
            PlayerPrefs.SetString("SelectedGroupId", groupId);
            PlayerPrefs.SetString("SelectedGroupName", "KING GRUBU");

            // KingLobby: create a table, open its row.
            TestKit.Load("KingLobby");
            var lobby = Object.FindFirstObjectByType<KingLobbyController>().transform;
            TestKit.Press(ButtonAt(lobby, "CreateTable15Button"));
            var rows = lobby.Find("TablesContent");
            // Each lobby row is named "KingTable_" plus its challenge id; the id is cut from the
            // name two lines below.
            Assert.True(Engine.RunUntil(() => rows.childCount == 1 && rows.GetChild(0).name.StartsWith("KingTable_"), 10));
            // The lobby's count text for exactly one open table.
            Assert.Equal("1 açık King masası", lobby.Find("StatusText").GetComponent<TMP_Text>().text);
            string challengeId = rows.GetChild(0).name.Substring("KingTable_".Length);
            TestKit.Press(rows.GetChild(0).GetComponent<Button>());
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingTableLobby", 5));

            // KingTableLobby: the creator's seat and its cancel action; three more players join over HTTP.
            var table = Object.FindFirstObjectByType<KingTableLobbyController>().transform;
            // The creator's action button shows the cancel caption once the table lobby has loaded
            // its seat.
            Assert.True(Engine.RunUntil(() => table.Find("ActionButton").GetComponentInChildren<TMP_Text>(true).text == "MASAYI İPTAL ET", 5));
            Assert.StartsWith("KOLTUK 1\n", table.Find("Seat1Text").GetComponent<TMP_Text>().text);
            // Two seats of four are filled, so the match is not ready. The same player joining
            // again is refused with 409.
            Assert.False(Post("/api/groups/challenges/join", new { challengeId, playerId = ids[1] }).GetProperty("isMatchReady").GetBoolean());
            Assert.Equal(409, Send(HttpMethod.Post, "/api/groups/challenges/join", new { challengeId, playerId = ids[1] }).status);
            Post("/api/groups/challenges/join", new { challengeId, playerId = ids[2] });
            var full = Post("/api/groups/challenges/join", new { challengeId, playerId = ids[3] });
            Assert.True(full.GetProperty("isMatchReady").GetBoolean());
            string matchId = full.GetProperty("matchId").GetString();
            var late = Send(HttpMethod.Post, "/api/groups/challenges/join", new { challengeId, playerId = ids[4] });
            Assert.Equal(404, late.status);   // a full table has started and takes nobody

            // The table lobby sees the started match and opens KingGame.
            KingGameController game = null;
            // The table lobby moves to KingGame by itself once the server reports the started
            // match; up to 15 seconds are allowed.
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingGame" &&
                (game = Object.FindFirstObjectByType<KingGameController>()) != null && game.LatestState?.participants != null, 15));
            Assert.Equal(matchId, PlayerPrefs.GetString("CurrentMatchId", ""));
            // Seats follow the join order: the creator is seat 0, then ids[1], ids[2] and ids[3].
            Assert.Equal(0, game.LatestState.playerSeat);
            string[] seatIds = ids.Take(4).ToArray();
            Assert.Equal(seatIds, game.LatestState.participants.Select(p => p.playerId).ToArray());

            // Deals chosen by the others are played over HTTP until this player chooses.
            bool errorsChecked = false;
            // Other seats choose contracts and play whole deals until the selector turn reaches
            // seat 0.
            var state = StateFor(matchId, ids[0]);
            while (state.selectorSeat != 0)
            {
                int selector = state.selectorSeat, previous = state.dealNumber;
                // The seat after the selector, e.g. seat 0 when seat 3 selects, tries to choose
                // and must get 400 with the turn message.
                var refused = Send(HttpMethod.Post, $"/api/king-matches/{matchId}/contract", new { playerId = ids[(selector + 1) % 4], contract = 6, trumpSuit = 0 });
                Assert.Equal(400, refused.status);
                Assert.Equal("Kontrat seçme sırası bu oyuncuda değil.", refused.text);
                // Contract 6 with trump previous % 4: deal 1 gives trump suit 1, deal 2 gives 2.
                Post($"/api/king-matches/{matchId}/contract", new { playerId = ids[selector], contract = 6, trumpSuit = previous % 4 });
                PlayDeal(matchId, seatIds, previous, ref errorsChecked);
                // The next deal is waited for with the server's short summary window, so the loop
                // re-reads a fresh selector.
                Assert.True(SpinUntil(() => (state = StateFor(matchId, ids[0])).dealNumber > previous, 5));
            }

            // This player's contract from the ContractPanel, confirmed.
            var contractPanel = game.transform.Find("ContractPanel").gameObject;
            Assert.True(Engine.RunUntil(() => contractPanel.activeSelf, 10));
            Engine.Run(0.9);
            // The NoTricks button followed by the confirm panel; the server then reports contract
            // 0 chosen by ids[0].
            TestKit.Press(ButtonAt(contractPanel.transform, "NoTricks"));
            TestKit.Press(ButtonAt(game.transform, "ContractConfirmationPanel/Confirm"));
            Assert.True(Engine.RunUntil(() => game.LatestState.hasContractSelection, 5));
            int deal = game.LatestState.dealNumber;
            Assert.Equal(0, StateFor(matchId, ids[1]).contractSelection.contract);
            Assert.Equal(ids[0], StateFor(matchId, ids[1]).contractSelection.selectorPlayerId);

            // This player leads: a card from the hand's buttons, answered by the server.
            var hand = game.transform.Find("LocalHand");
            // Waits until it is seat 0's turn with all 13 hand buttons active. The first button's
            // card then leaves the server hand, taking it to 12.
            Assert.True(Engine.RunUntil(() => game.LatestState.currentPlayerSeat == 0 && game.LatestState.legalCards.Length > 0 &&
                hand.Cast<Transform>().Count(c => c.gameObject.activeSelf) == 13, 10));
            TestKit.Press(hand.GetChild(0).GetComponent<Button>());
            Assert.True(Engine.RunUntil(() => StateFor(matchId, ids[0]).hand.Length == 12, 5));

            // The rest of the deal over HTTP; the client shows it scored.
            PlayDeal(matchId, seatIds, deal, ref errorsChecked);
            // At least one deal reached a trick in which the mover held an off-suit card it could
            // not play, so both refusals were exercised.
            Assert.True(errorsChecked);
            Assert.True(Engine.RunUntil(() => game.LatestState.dealHistory.Any(d => d.dealNumber == deal && d.isComplete), 10));
            var scored = game.LatestState.dealHistory.First(d => d.dealNumber == deal);
            Assert.Equal(0, scored.contract);
            Assert.Equal(DealTotals[0], scored.scores.Sum());

            // Leaving through the back button: the server records it and the King menu opens.
            TestKit.Press(ButtonAt(game.transform, "BackButton"));
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingMainMenu", 5));
            Assert.Equal(ids[0], StateFor(matchId, ids[1]).exitedPlayers.Single().playerId);
        }

        [Fact]
        public void OnlineMatch_ReactionsRefusedPlayAndRematchVote_FromTheGameButtons()
        {
            // The same short windows as the first test, for the one live deal played after the
            // fast-forward.
            server.KingTrickShowSeconds = 0.05; server.KingDealSummarySeconds = 0.3; server.KingRedealNoticeSeconds = 0.05;
            var (ids, tokens, groupId) = Players(4);
            // Four guests, so every one of them is seated.
            string matchId = StartedMatch(ids, groupId);
            // Nineteen deals already played on the server's own engine (a past clock, no windows); the last deal is live.
            lock (server.Gate)
            {
                // Changed under server.Gate, the lock the test takes around the server's match
                // table.
                var engine = server.KingMatches[matchId].Match;
                // Zero windows let PlayDeals run deal after deal on a clock an hour back without
                // waiting. The seeded Random(5) makes those deals repeat from run to run.
                engine.TrickShowSeconds = engine.DealSummarySeconds = engine.RedealNoticeSeconds = 0;
                var past = DateTime.UtcNow.AddHours(-1);
                KingRulesTests.PlayDeals(engine, ref past, new System.Random(5), KingLocalMatch.DealCount - 1);
                // Short windows are back before the client connects, so the live deal behaves like
                // the other tests.
                engine.TrickShowSeconds = 0.05; engine.DealSummarySeconds = 0.3; engine.RedealNoticeSeconds = 0.05;
            }
            StoreKingMatch(ids[0], tokens[0], matchId);
            TestKit.Load("KingGame");
            var game = Object.FindFirstObjectByType<KingGameController>();
            Assert.True(Engine.RunUntil(() => game.LatestState?.participants != null, 10));
            // The client opens straight on the last deal, DealCount.
            Assert.Equal(KingLocalMatch.DealCount, game.LatestState.dealNumber);

            // Reactions: this player's reaches the server; another seat's is shown by its panel.
            TestKit.Press("ReactionButton");
            // Phrase3 sends reaction code 3; another seat's reaction feed, read from the start
            // with after=0, must list it from ids[0].
            TestKit.Press("Phrase3");
            Assert.True(SpinUntil(() => Send(HttpMethod.Get, $"/api/matches/{matchId}/reactions?playerId={ids[1]}&after=0").json
                .GetProperty("items").EnumerateArray().Any(r => r.GetProperty("playerId").GetString() == ids[0] && r.GetProperty("code").GetInt32() == 3), 5));
            // Seat 2 posts code 5 with its own token; the client's reaction panel must then show
            // phrase 5.
            Assert.Equal(200, Send(HttpMethod.Post, $"/api/matches/{matchId}/reactions", new { playerId = ids[2], code = 5 }, tokens[2]).status);
            // Without a seat anchor the bubble would carry the sender's name.
            Assert.True(Engine.RunUntil(() => MatchReactions.Instance.GetComponentsInChildren<TMP_Text>(true).Any(t => t.text == MatchReactions.Phrases[5]), 10));

            // The last deal's only open contract, chosen over HTTP by its selector.
            var state = StateFor(matchId, ids[0]);
            // The selector's own view lists which contracts are still open. The first open index
            // is chosen, with trump 1 for contract 6 and -1 for the others.
            while (!state.hasContractSelection)
            {
                int selector = state.selectorSeat;
                var own = StateFor(matchId, ids[selector]);
                int contract = Array.IndexOf(own.availableContracts, true);
                Post($"/api/king-matches/{matchId}/contract", new { playerId = ids[selector], contract, trumpSuit = contract == 6 ? 1 : -1 });
                state = StateFor(matchId, ids[0]);   // a rifki redealt on a lone heart honour is chosen again
            }

            // Others play until this player may lead or follow with the trick still open after its card.
            var hand = game.transform.Find("LocalHand");
            // True once seat 0 may play while the trick holds at most two cards, so its card
            // leaves the trick open. With three cards already down, seat 0's card is played over
            // HTTP to close that trick. On any other turn PlayOne moves the others.
            Assert.True(SpinUntil(() =>
            {
                var now = StateFor(matchId, ids[0]);
                if (now.currentPlayerSeat == 0 && now.legalCards.Length > 0 && now.currentTrick.Length < 3) return true;
                if (now.currentPlayerSeat == 0 && now.legalCards.Length > 0) { var c = now.legalCards[0]; Post($"/api/king-matches/{matchId}/play-card", new { playerId = ids[0], suit = c.suit, rank = c.rank }); }
                else PlayOne(matchId, ids, KingLocalMatch.DealCount);
                return false;
            }, 20));
            // The client shows the turn, and no flight is running when it draws the hand.
            Assert.True(Engine.RunUntil(() => game.LatestState.currentPlayerSeat == 0 && game.LatestState.legalCards.Length > 0 &&
                game.LatestState.hand.Length == hand.Cast<Transform>().Count(c => c.gameObject.activeSelf), 10));
            // The hand view is given 1.5 seconds more before its shown state is read.
            Engine.Run(1.5);
            var shown = game.LatestState;
            var legal = shown.legalCards[0];
            // The same player's card sent from another device first: this table's tap is refused by the server.
            Post($"/api/king-matches/{matchId}/play-card", new { playerId = ids[0], suit = legal.suit, rank = legal.rank });
            // Hand buttons follow KingLocalMatchTests.Ordered of the shown state, so this index is
            // the button of the card already played from the other device. The server refuses the
            // tap with the turn message because the turn has passed on.
            int index = Array.FindIndex(KingLocalMatchTests.Ordered(shown), c => c.suit == legal.suit && c.rank == legal.rank);
            TestKit.Press(hand.GetChild(index).GetComponent<Button>());
            var toast = game.transform.Find("GameToast/Message");
            // The toast may not exist yet, so it is looked up again until found.
            Assert.True(Engine.RunUntil(() => toast != null || (toast = game.transform.Find("GameToast/Message")) != null, 5));
            Assert.True(Engine.RunUntil(() => toast.gameObject.activeInHierarchy && toast.GetComponent<TMP_Text>().text == "Oyun sırası bu oyuncuda değil.", 5));

            // The deal is played out: the match is over and the rematch panel asks this player.
            Assert.True(SpinUntil(() => { PlayOne(matchId, ids, KingLocalMatch.DealCount); return StateFor(matchId, ids[0]).isComplete; }, 20));
            var rematch = game.transform.Find("RematchPanel");
            // Same lookup pattern for the rematch panel, then it must become active.
            Assert.True(Engine.RunUntil(() => rematch != null || (rematch = game.transform.Find("RematchPanel")) != null, 5));
            Assert.True(Engine.RunUntil(() => rematch.gameObject.activeSelf, 5));
            var message = rematch.Find("Message").GetComponent<TMP_Text>();
            // No yes votes have been counted yet out of four.
            Assert.Equal("YENİ OYUN?\nEVET: 0 / 4", message.text);

            // No, then the others say yes, then this player's yes starts the rematch for everyone.
            TestKit.Press(ButtonAt(rematch, "No"));
            // The No press adds the player's choice line, and the server lists ids[0] among the no
            // voters.
            Assert.True(Engine.RunUntil(() => message.text == "YENİ OYUN?\nEVET: 0 / 4\nSeçiminiz: HAYIR", 5));
            Assert.Equal(new[] { ids[0] }, StateFor(matchId, ids[1]).rematchNoPlayerIds);
            // Three yes votes do not start a rematch while ids[0] has said no: each response
            // carries an empty rematch match id.
            foreach (var id in ids.Skip(1))
                Assert.True(Post($"/api/king-matches/{matchId}/rematch-vote", new { playerId = id, accept = true }).GetProperty("rematchMatchId").GetString().Length == 0);
            // The Yes button is waited for before pressing; this fourth yes starts the rematch.
            Assert.True(Engine.RunUntil(() => ButtonAt(rematch, "Yes").interactable, 5));
            TestKit.Press(ButtonAt(rematch, "Yes"));
            KingGameController next = null;
            // A new controller instance must appear; the old one is excluded so a stale state
            // cannot pass.
            Assert.True(Engine.RunUntil(() => (next = Object.FindFirstObjectByType<KingGameController>()) != null && next != game &&
                next.LatestState?.participants != null, 10));
            // The server's rematch id must be both the stored match and the new state's match. It
            // starts at deal 1 with the same players in the same seat order.
            string rematchId = StateFor(matchId, ids[1]).rematchMatchId;
            Assert.Equal(rematchId, PlayerPrefs.GetString("CurrentMatchId"));
            Assert.Equal(rematchId, next.LatestState.matchId);
            Assert.Equal(1, next.LatestState.dealNumber);
            Assert.Equal(ids, next.LatestState.participants.Select(p => p.playerId).ToArray());
        }

        [Fact]
        public void TableLobby_CreatorCancels_OthersJoinFromTheActionButton()
        {
            // Two guests: the creator, then another member whose table this player joins.
            var (ids, tokens, groupId) = Players(2);
            PlayerPrefs.SetString("PlayerId", ids[0]);
            PlayerPrefs.SetString("AccountSessionToken", tokens[0]);
            PlayerPrefs.SetString("SelectedGroupId", groupId);

            // The creator opens a table and cancels it from its table lobby.
            TestKit.Load("KingLobby");
            var lobby = Object.FindFirstObjectByType<KingLobbyController>().transform;
            // The 30-button is used here; this test checks only that one row appears.
            TestKit.Press(ButtonAt(lobby, "CreateTable30Button"));
            var rows = lobby.Find("TablesContent");
            Assert.True(Engine.RunUntil(() => rows.childCount == 1, 10));
            TestKit.Press(rows.GetChild(0).GetComponent<Button>());
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingTableLobby", 5));
            var table = Object.FindFirstObjectByType<KingTableLobbyController>().transform;
            var action = ButtonAt(table, "ActionButton");
            Assert.True(Engine.RunUntil(() => action.GetComponentInChildren<TMP_Text>(true).text == "MASAYI İPTAL ET", 5));
            TestKit.Press(action);
            // Cancelling returns to KingLobby, where the status text must read the no-tables
            // message.
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingLobby", 5));
            lobby = Object.FindFirstObjectByType<KingLobbyController>().transform;
            Assert.True(Engine.RunUntil(() => lobby.Find("StatusText").GetComponent<TMP_Text>().text == "Açık King masası yok. Yeni bir masa açabilirsin.", 5));

            // Another member's table: this player takes a seat with the action button.
            Post("/api/groups/challenges/create", new { groupId, playerId = ids[1], validMinutes = 15, gameType = "King" });
            // Found again on the newly loaded lobby. Only active rows are counted, since inactive
            // children may stay under the content.
            rows = lobby.Find("TablesContent");
            Assert.True(Engine.RunUntil(() => rows.Cast<Transform>().Count(r => r.gameObject.activeSelf) == 1, 10));
            TestKit.Press(rows.Cast<Transform>().First(r => r.gameObject.activeSelf).GetComponent<Button>());
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingTableLobby", 5));
            table = Object.FindFirstObjectByType<KingTableLobbyController>().transform;
            action = ButtonAt(table, "ActionButton");
            var status = table.Find("StatusText").GetComponent<TMP_Text>();
            // The other member's table shows one player; the action caption offers to join.
            Assert.True(Engine.RunUntil(() => status.text.StartsWith("1/4 oyuncu"), 5));
            Assert.Equal("MASAYA KATIL", action.GetComponentInChildren<TMP_Text>(true).text);
            TestKit.Press(action);
            // After joining, the caption changes and the button is disabled. The count reads two
            // players, and seat 2's text ends with this player's display name.
            Assert.True(Engine.RunUntil(() => action.GetComponentInChildren<TMP_Text>(true).text == "MASADA", 5));
            Assert.False(action.interactable);
            Assert.StartsWith("2/4 oyuncu", status.text);
            Assert.EndsWith("\n" + server.DisplayNameOf(ids[0]), table.Find("Seat2Text").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void KingMainMenu_StoredMatch_EndingProposedAcceptedRejected_ThenContinued()
        {
            // Only the trick window is shortened; the deal here is never played to its end.
            server.KingTrickShowSeconds = 0.05;
            var (ids, tokens, groupId) = Players(4);
            string matchId = StartedMatch(ids, groupId);
            // The selector chooses contract 6 with trump 1 before the client opens, so the stored
            // match is mid-deal.
            Post($"/api/king-matches/{matchId}/contract", new { playerId = ids[StateFor(matchId, ids[0]).selectorSeat], contract = 6, trumpSuit = 1 });
            StoreKingMatch(ids[0], tokens[0], matchId);
            TestKit.Load("KingMainMenu");
            var menu = Object.FindFirstObjectByType<KingMainMenuController>().transform;
            var continueButton = ButtonAt(menu, "ContinueButton");
            var endMatch = ButtonAt(menu, "EndMatchButton");
            var panel = menu.Find("EndProposalPanel").gameObject;
            // Both buttons show only after the menu has checked the stored match with the server.
            Assert.True(Engine.RunUntil(() => continueButton.gameObject.activeSelf && endMatch.gameObject.activeSelf, 5));

            // This player proposes ending, then withdraws the proposal.
            TestKit.Press(endMatch);
            // Pressing again withdraws the proposal: the caption returns and the server's voter
            // list empties.
            Assert.True(Engine.RunUntil(() => Caption(endMatch) == "ÖNERİYİ GERİ AL (1/3)", 5));
            Assert.Equal(new[] { ids[0] }, StateFor(matchId, ids[1]).endVoterPlayerIds);
            TestKit.Press(endMatch);
            Assert.True(Engine.RunUntil(() => Caption(endMatch) == "MAÇI BİTİRMEYİ ÖNER", 5));
            Assert.Empty(StateFor(matchId, ids[1]).endVoterPlayerIds);

            // Another player's proposal shows in the panel; accepted there, then rejected.
            Post($"/api/king-matches/{matchId}/end-vote", new { playerId = ids[1], reason = "" });
            // Another player's proposal hides this player's end button and shows the panel, with
            // the proposer's display name in its message.
            Assert.True(Engine.RunUntil(() => panel.activeSelf && !endMatch.gameObject.activeSelf, 5));
            Assert.Equal(server.DisplayNameOf(ids[1]) + " oyuncusu maçı bitirmeyi öneriyor", panel.transform.Find("Message").GetComponent<TMP_Text>().text);
            var accept = ButtonAt(panel.transform, "Accept");
            TestKit.Press(accept);
            Assert.True(Engine.RunUntil(() => !accept.interactable && Caption(accept) == "KABUL EDİLDİ", 5));
            // Voters keep their order: the proposer ids[1] first, then ids[0] who accepted.
            Assert.Equal(new[] { ids[1], ids[0] }, StateFor(matchId, ids[2]).endVoterPlayerIds);
            // One rejection clears every end vote, and the end button comes back.
            TestKit.Press(ButtonAt(panel.transform, "Reject"));
            Assert.True(Engine.RunUntil(() => !panel.activeSelf && endMatch.gameObject.activeSelf, 5));
            Assert.Empty(StateFor(matchId, ids[2]).endVoterPlayerIds);

            // Continue opens the stored match as its seat-0 player.
            TestKit.Press(continueButton);
            KingGameController game = null;
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingGame" &&
                (game = Object.FindFirstObjectByType<KingGameController>()) != null && game.LatestState?.participants != null, 10));
            Assert.Equal(matchId, game.LatestState.matchId);
            Assert.Equal(0, game.LatestState.playerSeat);
            // Proposals and votes that were withdrawn or rejected did not close the match.
            Assert.False(game.LatestState.isCancelled);

            // MENÜ leaves the table; neither the menu's polls nor DEVAM ET bring this player back.
            TestKit.Press(ButtonAt(game.transform, "BackButton"));
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingMainMenu", 5));
            menu = Object.FindFirstObjectByType<KingMainMenuController>().transform;
            continueButton = ButtonAt(menu, "ContinueButton");
            Assert.True(Engine.RunUntil(() => menu.Find("EndMatchButton")?.gameObject.activeSelf == true, 5));   // the stored match is checked
            TestKit.Press(continueButton);
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingGame" &&
                (game = Object.FindFirstObjectByType<KingGameController>()) != null && game.LatestState?.participants != null, 10));
            // Continuing after the back button does not clear the exit: the others still see
            // ids[0] as exited.
            Assert.Equal(ids[0], StateFor(matchId, ids[1]).exitedPlayers.Single().playerId);

            // The others play over HTTP until this player's turn; a card from the hand is the return.
            Assert.True(SpinUntil(() =>
            {
                // Cards are posted only for seats other than 0. The loop stops when seat 0 has
                // legal cards.
                var now = StateFor(matchId, ids[0]);
                var mover = now.currentPlayerSeat > 0 ? StateFor(matchId, ids[now.currentPlayerSeat]) : null;
                if (mover?.legalCards.Length > 0) Post($"/api/king-matches/{matchId}/play-card", new { playerId = ids[now.currentPlayerSeat], suit = mover.legalCards[0].suit, rank = mover.legalCards[0].rank });
                return now.currentPlayerSeat == 0 && now.legalCards.Length > 0;
            }, 10));
            var hand = game.transform.Find("LocalHand");
            Assert.True(Engine.RunUntil(() => game.LatestState.currentPlayerSeat == 0 && game.LatestState.legalCards.Length > 0 &&
                game.LatestState.hand.Length == hand.Cast<Transform>().Count(c => c.gameObject.activeSelf), 10));
            Engine.Run(1.5);
            // Still listed as exited while merely viewing the table; only playing a card clears it
            // below.
            Assert.NotEmpty(StateFor(matchId, ids[1]).exitedPlayers);
            var legal = game.LatestState.legalCards[0];
            TestKit.Press(hand.GetChild(Array.FindIndex(KingLocalMatchTests.Ordered(game.LatestState), c => c.suit == legal.suit && c.rank == legal.rank)).GetComponent<Button>());
            // The card played from the hand is what ends the exit in the server's view.
            Assert.True(SpinUntil(() => StateFor(matchId, ids[1]).exitedPlayers.Length == 0, 5));

            // Another player's table no longer warns of the exit.
            StoreKingMatch(ids[1], tokens[1], matchId);
            TestKit.Load("KingGame");
            Assert.True(Engine.RunUntil(() => (game = Object.FindFirstObjectByType<KingGameController>()).LatestState?.participants != null, 10));
            Engine.Run(1.5);
            // ids[1]'s client, opened after the return, must not show the disconnect warning.
            Assert.False(game.transform.Find("DisconnectWarningPanel")?.gameObject.activeSelf ?? false);

            // A later leave by another player is the first exit: the match goes on.
            Post($"/api/king-matches/{matchId}/leave", new { playerId = ids[1], reason = "explicit" });
            // With ids[0]'s exit cleared, ids[1]'s leave is the first one and the match stays
            // open. The next test shows two uncleared leaves closing it.
            Assert.False(StateFor(matchId, ids[2]).isCancelled);
        }

        [Fact]
        public void KingMainMenu_FirstLeaverWaitsThere_SecondLeaveClosesTheMatch()
        {
            // The match is started but no contract is chosen; only the leave rules are tried.
            var (ids, tokens, groupId) = Players(4);
            string matchId = StartedMatch(ids, groupId);
            StoreKingMatch(ids[0], tokens[0], matchId);
            TestKit.Load("KingGame");
            var game = Object.FindFirstObjectByType<KingGameController>();
            Assert.True(Engine.RunUntil(() => game.LatestState?.participants != null, 10));

            // MENÜ, and the King menu polls the match for a few seconds.
            TestKit.Press(ButtonAt(game.transform, "BackButton"));
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingMainMenu", 5));
            var menu = Object.FindFirstObjectByType<KingMainMenuController>().transform;
            Assert.True(Engine.RunUntil(() => menu.Find("EndMatchButton")?.gameObject.activeSelf == true, 5));
            // Three seconds of menu time in which ids[0] stays away from the table.
            Engine.Run(3);

            // A second leave closes the match; a client at the table shows the notice.
            Post($"/api/king-matches/{matchId}/leave", new { playerId = ids[1], reason = "explicit" });
            // ids[0]'s back-button exit plus ids[1]'s leave make two, and the server cancels the
            // match.
            Assert.True(StateFor(matchId, ids[2]).isCancelled);
            StoreKingMatch(ids[2], tokens[2], matchId);
            TestKit.Load("KingGame");
            game = Object.FindFirstObjectByType<KingGameController>();
            // A third seat's client, opened on the cancelled match, shows the closed panel.
            Assert.True(Engine.RunUntil(() => game.transform.Find("MatchClosedPanel")?.gameObject.activeSelf == true, 10));
            Assert.StartsWith("İKİ OYUNCU OYUNDAN AYRILDI", game.transform.Find("MatchClosedPanel/Message").GetComponent<TMP_Text>().text);
        }

        [Theory]
        [InlineData(true)]    // the match was ended by three votes
        [InlineData(false)]   // the stored player does not sit at it
        public void KingMainMenu_StoredMatchNotResumable_ContinueHiddenAndStoredIdCleared(bool ended)
        {
            // Five guests: four are seated, and ids[4] belongs to the group without a seat.
            var (ids, tokens, groupId) = Players(5);
            string matchId = StartedMatch(ids, groupId);
            // The three seats ids[0..2] each vote to end the match.
            if (ended)
                foreach (var id in ids.Take(3)) Post($"/api/king-matches/{matchId}/end-vote", new { playerId = id, reason = "" });
            // Seat 0 for the ended match; otherwise the unseated fifth guest.
            int me = ended ? 0 : 4;
            StoreKingMatch(ids[me], tokens[me], matchId);
            TestKit.Load("KingMainMenu");
            // The menu removes both stored keys and shows neither continue nor end button.
            Assert.True(Engine.RunUntil(() => !PlayerPrefs.HasKey("CurrentMatchId"), 5));
            Assert.False(PlayerPrefs.HasKey("CurrentGameType"));
            var menu = Object.FindFirstObjectByType<KingMainMenuController>().transform;
            Assert.False(menu.Find("ContinueButton").gameObject.activeSelf);
            Assert.False(menu.Find("EndMatchButton").gameObject.activeSelf);
        }

        /// <summary>
        /// A wall-clock deadline, checked with DateTime.UtcNow, that pumps one engine frame and
        /// sleeps 5 ms between checks. It suits conditions that call the HTTP endpoints. One last
        /// check runs after the deadline, so a condition met at the edge still passes.
        /// </summary>
        static bool SpinUntil(Func<bool> condition, double seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until) { if (condition()) return true; Engine.Frame(); System.Threading.Thread.Sleep(5); }
            return condition();
        }

        /// <summary>
        /// Once a trick is under way: a card from a player whose turn it is not, and a card that does
        /// not follow the led suit, are both refused with the engine's message. False if no such card is seen yet.
        /// </summary>
        static bool CheckRefusedCards(string matchId, string[] seatIds)
        {
            // Without a led card there is no suit to break, so nothing can be checked yet.
            var state = StateFor(matchId, seatIds[0]);
            if (state.currentPlayerSeat < 0 || state.currentTrick.Length == 0) return false;
            int mover = state.currentPlayerSeat;
            var own = StateFor(matchId, seatIds[mover]);
            int led = state.currentTrick[0].suit;
            // A card of another suit that is not among the mover's legal cards. If the mover holds
            // no card of the led suit, every card is legal and none is found. Example: hearts led,
            // the mover holds a heart and a spade; the spade is picked.
            var off = own.hand.FirstOrDefault(c => c.suit != led && !own.legalCards.Any(l => l.suit == c.suit && l.rank == c.rank));
            if (off == null) return false;
            // Refused with 400 and the rules message; the refusal leaves the turn where it was, so
            // PlayDeal can go on.
            var wrongSuit = Send(HttpMethod.Post, $"/api/king-matches/{matchId}/play-card", new { playerId = seatIds[mover], suit = off.suit, rank = off.rank });
            Assert.Equal(400, wrongSuit.status);
            Assert.Equal("Bu kart King kurallarına göre oynanamaz.", wrongSuit.text);
            // The next seat's first card, legal or not, is refused for being out of turn.
            int other = (mover + 1) % 4;
            var card = StateFor(matchId, seatIds[other]).hand[0];
            var outOfTurn = Send(HttpMethod.Post, $"/api/king-matches/{matchId}/play-card", new { playerId = seatIds[other], suit = card.suit, rank = card.rank });
            Assert.Equal(400, outOfTurn.status);
            Assert.Equal("Oyun sırası bu oyuncuda değil.", outOfTurn.text);
            return true;
        }
    }
}
