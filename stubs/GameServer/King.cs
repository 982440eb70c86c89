// Stand-in for the game's server, King area: every online King match runs on the project's own
// KingLocalMatch (its BuildState is the snapshot, SelectContract/PlayCard the moves); this file adds
// the players' ids, the end and rematch votes, leaving and coming back, and the endpoints under
// /api/king-matches. A player who left is back only when they act at the table again (a contract or
// a card): the King menu polls the same initial-state as the game screen, so asking for it is no return.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BradaRo.King;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public sealed class KingServerMatch
    {
        public string Id, GroupId, ChallengeId;
        public string[] PlayerIds, Names;
        public KingLocalMatch Match;
        public DateTime StartedAt;
        public readonly List<string> EndVoters = new List<string>();
        public readonly List<string> RematchYes = new List<string>(), RematchNo = new List<string>();
        public readonly List<KingAbsentPlayerDto> Exited = new List<KingAbsentPlayerDto>();
        public string RematchMatchId = "", CancellationReason = "";
        public bool Cancelled, Reported;

        public int SeatOf(string playerId) => Array.IndexOf(PlayerIds, playerId);
        public bool IsOver(DateTime now) => Cancelled || Match.IsMatchComplete(now);
    }

    public sealed partial class ServerState
    {
        /// <summary>King matches by id (lowercase "D" guid).</summary>
        public readonly Dictionary<string, KingServerMatch> KingMatches = new Dictionary<string, KingServerMatch>();
        /// <summary>The match's display windows, as KingLocalMatch has them.</summary>
        public double KingTrickShowSeconds = 2, KingDealSummarySeconds = 5, KingRedealNoticeSeconds = 4;

        /// <summary>Starts a King match for four seated players (ids as stored, seat order kept). Call under Gate.</summary>
        public KingServerMatch NewKingMatch(string[] playerIds, string[] names, string groupId, string challengeId)
        {
            var match = new KingServerMatch
            {
                Id = Guid.NewGuid().ToString("D"), GroupId = groupId, ChallengeId = challengeId,
                PlayerIds = playerIds.ToArray(), Names = names.ToArray(), StartedAt = DateTime.UtcNow,
                Match = new KingLocalMatch(names.ToArray(), Environment.TickCount)
                {
                    TrickShowSeconds = KingTrickShowSeconds, DealSummarySeconds = KingDealSummarySeconds,
                    RedealNoticeSeconds = KingRedealNoticeSeconds
                }
            };
            KingMatches[match.Id] = match;
            var stored = new StoredMatch { Id = match.Id, GroupId = groupId, ChallengeId = challengeId, GameType = "King", StartedAt = match.StartedAt };
            for (int seat = 0; seat < 4; seat++) stored.Players.Add(new StoredMatchPlayer { PlayerId = playerIds[seat], DisplayName = names[seat] });
            Matches[match.Id] = stored;
            return match;
        }
    }

    public static partial class Endpoints
    {
        static readonly JsonSerializerOptions KingFields = new JsonSerializerOptions { IncludeFields = true };

        static string KingId(string text) => Guid.TryParse(text, out var id) ? id.ToString("D") : null;
        static IResult KingText(int status, string message) => Results.Text(message, "text/plain; charset=utf-8", null, status);
        static IResult KingJson(object value) => Results.Json(value, KingFields);

        static async Task<KingBody> ReadKingBody(HttpRequest request)
        {
            try { return await JsonSerializer.DeserializeAsync<KingBody>(request.Body, KingFields) ?? new KingBody(); }
            catch (JsonException) { return new KingBody(); }
        }

        public sealed class KingBody
        {
            public string playerId = "", reason = "";
            public int contract = -1, trumpSuit = -1, suit = -1, rank = -1;
            public bool accept;
        }

        /// <summary>The engine's snapshot for one viewer, with the players' real ids, names and votes.</summary>
        static KingInitialStateDto KingSnapshot(KingServerMatch m, string playerId, DateTime now)
        {
            int seat = m.SeatOf(playerId);
            var state = m.Match.BuildState(Math.Max(seat, 0), now);
            state.matchId = m.Id;
            state.isSpectator = seat < 0;
            // A spectator sees seat 0's table with its cards face down.
            if (seat < 0) { state.legalCards = new KingCardDto[0]; state.hand = state.hand.Select(_ => new KingCardDto()).ToArray(); }
            state.participants = Enumerable.Range(0, 4).Select(s => new OnlineMatchParticipantDto
            {
                playerId = m.PlayerIds[s], displayName = m.Names[s], seatIndex = s
            }).ToArray();
            if (state.contractSelection != null)
                state.contractSelection.selectorPlayerId = m.PlayerIds[state.selectorSeat];
            state.endVoterPlayerIds = m.EndVoters.ToArray();
            state.endVoteCount = m.EndVoters.Count;
            state.rematchYesPlayerIds = m.RematchYes.ToArray();
            state.rematchNoPlayerIds = m.RematchNo.ToArray();
            state.rematchMatchId = m.RematchMatchId;
            state.exitedPlayers = m.Exited.ToArray();
            state.isCancelled = m.Cancelled;
            state.cancellationReason = m.CancellationReason;
            return state;
        }

        static object KingVotes(KingServerMatch m) => new KingEndVoteResponseDto
        {
            voteCount = m.EndVoters.Count, voterPlayerIds = m.EndVoters.ToArray(), matchCancelled = m.Cancelled
        };

        static partial void MapKing(WebApplication app)
        {
            var state = app.Services.GetService(typeof(ServerState)) as ServerState;
            // A full King table starts its match here, seats in their order.
            state.StartKingMatch = challenge =>
            {
                var seats = challenge.Seats.OrderBy(s => s.SeatIndex).ToArray();
                return state.NewKingMatch(seats.Select(s => s.PlayerId).ToArray(), seats.Select(s => s.DisplayName).ToArray(),
                    challenge.GroupId, challenge.Id).Id;
            };

            // A player seated at a running King table has an active match.
            var otherAreas = state.HasActiveMatch;
            state.HasActiveMatch = player =>
            {
                if (otherAreas(player)) return true;
                string id = player.ToString("D");
                lock (state.Gate) return state.KingMatches.Values.Any(m => m.SeatOf(id) >= 0 && !m.IsOver(DateTime.UtcNow));
            };

            // Runs one request against a match, under the lock; a seat is required unless seated is false.
            IResult WithMatch(string matchId, string playerId, bool seated, Func<KingServerMatch, int, IResult> act)
            {
                lock (state.Gate)
                {
                    if (!state.KingMatches.TryGetValue(KingId(matchId) ?? "", out var m)) return KingText(404, "King maçı bulunamadı.");
                    int seat = m.SeatOf(KingId(playerId) ?? "");
                    if (seated && seat < 0) return KingText(403, "Bu maçta oyuncu değilsiniz.");
                    var result = act(m, seat);
                    // The stored match ends with its scores once the table is over (cancelled: no winner).
                    var now = DateTime.UtcNow;
                    if (!m.Reported && m.IsOver(now))
                    {
                        m.Reported = true;
                        var end = m.Match.BuildState(0, now);
                        state.FinishMatch(m.Id, m.Cancelled ? null : Enumerable.Range(0, 4).ToDictionary(s => m.PlayerIds[s], s => end.scores[s]),
                            m.Cancelled || end.winnerSeat < 0 ? new string[0] : new[] { m.PlayerIds[end.winnerSeat] });
                    }
                    return result;
                }
            }

            app.MapGet("/api/king-matches/{id}/initial-state", (string id, string playerId) =>
                WithMatch(id, playerId, false, (m, seat) => KingJson(KingSnapshot(m, KingId(playerId) ?? "", DateTime.UtcNow))));

            // A seated player who had left and acts at the table again is back: off the exited list.
            void Returned(KingServerMatch m, int seat) => m.Exited.RemoveAll(e => e.playerId == m.PlayerIds[seat]);

            app.MapPost("/api/king-matches/{id}/contract", async (string id, HttpRequest request) =>
            {
                var body = await ReadKingBody(request);
                return WithMatch(id, body.playerId, true, (m, seat) =>
                {
                    if (m.Cancelled) return KingText(409, "Maç iptal edildi.");
                    Returned(m, seat);
                    string error = m.Match.SelectContract(seat, body.contract, body.trumpSuit, DateTime.UtcNow, out bool redealt);
                    return error != null ? KingText(400, error) : KingJson(new { redealt });
                });
            });

            app.MapPost("/api/king-matches/{id}/play-card", async (string id, HttpRequest request) =>
            {
                var body = await ReadKingBody(request);
                return WithMatch(id, body.playerId, true, (m, seat) =>
                {
                    if (m.Cancelled) return KingText(409, "Maç iptal edildi.");
                    Returned(m, seat);
                    string error = m.Match.PlayCard(seat, body.suit, body.rank, DateTime.UtcNow, out bool redealt);
                    // A deal voided because every seat took one queen is reported by its reason.
                    return error != null ? KingText(400, error) : KingJson(new { redealt, redealReason = redealt ? "QueensSplitEqually" : "" });
                });
            });

            // Toggles the player's vote to end the match; three of the four votes cancel it.
            app.MapPost("/api/king-matches/{id}/end-vote", async (string id, HttpRequest request) =>
            {
                var body = await ReadKingBody(request);
                return WithMatch(id, body.playerId, true, (m, seat) =>
                {
                    string me = m.PlayerIds[seat];
                    if (!m.IsOver(DateTime.UtcNow))
                    {
                        if (!m.EndVoters.Remove(me)) m.EndVoters.Add(me);
                        if (m.EndVoters.Count >= 3) { m.Cancelled = true; m.CancellationReason = "end-vote"; }
                    }
                    return KingJson(KingVotes(m));
                });
            });

            // Rejecting a proposal withdraws it: every vote is dropped.
            app.MapPost("/api/king-matches/{id}/reject-end-vote", async (string id, HttpRequest request) =>
            {
                var body = await ReadKingBody(request);
                return WithMatch(id, body.playerId, true, (m, seat) =>
                {
                    if (!m.Cancelled) m.EndVoters.Clear();
                    return KingJson(KingVotes(m));
                });
            });

            // A player leaves for good; when a second one leaves the match is closed.
            app.MapPost("/api/king-matches/{id}/leave", async (string id, HttpRequest request) =>
            {
                var body = await ReadKingBody(request);
                return WithMatch(id, body.playerId, true, (m, seat) =>
                {
                    string me = m.PlayerIds[seat];
                    if (!m.IsOver(DateTime.UtcNow) && m.Exited.All(e => e.playerId != me))
                    {
                        m.Exited.Add(new KingAbsentPlayerDto { playerId = me, displayName = m.Names[seat], warningStartedAt = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) });
                        if (m.Exited.Count >= 2) { m.Cancelled = true; m.CancellationReason = "players-left"; }
                    }
                    return KingJson(new { exited = m.Exited.Count });
                });
            });

            // After the match: when all four say yes, a new match with the same seats starts.
            app.MapPost("/api/king-matches/{id}/rematch-vote", async (string id, HttpRequest request) =>
            {
                var body = await ReadKingBody(request);
                return WithMatch(id, body.playerId, true, (m, seat) =>
                {
                    if (!m.Match.IsMatchComplete(DateTime.UtcNow)) return KingText(409, "Maç henüz bitmedi.");
                    string me = m.PlayerIds[seat];
                    m.RematchYes.Remove(me); m.RematchNo.Remove(me);
                    (body.accept ? m.RematchYes : m.RematchNo).Add(me);
                    if (m.RematchYes.Count == 4 && m.RematchMatchId.Length == 0)
                        m.RematchMatchId = state.NewKingMatch(m.PlayerIds, m.Names, m.GroupId, null).Id;
                    return KingJson(new KingRematchVoteResponseDto
                    {
                        yesCount = m.RematchYes.Count, noCount = m.RematchNo.Count, rematchMatchId = m.RematchMatchId
                    });
                });
            });
        }
    }
}
