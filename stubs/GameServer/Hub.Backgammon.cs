// Stand-in for the game server's backgammon hub: random pairing, readiness, the dice of every turn and hand,
// the board relayed to the opponent and spectators, hands scored to 5, resign offers, abandoning, spectators
// and disconnect notices. The board rules stay with the clients; the server keeps players, turn and score.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace GameServer
{
    /// <summary>The live state of a backgammon match beside its <see cref="StoredMatch"/>.</summary>
    public sealed class BackgammonPlay
    {
        public const int TargetScore = 5;
        /// <summary>Seconds of a turn; a test may shorten it to see a turn run out.</summary>
        public static int TurnSeconds = 60;

        public readonly HashSet<string> Ready = new HashSet<string>();
        public bool Active, HandOver;
        public string TurnPlayerId, HandWinnerId;
        public int Die1, Die2, WhiteScore, BlackScore;
        public DateTime TurnStartedAt;
        public string LastSnapshot;
        public string ResignPlayerId;
        public int ResignScore;
        public readonly HashSet<string> Spectators = new HashSet<string>();
    }

    public sealed partial class ServerState
    {
        /// <summary>Live backgammon play by match id; the match itself is in <see cref="Matches"/>.</summary>
        public readonly Dictionary<string, BackgammonPlay> Backgammon = new Dictionary<string, BackgammonPlay>();
        /// <summary>Players searching a random opponent, oldest first.</summary>
        public readonly List<string> RandomSearchers = new List<string>();
        readonly Random dice = new Random();

        public int RollDie() { lock (dice) return dice.Next(1, 7); }

        /// <summary>The stored backgammon match and its play (created on first use), under Gate.</summary>
        public bool TryGetBackgammon(Guid matchId, out StoredMatch match, out BackgammonPlay play)
        {
            play = null;
            if (!Matches.TryGetValue(matchId.ToString("D"), out match) || match.GameType != "Backgammon") return false;
            if (!Backgammon.TryGetValue(match.Id, out play)) Backgammon[match.Id] = play = new BackgammonPlay();
            return true;
        }

        /// <summary>The player's unfinished backgammon match, under Gate.</summary>
        public StoredMatch ActiveBackgammonOf(string playerId) =>
            Matches.Values.FirstOrDefault(m => m.GameType == "Backgammon" && !m.IsFinished && m.Has(playerId));
    }

    public sealed partial class GameHub
    {
        const string Matched = "Matched";

        /// <summary>The registered player of this connection, which must be the one the client names.</summary>
        string Me(Guid playerId)
        {
            if (!state.TryGetPlayerOfConnection(Context.ConnectionId, out var registered) || registered != playerId)
                throw new HubException("Oyuncu bağlantısı doğrulanamadı.");
            return playerId.ToString("D");
        }

        Task ToPlayers(IEnumerable<string> players, string method, params object[] args)
        {
            var connections = players.Where(p => p != null).SelectMany(p => state.ConnectionsOf(Guid.Parse(p))).Distinct().ToList();
            return connections.Count == 0 ? Task.CompletedTask : Clients.Clients(connections).SendCoreAsync(method, args);
        }

        /// <summary>Both players and the spectators, or everyone but the sender.</summary>
        Task ToMatch(StoredMatch match, BackgammonPlay play, string method, object[] args, string exceptPlayer = null)
        {
            List<string> connections;
            lock (state.Gate)
                connections = new[] { match.WhitePlayerId, match.BlackPlayerId }.Where(p => p != exceptPlayer)
                    .SelectMany(p => state.ConnectionsOf(Guid.Parse(p))).Concat(play.Spectators).Distinct().ToList();
            return connections.Count == 0 ? Task.CompletedTask : Clients.Clients(connections).SendCoreAsync(method, args);
        }

        static string Opponent(StoredMatch match, string playerId) => playerId == match.WhitePlayerId ? match.BlackPlayerId : match.WhitePlayerId;

        public async Task<string> JoinRandomMatchmaking(Guid playerId)
        {
            string me = Me(playerId);
            StoredMatch match;
            lock (state.Gate)
            {
                if (state.ActiveBackgammonOf(me) != null) throw new HubException("Aktif maçınız varken rastgele rakip arayamazsınız.");
                state.RandomSearchers.RemoveAll(p => p == me || !state.IsOnline(Guid.Parse(p)));
                string other = state.RandomSearchers.FirstOrDefault();
                if (other == null)
                {
                    state.RandomSearchers.Add(me);
                    return "Searching";
                }

                // The one who waited plays white.
                state.RandomSearchers.Remove(other);
                match = new StoredMatch
                {
                    Id = Guid.NewGuid().ToString("D"), GameType = "Backgammon", StartedAt = DateTime.UtcNow,
                    WhitePlayerId = other, BlackPlayerId = me, CurrentTurnPlayerId = other,
                };
                match.Players.Add(new StoredMatchPlayer { PlayerId = other, DisplayName = state.DisplayNameOf(other) });
                match.Players.Add(new StoredMatchPlayer { PlayerId = me, DisplayName = state.DisplayNameOf(me) });
                state.Matches[match.Id] = match;
            }
            await ToPlayers(new[] { match.WhitePlayerId, match.BlackPlayerId }, "RandomMatchFound",
                Guid.Parse(match.Id), Guid.Parse(match.WhitePlayerId), Guid.Parse(match.BlackPlayerId), BackgammonPlay.TurnSeconds);
            return Matched;
        }

        public Task CancelRandomMatchmaking(Guid playerId)
        {
            string me = Me(playerId);
            lock (state.Gate) state.RandomSearchers.Remove(me);
            return Task.CompletedTask;
        }

        /// <summary>The match and play for one of its seated players, or a HubException.</summary>
        (StoredMatch, BackgammonPlay) Seated(Guid matchId, string me)
        {
            if (!state.TryGetBackgammon(matchId, out var match, out var play)) throw new HubException("Maç bulunamadı.");
            if (me != match.WhitePlayerId && me != match.BlackPlayerId) throw new HubException("Bu maçın oyuncusu değilsiniz.");
            if (match.IsFinished) throw new HubException("Maç bitti.");
            return (match, play);
        }

        /// <summary>New dice for the given player's turn, under Gate.</summary>
        object[] Roll(StoredMatch match, BackgammonPlay play, string turnPlayer, bool opening)
        {
            play.Die1 = state.RollDie();
            play.Die2 = state.RollDie();
            // The opening roll decides who starts: the higher die, white's, against black's; no double.
            while (opening && play.Die1 == play.Die2) play.Die2 = state.RollDie();
            if (opening) turnPlayer = play.Die1 > play.Die2 ? match.WhitePlayerId : match.BlackPlayerId;
            play.TurnPlayerId = match.CurrentTurnPlayerId = turnPlayer;
            play.TurnStartedAt = DateTime.UtcNow;
            match.MoveNumber++;
            return new object[] { Guid.Parse(match.Id), play.Die1, play.Die2, Guid.Parse(turnPlayer), play.TurnStartedAt, BackgammonPlay.TurnSeconds };
        }

        public async Task ReadyForMatch(Guid matchId, Guid playerId)
        {
            string me = Me(playerId);
            StoredMatch match;
            BackgammonPlay play;
            object[] activated = null;
            lock (state.Gate)
            {
                (match, play) = Seated(matchId, me);
                play.Ready.Add(me);
                if (!play.Active && play.Ready.Count == 2)
                {
                    play.Active = true;
                    activated = Roll(match, play, null, opening: true);
                }
            }
            await ToMatch(match, play, "MatchPlayerReady", new object[] { matchId, playerId });
            if (activated != null) await ToMatch(match, play, "MatchActivated", activated);
        }

        /// <summary>The turn passes to the opponent with new dice (confirmed turn, or a timeout of the turn).</summary>
        async Task PassTurn(Guid matchId, Guid playerId, bool timeout)
        {
            string me = Me(playerId);
            StoredMatch match;
            BackgammonPlay play;
            object[] rolled;
            lock (state.Gate)
            {
                (match, play) = Seated(matchId, me);
                if (!play.Active || play.HandOver || play.TurnPlayerId != me) throw new HubException("Sıra sizde değil.");
                if (timeout && (DateTime.UtcNow - play.TurnStartedAt).TotalSeconds < BackgammonPlay.TurnSeconds - 2)
                    throw new HubException("Sıra süresi dolmadı.");
                rolled = Roll(match, play, Opponent(match, me), opening: false);
            }
            await ToMatch(match, play, "DiceRolledForMatch", rolled);
        }

        public Task EndTurnForMatch(Guid matchId, Guid playerId) => PassTurn(matchId, playerId, false);

        public Task TurnTimeoutForMatch(Guid matchId, Guid playerId) => PassTurn(matchId, playerId, true);

        public Task SendLiveBoardStateForMatch(Guid matchId, Guid playerId, string snapshotJson) =>
            Relay(matchId, playerId, snapshotJson, "LiveBoardStateReceived", new object[] { matchId, snapshotJson });

        public Task SendBoardSnapshotForMatch(Guid matchId, Guid playerId, string snapshotJson) =>
            Relay(matchId, playerId, snapshotJson, "BoardSnapshotReceived", new object[] { snapshotJson });

        /// <summary>Only the player on turn moves; the board goes to the opponent and the spectators.</summary>
        async Task Relay(Guid matchId, Guid playerId, string snapshotJson, string method, object[] args)
        {
            string me = Me(playerId);
            StoredMatch match;
            BackgammonPlay play;
            lock (state.Gate)
            {
                (match, play) = Seated(matchId, me);
                if (play.TurnPlayerId != me) throw new HubException("Sıra sizde değil.");
                play.LastSnapshot = snapshotJson;
            }
            await ToMatch(match, play, method, args, exceptPlayer: me);
        }

        public async Task HandFinishedForMatch(Guid matchId, Guid playerId, string winner, int score)
        {
            string me = Me(playerId);
            StoredMatch match;
            BackgammonPlay play;
            object[] finished;
            lock (state.Gate)
            {
                (match, play) = Seated(matchId, me);
                // Both boards see the last checker off; the first report ends the hand.
                if (!play.Active || play.HandOver) return;
                finished = EndHand(match, play, winner == "White" ? match.WhitePlayerId : match.BlackPlayerId, score);
            }
            await ToMatch(match, play, "HandFinished", finished);
        }

        /// <summary>Scores the hand (1, or 2 when the loser bore off none), and ends the match at 5; under Gate.</summary>
        object[] EndHand(StoredMatch match, BackgammonPlay play, string winnerId, int score)
        {
            score = Math.Clamp(score, 1, 2);
            bool white = winnerId == match.WhitePlayerId;
            if (white) play.WhiteScore += score; else play.BlackScore += score;
            play.HandOver = true;
            play.HandWinnerId = winnerId;
            play.ResignPlayerId = null;
            bool matchOver = play.WhiteScore >= BackgammonPlay.TargetScore || play.BlackScore >= BackgammonPlay.TargetScore;
            if (matchOver) Finish(match, play, winnerId);
            return new object[] { white ? "White" : "Black", score, play.WhiteScore, play.BlackScore, matchOver };
        }

        void Finish(StoredMatch match, BackgammonPlay play, string winnerId)
        {
            play.Active = false;
            state.RandomSearchers.RemoveAll(p => p == match.WhitePlayerId || p == match.BlackPlayerId);
            state.FinishMatch(match.Id,
                new Dictionary<string, int> { [match.WhitePlayerId] = play.WhiteScore, [match.BlackPlayerId] = play.BlackScore },
                new[] { winnerId });
        }

        /// <summary>The hand's winner, who starts the next hand, asks for its dice.</summary>
        public async Task NewHandDiceForMatch(Guid matchId, Guid playerId)
        {
            string me = Me(playerId);
            StoredMatch match;
            BackgammonPlay play;
            object[] rolled;
            lock (state.Gate)
            {
                (match, play) = Seated(matchId, me);
                if (!play.HandOver || play.HandWinnerId != me) throw new HubException("Yeni el zarı atılamaz.");
                play.HandOver = false;
                play.LastSnapshot = null;
                rolled = Roll(match, play, me, opening: false);
            }
            await ToMatch(match, play, "DiceRolledForMatch", rolled);
        }

        public async Task OfferResignForMatch(Guid matchId, Guid playerId, int score)
        {
            string me = Me(playerId);
            StoredMatch match;
            lock (state.Gate)
            {
                BackgammonPlay play;
                (match, play) = Seated(matchId, me);
                if (!play.Active || play.HandOver) throw new HubException("El sürmüyor.");
                play.ResignPlayerId = me;
                play.ResignScore = Math.Clamp(score, 1, 2);
                score = play.ResignScore;
            }
            await ToPlayers(new[] { Opponent(match, me) }, "ResignOfferReceived", matchId, playerId, score);
        }

        public async Task RespondResignOfferForMatch(Guid matchId, Guid playerId, Guid resigningPlayerId, int score, bool accepted)
        {
            string me = Me(playerId);
            string resigner = resigningPlayerId.ToString("D");
            StoredMatch match;
            BackgammonPlay play;
            object[] finished = null;
            lock (state.Gate)
            {
                (match, play) = Seated(matchId, me);
                if (play.ResignPlayerId != resigner || resigner != Opponent(match, me) || play.ResignScore != score)
                    throw new HubException("Geçerli bir pes teklifi yok.");
                play.ResignPlayerId = null;
                if (accepted) finished = EndHand(match, play, me, score);
            }
            if (finished != null) await ToMatch(match, play, "HandFinished", finished);
            else await ToPlayers(new[] { resigner }, "ResignOfferRejected");
        }

        /// <summary>Leaving a running match gives it to the opponent.</summary>
        public async Task<bool> AbandonMatch(Guid matchId, Guid playerId)
        {
            string me = Me(playerId);
            StoredMatch match;
            BackgammonPlay play;
            object[] finished;
            lock (state.Gate)
            {
                if (!state.TryGetBackgammon(matchId, out match, out play) || !match.Has(me)) return false;
                if (match.IsFinished) return true;
                string winner = Opponent(match, me);
                bool white = winner == match.WhitePlayerId;
                int score = BackgammonPlay.TargetScore - (white ? play.WhiteScore : play.BlackScore);
                if (white) play.WhiteScore = BackgammonPlay.TargetScore; else play.BlackScore = BackgammonPlay.TargetScore;
                Finish(match, play, winner);
                finished = new object[] { white ? "White" : "Black", score, play.WhiteScore, play.BlackScore, true };
            }
            await ToMatch(match, play, "HandFinished", finished, exceptPlayer: me);
            return true;
        }

        public async Task JoinMatchAsSpectator(Guid matchId)
        {
            string snapshot;
            lock (state.Gate)
            {
                if (!state.TryGetBackgammon(matchId, out var match, out var play) || match.IsFinished) throw new HubException("Maç bulunamadı.");
                LeaveSpectating();
                play.Spectators.Add(Context.ConnectionId);
                snapshot = play.LastSnapshot;
            }
            if (snapshot != null) await Clients.Caller.SendAsync("BoardSnapshotReceived", snapshot);
        }

        public Task LeaveMatchAsSpectator()
        {
            lock (state.Gate) LeaveSpectating();
            return Task.CompletedTask;
        }

        void LeaveSpectating()
        {
            foreach (var play in state.Backgammon.Values) play.Spectators.Remove(Context.ConnectionId);
        }

        /// <summary>A player back after a drop: the opponent is told, and the board is sent again.</summary>
        public async Task ResumeAfterReconnect(Guid matchId, Guid playerId)
        {
            string me = Me(playerId);
            StoredMatch match;
            string snapshot;
            lock (state.Gate)
            {
                (match, var play) = Seated(matchId, me);
                snapshot = play.LastSnapshot;
            }
            await ToPlayers(new[] { Opponent(match, me) }, "OpponentReconnected");
            if (snapshot != null) await Clients.Caller.SendAsync("BoardSnapshotReceived", snapshot);
        }
    }
}
