/*
 * Plays online backgammon against the in-process GameServer. This client runs its scenes and
 * presses buttons, while each other player is a HubPlayer: a bare SignalR connection that invokes
 * hub methods and queues every event it receives. WaitFor runs the client's frames until a
 * matching event is queued, so both sides advance together. Tests sign this client in as a fresh
 * guest, pair it through random matchmaking, then drive turns, hand results, resign offers and
 * disconnects, checking results against server state read under its Gate lock. Dispose closes
 * every other-player connection and restores the saved prefs.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using GameServer;
using Microsoft.AspNetCore.SignalR.Client;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Tests.TestHttp;
using static Tests.BackgammonKit;

namespace Tests
{
    /// <summary>
    /// Online backgammon against the in-process server: this client plays through its scenes, the other player
    /// (and a spectated match's players) through plain hub and HTTP calls.
    /// </summary>
    public class BackgammonOnlineTests : IDisposable
    {
        /// <summary>
        /// Prefs changed by signing in, pairing or spectating. They are saved in the constructor
        /// and restored in Dispose.
        /// </summary>
        static readonly string[] Prefs = { "PlayerId", "AccountSessionToken", "CurrentMatchId", "WhitePlayerId", "BlackPlayerId" };
        readonly ServerState server;
        readonly System.Collections.Generic.Dictionary<string, string> saved;
        /// <summary>
        /// Every HubPlayer made in a test, so Dispose can close its connection even when an assert
        /// fails midway.
        /// </summary>
        readonly System.Collections.Generic.List<HubPlayer> others = new System.Collections.Generic.List<HubPlayer>();

        public BackgammonOnlineTests()
        {
            TestKit.Boot();
            server = TestKit.Service<ServerState>();
            saved = TestKit.SavePrefs(Prefs);
            PlayerPrefs.SetInt("IsSpectator", 0);
            PlayerPrefs.DeleteKey("CurrentMatchId");
            TavlaBotContext.Clear();
            // Searchers left over from an earlier test would be paired with this test's players
            // instead of the intended ones.
            lock (server.Gate) server.RandomSearchers.Clear();
        }

        public void Dispose()
        {
            foreach (var other in others) other.Dispose();
            TestKit.RestorePrefs(saved);
            PlayerPrefs.SetInt("IsSpectator", 0);
        }

        /// <summary>This client signs in as a new guest, with its hub connection up.</summary>
        (string id, string token) SignInHere()
        {
            // The first launch signs in as a guest of its own first; this one replaces it.
            Assert.True(RunUntil(() => ServerConnection.Instance != null && ServerConnection.Instance.IsConnected
                && SceneManager.GetActiveScene().name != "SignUp", 30), "no hub connection");
            // Creates a guest over HTTP and writes its id and token into the prefs, so this client
            // acts as that guest.
            var me = Guest("bg-client");
            PlayerPrefs.SetString("PlayerId", me.id);
            PlayerPrefs.SetString("AccountSessionToken", me.token);
            return me;
        }

        /// <summary>
        /// Creates another guest and connects it as a HubPlayer for the given device. The player is
        /// added to others for disposal.
        /// </summary>
        HubPlayer Other(string device)
        {
            var guest = Guest(device);
            var other = new HubPlayer(guest.id, guest.token, device);
            others.Add(other);
            return other;
        }

        /// <summary>
        /// The current game and board state as JSON, in the same form that is sent over the hub as
        /// a board.
        /// </summary>
        static string CurrentSnapshot()
        {
            var snapshot = new GameSnapshot();
            Game.WriteToSnapshot(snapshot);
            Board.WriteToSnapshot(snapshot);
            return JsonUtility.ToJson(snapshot);
        }

        /// <summary>The other player's move in the snapshot: its second checker from P01 by the die.</summary>
        static string MovedWhite(int die, out string target)
        {
            // Going through JSON gives a separate copy to edit. White_02 then moves from P01 to 1
            // + die and sits at the bottom of that stack, so a die of 3 puts it on P04.
            var snapshot = JsonUtility.FromJson<GameSnapshot>(CurrentSnapshot());
            var moved = snapshot.checkers.First(c => c.checkerId == "White_02");
            target = "P" + (1 + die).ToString("00");
            moved.location = target;
            moved.stackIndex = 0;
            return JsonUtility.ToJson(snapshot);
        }

        /// <summary>
        /// MainMenu's RASTGELE RAKİP BUL pairs this client with the other player, who waits first: both go to
        /// the game. Returns the match id.
        /// </summary>
        static Guid PairedWith(HubPlayer other, string me)
        {
            // The other player joins first and is told it is searching, so this client's press
            // finds it waiting.
            Assert.Equal("Searching", other.Hub.InvokeAsync<string>("JoinRandomMatchmaking", other.Guid).Result);
            TestKit.Load("MainMenu");
            Press("RandomOpponentButton");
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "BackgammonGame" && Game != null, 15), "no match found");
            // RandomMatchFound carries the match id and then the two player ids: the other player
            // first, this client second. The client must also have stored the same id as
            // CurrentMatchId.
            var found = other.WaitFor("RandomMatchFound");
            Guid matchId = (Guid)found[0];
            Assert.Equal(matchId.ToString(), PlayerPrefs.GetString("CurrentMatchId"));
            Assert.Equal((other.Guid, Guid.Parse(me)), ((Guid)found[1], (Guid)found[2]));
            return matchId;
        }

        [Fact]
        public void RandomMatch_IsPlayedOverTheHub_FromReadyToAbandon()
        {
            var me = SignInHere();
            var other = Other("bg-other");
            Guid matchId = PairedWith(other, me.id);

            // The loader shows the start button to both seats; this client plays black.
            var start = Named<Button>("StartButton");
            // The start button must be shown along with the waiting prompt. In this pairing this
            // client plays black.
            Assert.True(RunUntil(() => start.gameObject.activeSelf && Text("DiceResultText").StartsWith("Başlamak için"), 10), "the start button was not shown");
            Assert.Equal(CheckerColor.Black, ServerConnection.Instance.MyColor);
            Assert.Equal(30, AllCheckers());
            start.onClick.Invoke();
            // The other player readies only after it has seen this client's ready. The server then
            // activates the match and sends MatchActivated.
            other.WaitFor("MatchPlayerReady", a => (Guid)a[1] == Guid.Parse(me.id));
            other.Hub.InvokeAsync("ReadyForMatch", matchId, other.Guid).Wait();
            var activated = other.WaitFor("MatchActivated");
            // In MatchActivated, [1] and [2] are the dice and [3] is the player on turn. The
            // client must show the same first die and hide the start button.
            Assert.True(RunUntil(() => Game.CurrentDie1 == (int)activated[1] && !start.gameObject.activeSelf, 10));

            // The TEPKİ bar: this client's reaction reaches the other player, and the other's is shown here.
            Press("ReactionButton");
            // Reactions are read back over HTTP as the other player, and this client's phrase 3
            // must appear with its id. The other player's code 5 must then appear here as text
            // ending in phrase 5.
            Press("Phrase3");
            Assert.True(RunUntil(() => Reactions(matchId, other).Any(r => r.GetProperty("playerId").GetString() == me.id && r.GetProperty("code").GetInt32() == 3), 10), "the reaction was not sent");
            Assert.Equal(200, PostReaction(matchId, other, 5));
            Assert.True(RunUntil(() => MatchReactions.Instance.GetComponentsInChildren<TMPro.TMP_Text>(true).Any(t => t.text.EndsWith(MatchReactions.Phrases[5])), 10), "the other's reaction was not shown");

            // The other player moves here only when it got the first turn. Otherwise this client
            // already has the turn.
            if ((Guid)activated[3] == other.Guid)
            {
                // The other player moves: its live board appears here, and ending the turn gives this client dice.
                int die = (int)activated[1] != 5 ? (int)activated[1] : (int)activated[2];
                // Example: dice 3 and 5 give die 3, so White_02 goes to P04. A first die of 5
                // means the second die is used instead.
                string board = MovedWhite(die, out string target);
                // The board is first sent as live state, and the assert shows that this alone
                // moves the checker here. It is then sent as the turn's snapshot before the turn
                // is ended.
                other.Hub.InvokeAsync("SendLiveBoardStateForMatch", matchId, other.Guid, board).Wait();
                Assert.True(RunUntil(() => CheckersOn(Board.pointsParent.Find(target)).Any(c => c.checkerId == "White_02"), 10), "the move was not relayed");
                other.Hub.InvokeAsync("SendBoardSnapshotForMatch", matchId, other.Guid, board).Wait();
                other.Hub.InvokeAsync("EndTurnForMatch", matchId, other.Guid).Wait();
            }

            // This client's turn: moves through its checkers, confirmed with AcceptButton; the other side sees
            // them and gets the next dice.
            Assert.True(RunUntil(() => Game.CurrentTurn == CheckerColor.Black && Game.IsLocalPlayersTurn() && Game.CurrentDie1 > 0, 10), "no turn for this client");
            // Clears the other player's queue so the waits below can only match events caused by
            // this turn.
            other.Events.Clear();
            // The first move must succeed. After it, moves continue while dice remain and a drag
            // is accepted.
            Assert.True(MakeAnyMove(CheckerColor.Black));
            while (Game.HasAvailableMoveDie() && MakeAnyMove(CheckerColor.Black)) { }
            // Moving sends live board state before AcceptButton. Accepting sends the snapshot and
            // makes the server roll for the other player, named in [3].
            other.WaitFor("LiveBoardStateReceived");
            Press("AcceptButton");
            other.WaitFor("BoardSnapshotReceived");
            other.WaitFor("DiceRolledForMatch", a => (Guid)a[3] == other.Guid);
            Assert.True(RunUntil(() => Game.CurrentTurn == CheckerColor.White && !Game.IsLocalPlayersTurn(), 10));

            // A hand the other player wins with 2 points is scored by the server; the next hand starts with its dice.
            other.Hub.InvokeAsync("HandFinishedForMatch", matchId, other.Guid, "White", 2).Wait();
            // The HandFinished arguments are the winner, the points of this hand, white's and
            // black's match totals, and whether the match is over. Two points for white give 2 -
            // 0.
            Assert.Equal(new object[] { "White", 2, 2, 0, false }, other.WaitFor("HandFinished"));
            Assert.True(RunUntil(() => Text("ScoreText").Contains(" 2 - 0 "), 10), Text("ScoreText"));
            Assert.True(RunUntil(() => CheckersOn(Point(1)).Count == 2 && !Game.IsGameOver(), 15), "no new hand");
            // The next hand's dice come only when the other player asks for them.
            other.Hub.InvokeAsync("NewHandDiceForMatch", matchId, other.Guid).Wait();
            Assert.True(RunUntil(() => Game.CurrentDie1 > 0 && Game.CurrentTurn == CheckerColor.White, 10));

            // The other player's board comes live and again as its snapshot; this client's hit then takes the
            // white checker to its bar, not left where it stood.
            string blots = JsonUtility.ToJson(Position("W:P18:1,W:P19:1,W:P20:1,W:P21:1,W:P22:1,W:P23:1,W:P12:9,B:P24:15", CheckerColor.White, 1, 2));
            // White has blots on P18 to P23 and nine checkers on P12, and all fifteen black
            // checkers are on P24. Black moves down, so any die d lands on P(24 - d), which is
            // always a white blot. The live board must show before the snapshot is sent.
            other.Hub.InvokeAsync("SendLiveBoardStateForMatch", matchId, other.Guid, blots).Wait();
            Assert.True(RunUntil(() => CheckersOn(Point(24)).Count == 15, 10), "the live board was not shown");
            other.Hub.InvokeAsync("SendBoardSnapshotForMatch", matchId, other.Guid, blots).Wait();
            other.Hub.InvokeAsync("EndTurnForMatch", matchId, other.Guid).Wait();
            Assert.True(RunUntil(() => Game.IsLocalPlayersTurn() && Game.CurrentDie1 > 0, 10), "no turn after the blots");
            Assert.True(MakeAnyMove(CheckerColor.Black));
            // The first move hits, so exactly one white checker must be under white's bar.
            var hit = Assert.Single(CheckersOn(Board.whiteBar));
            // An anchored position near zero means the hit checker was laid out at the bar, not
            // left at its point's offset.
            Assert.True(RunUntil(() => hit.GetComponent<RectTransform>().anchoredPosition.magnitude < 1f, 5), "the hit checker stayed on its point");
            while (Game.HasAvailableMoveDie() && MakeAnyMove(CheckerColor.Black)) { }
            Press("AcceptButton");
            Assert.True(RunUntil(() => Game.CurrentTurn == CheckerColor.White && Game.CurrentDie1 > 0, 10));

            // With every black checker home, this client bears off by dragging a checker to its bear-off area.
            string home = JsonUtility.ToJson(Position("W:P19:15,B:P01:15", CheckerColor.White, 1, 2));
            // All fifteen black checkers are on P01. Black moves down, so every die from P01
            // resolves to OFF, and bearing off is allowed because black's checkers are all home.
            other.Hub.InvokeAsync("SendBoardSnapshotForMatch", matchId, other.Guid, home).Wait();
            other.Hub.InvokeAsync("EndTurnForMatch", matchId, other.Guid).Wait();
            Assert.True(RunUntil(() => Game.IsLocalPlayersTurn() && Game.CurrentDie1 > 0 && CheckersOn(Point(1)).Count == 15, 10), "no bear-off turn");
            // Dragging the top black checker to black's bear-off area must leave exactly one
            // checker there.
            Drag(Top("P01", CheckerColor.Black), "OFF");
            Assert.Single(CheckersOn(Board.blackBearOffArea));
            while (Game.HasAvailableMoveDie() && MakeAnyMove(CheckerColor.Black)) { }
            Press("AcceptButton");
            Assert.True(RunUntil(() => Game.CurrentTurn == CheckerColor.White && Game.CurrentDie1 > 0, 10));

            // Giving up offers the points: refused first, then the other player's own offer is accepted here.
            Press("GiveUpButton");
            // This client offers the other player one point. The offer arrives with this client's
            // id and the points.
            Press("GiveOnePointButton");
            var offer = other.WaitFor("ResignOfferReceived");
            Assert.Equal((Guid.Parse(me.id), 1), ((Guid)offer[1], (int)offer[2]));
            // The other player refuses, and the client's dice text must report the refusal.
            other.Hub.InvokeAsync("RespondResignOfferForMatch", matchId, other.Guid, Guid.Parse(me.id), 1, false).Wait();
            Assert.True(RunUntil(() => Text("DiceResultText").Contains("kabul etmedi"), 10));
            // The other player's own 2-point offer opens ResignOfferPanel here. Accepting it makes
            // black win the hand for 2, so the totals are 2 - 2 and the match is not over.
            other.Hub.InvokeAsync("OfferResignForMatch", matchId, other.Guid, 2).Wait();
            Assert.True(RunUntil(() => Named<RectTransform>("ResignOfferPanel").gameObject.activeSelf, 10));
            Assert.StartsWith("Rakip 2 puan", Text("ResignOfferText"));
            Press("AcceptResignButton");
            Assert.Equal(new object[] { "Black", 2, 2, 2, false }, other.WaitFor("HandFinished", a => (string)a[0] == "Black"));

            // A dropped opponent shows the countdown; its return hides it.
            other.Hub.StopAsync().Wait();
            // Stopping the other player's hub connection must show ConnectionLostPanel here within
            // 10 seconds.
            var lost = Named<RectTransform>("ConnectionLostPanel");
            Assert.True(RunUntil(() => lost.gameObject.activeSelf, 10), "no disconnect notice");
            // A new connection with the same id and token acts as the returning player.
            // ResumeAfterReconnect announces it for this match.
            var back = new HubPlayer(other.Id, other.Token, "bg-other");
            others.Add(back);
            back.Hub.InvokeAsync("ResumeAfterReconnect", matchId, back.Guid).Wait();
            Assert.True(RunUntil(() => !lost.gameObject.activeSelf, 10), "the return was not shown");

            // Leaving asks first, then abandons: the other player wins the match.
            Press("BackToLobbyButton");
            // Leaving first offers the give-up choice. Choosing one point abandons the match, and
            // white is scored 3 points: 2 + 3 reaches 5, so it is 5 - 2 and the match is over.
            Press("GiveOnePointButton");
            Assert.Equal(new object[] { "White", 3, 5, 2, true }, back.WaitFor("HandFinished"));
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name != "BackgammonGame", 10));
            // The server's own record must be marked finished.
            lock (server.Gate) Assert.True(server.Matches[matchId.ToString("D")].IsFinished);
        }

        [Fact]
        public void RandomSearch_CanBeCancelledFromTheSameButton()
        {
            var me = SignInHere();
            TestKit.Load("MainMenu");
            Press("RandomOpponentButton");
            Assert.True(RunUntil(() => ServerConnection.Instance.IsRandomMatchmaking, 10));
            Assert.True(RunUntil(() => { lock (server.Gate) return server.RandomSearchers.Contains(me.id); }, 10));

            // The same button cancels the search. The server's searcher list is checked under
            // Gate, and the client stays on MainMenu.
            Press("RandomOpponentButton");
            Assert.True(RunUntil(() => { lock (server.Gate) return !server.RandomSearchers.Contains(me.id); }, 10));
            Assert.False(ServerConnection.Instance.IsRandomMatchmaking);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void Spectator_SeesTheRunningMatch_WithoutPlayerControls()
        {
            SignInHere();
            var white = Other("bg-white");
            var black = Other("bg-black");
            // White joins first and black's join is matched with it, so these two play and this
            // client is neither.
            white.Hub.InvokeAsync<string>("JoinRandomMatchmaking", white.Guid).Wait();
            Assert.Equal("Matched", black.Hub.InvokeAsync<string>("JoinRandomMatchmaking", black.Guid).Result);
            Guid matchId = (Guid)white.WaitFor("RandomMatchFound")[0];

            // Opened before the players are ready, the match is watched from the waiting screen until it begins.
            PlayerPrefs.SetString("CurrentMatchId", matchId.ToString());
            // A stored match id together with the spectator flag opens the game scene as a
            // spectator of that match.
            PlayerPrefs.SetInt("IsSpectator", 1);
            TestKit.Load("BackgammonGame");
            Assert.True(RunUntil(() => Text("DiceResultText") == "Oyuncuların hazır olması bekleniyor.", 10));
            // The server must list exactly one spectator before the players are ready.
            Assert.True(RunUntil(() => { lock (server.Gate) return server.Backgammon[matchId.ToString("D")].Spectators.Count == 1; }, 10));
            white.Hub.InvokeAsync("ReadyForMatch", matchId, white.Guid).Wait();
            black.Hub.InvokeAsync("ReadyForMatch", matchId, black.Guid).Wait();
            var activated = white.WaitFor("MatchActivated");
            Assert.True(RunUntil(() => Game.CurrentDie1 == (int)activated[1] && AllCheckers() == 30, 10), "the match was not seen to begin");
            // A spectator gets no accept or give-up buttons.
            Assert.False(Named<Button>("AcceptButton").gameObject.activeSelf);
            Assert.False(Named<Button>("GiveUpButton").gameObject.activeSelf);

            // The turn player's board follows here.
            var mover = (Guid)activated[3] == white.Guid ? white : black;
            // The player on turn moves one checker: White_02 to P02 for white, or a black checker
            // from P13 to P10 for black. The edited copy goes out as live board state.
            bool whiteMoves = mover == white;
            var snapshot = JsonUtility.FromJson<GameSnapshot>(CurrentSnapshot());
            var moved = whiteMoves ? snapshot.checkers.First(c => c.checkerId == "White_02") : snapshot.checkers.First(c => c.color == CheckerColor.Black && c.location == "P13");
            moved.location = whiteMoves ? "P02" : "P10";
            moved.stackIndex = 0;
            mover.Hub.InvokeAsync("SendLiveBoardStateForMatch", matchId, mover.Guid, JsonUtility.ToJson(snapshot)).Wait();
            Assert.True(RunUntil(() => CheckersOn(Point(whiteMoves ? 2 : 10)).Any(c => c.checkerId == moved.checkerId), 10), "the board did not follow");

            // A turn missed while the connection was down is taken from the server after the reconnect.
            lock (server.Gate) server.Backgammon[matchId.ToString("D")].Spectators.Clear();
            // With the server's spectator list cleared, this client misses the next turn's dice,
            // as it would with its connection down.
            mover.Hub.InvokeAsync("EndTurnForMatch", matchId, mover.Guid).Wait();
            var next = mover.WaitFor("DiceRolledForMatch");
            var nextTurn = whiteMoves ? CheckerColor.Black : CheckerColor.White;
            // After 0.3 seconds of frames the client still shows the old turn, which proves the
            // turn was missed.
            Engine.Run(0.3);
            Assert.NotEqual(nextTurn, Game.CurrentTurn);
            // RefreshAfterReconnect must bring back the missed turn with its exact dice and put
            // the client back on the spectator list.
            UnityEngine.Object.FindFirstObjectByType<OnlineMatchLoader>().RefreshAfterReconnect();
            Assert.True(RunUntil(() => Game.CurrentTurn == nextTurn && Game.CurrentDie1 == (int)next[1] && Game.CurrentDie2 == (int)next[2], 10), "the missed turn was not taken up");
            Assert.True(RunUntil(() => { lock (server.Gate) return server.Backgammon[matchId.ToString("D")].Spectators.Count == 1; }, 10), "not watching again");

            // Leaving as a spectator goes back without touching the match.
            Press("BackToLobbyButton");
            // A spectator goes back to GroupLobby, leaves the spectator list empty and leaves the
            // match unfinished.
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "GroupLobby", 10));
            lock (server.Gate) Assert.Empty(server.Backgammon[matchId.ToString("D")].Spectators);
            lock (server.Gate) Assert.False(server.Matches[matchId.ToString("D")].IsFinished);
        }

        [Fact]
        public void ATurnThatRunsOut_PassesToTheOpponent_AndAnOpponentLeavingEndsTheMatch()
        {
            var me = SignInHere();
            var other = Other("bg-timer");
            Guid matchId = PairedWith(other, me.id);
            // A 3-second turn limit. It is static, so finally resets it for other tests.
            BackgammonPlay.TurnSeconds = 3;
            try
            {
                var start = Named<Button>("StartButton");
                Assert.True(RunUntil(() => start.gameObject.activeSelf && Text("DiceResultText").StartsWith("Başlamak için"), 10), "the start button was not shown");
                start.onClick.Invoke();
                other.WaitFor("MatchPlayerReady", a => (Guid)a[1] == Guid.Parse(me.id));
                other.Hub.InvokeAsync("ReadyForMatch", matchId, other.Guid).Wait();
                if ((Guid)other.WaitFor("MatchActivated")[3] == other.Guid)
                {
                    // The other player's own device reports its turn running out.
                    Engine.Run(1.5);
                    // When the other player starts, it waits 1.5 seconds and reports its own
                    // timeout, which passes the turn to this client.
                    other.Hub.InvokeAsync("TurnTimeoutForMatch", matchId, other.Guid).Wait();
                }
                Assert.True(RunUntil(() => Game.CurrentTurn == CheckerColor.Black && Game.IsLocalPlayersTurn() && Game.CurrentDie1 > 0, 10), "no turn for this client");
                other.Events.Clear();

                // This client lets its turn run out: it reports it, and the turn passes with new dice.
                Assert.Equal(other.Guid, (Guid)other.WaitFor("DiceRolledForMatch", seconds: 10)[3]);
                // This client does not move. Its turn runs out, the server rolls for the other
                // player ([3]), and the turn shows as white's.
                Assert.True(RunUntil(() => Game.CurrentTurn == CheckerColor.White, 5));
            }
            finally
            {
                BackgammonPlay.TurnSeconds = 60;
            }

            // The other player leaves: this client wins the match at 5 and leaves without being asked.
            Assert.True(other.Hub.InvokeAsync<bool>("AbandonMatch", matchId, other.Guid).Result);
            // AbandonMatch returns true and gives this client, playing black, the match at 0 - 5.
            Assert.True(RunUntil(() => Text("WinnerText").Contains("MAÇI KAZANDI") && Text("ScoreText").Contains(" 0 - 5 "), 10), Text("ScoreText"));
            // With the match over, leaving goes straight out without the give-up choice.
            Press("BackToLobbyButton");
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name != "BackgammonGame", 10));
        }

        /// <summary>
        /// Fetches the match's reactions as reader from the start (after=0) and fails unless the
        /// status is 200.
        /// </summary>
        static System.Collections.Generic.List<JsonElement> Reactions(Guid matchId, HubPlayer reader)
        {
            var answer = Get("/api/matches/" + matchId + "/reactions?playerId=" + reader.Id + "&after=0");
            Assert.Equal(200, answer.status);
            return answer.json.GetProperty("items").EnumerateArray().ToList();
        }

        /// <summary>
        /// Posts a reaction as sender with its own token and returns the HTTP status.
        /// </summary>
        static int PostReaction(Guid matchId, HubPlayer sender, int code) =>
            Send(HttpMethod.Post, "/api/matches/" + matchId + "/reactions", new { playerId = sender.Id, code }, sender.Token).status;

        /// <summary>Another player over a plain hub connection, recording the events it receives.</summary>
        sealed class HubPlayer : IDisposable
        {
            public readonly HubConnection Hub;
            public readonly string Id, Token;
            /// <summary>
            /// Every received event with its arguments. Nothing removes entries except an explicit
            /// Clear.
            /// </summary>
            public readonly ConcurrentQueue<(string name, object[] args)> Events = new ConcurrentQueue<(string, object[])>();
            public Guid Guid => Guid.Parse(Id);

            /// <summary>
            /// Recorders are registered before StartAsync so no early event is missed. The player
            /// is then registered for the device with its token.
            /// </summary>
            public HubPlayer(string id, string token, string device)
            {
                Id = id;
                Token = token;
                Hub = new HubConnectionBuilder().WithUrl(TestKit.ServerUrl.TrimEnd('/') + "/gamehub").Build();
                // Each recorder lists the types the server sends, so the arguments arrive typed
                // and the tests can cast them to Guid, int or string.
                Record("RandomMatchFound", typeof(Guid), typeof(Guid), typeof(Guid), typeof(int));
                Record("MatchPlayerReady", typeof(Guid), typeof(Guid));
                Record("MatchActivated", typeof(Guid), typeof(int), typeof(int), typeof(Guid), typeof(DateTime), typeof(int));
                Record("DiceRolledForMatch", typeof(Guid), typeof(int), typeof(int), typeof(Guid), typeof(DateTime), typeof(int));
                Record("LiveBoardStateReceived", typeof(Guid), typeof(string));
                Record("BoardSnapshotReceived", typeof(string));
                Record("HandFinished", typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool));
                Record("ResignOfferReceived", typeof(Guid), typeof(Guid), typeof(int));
                Record("ResignOfferRejected");
                Hub.StartAsync().Wait();
                Hub.InvokeAsync("RegisterPlayerForDevice", Guid, token, device).Wait();
            }

            /// <summary>
            /// Handlers only enqueue. They run on SignalR's threads, which is why the queue is a
            /// concurrent one.
            /// </summary>
            void Record(string name, params Type[] types) =>
                Hub.On(name, types, args => { Events.Enqueue((name, args)); return System.Threading.Tasks.Task.CompletedTask; });

            /// <summary>The first recorded event of that name (and matching), running the client's frames meanwhile.</summary>
            public object[] WaitFor(string name, Func<object[], bool> match = null, double seconds = 10)
            {
                object[] found = null;
                bool ok = RunUntil(() =>
                {
                    // Searches the whole queue on each check, so an older matching event still
                    // satisfies a later wait unless Events was cleared. With no match, the default
                    // tuple gives null args.
                    found = Events.FirstOrDefault(e => e.name == name && (match == null || match(e.args))).args;
                    return found != null;
                }, seconds);
                // Fails the test with the event's name when the time runs out.
                Assert.True(ok, "no " + name);
                return found;
            }

            /// <summary>
            /// Blocks until the connection is disposed.
            /// </summary>
            public void Dispose() => Hub.DisposeAsync().AsTask().Wait();
        }
    }
}
