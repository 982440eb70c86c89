// Stand-in for the game's server, matches area: a backgammon match by id (GET /api/matches/{id}), the in-match
// reactions of every game (/api/matches/{id}/reactions), and the hub's notices when a player of a running
// backgammon match drops. The lobby lists (group-active, player-active, challenge-active) are in Challenges.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using static GameServer.Endpoints;
using static GameServer.GroupsHttp;

namespace GameServer
{
    public sealed class MatchReaction
    {
        public int Seq, Code, Seat;
        public string PlayerId, DisplayName;
    }

    public sealed partial class ServerState
    {
        /// <summary>Reactions by match id, in the order sent (seq counts from 1 per match).</summary>
        public readonly Dictionary<string, List<MatchReaction>> Reactions = new Dictionary<string, List<MatchReaction>>();
    }

    public static partial class Endpoints
    {
        static partial void MapMatches(WebApplication app) => MatchesArea.Map(app);
    }

    static class MatchesArea
    {
        /// <summary>Seconds a dropped player has, as the opponent's countdown shows.</summary>
        const int ReturnSeconds = 60;
        const int ReactionCodes = 8;

        internal static void Map(WebApplication app)
        {
            var state = app.Services.GetRequiredService<ServerState>();
            var hub = app.Services.GetRequiredService<IHubContext<GameHub>>();

            var otherAreas = state.HasActiveMatch;
            state.HasActiveMatch = player => otherAreas(player) || state.ActiveBackgammonOf(player.ToString("D")) != null;
            state.PlayerConnectionClosed += (player, connection, last) => OnConnectionClosed(state, hub, player.ToString("D"), connection, last);

            app.MapGet("/api/matches/{matchId:guid}", (Guid matchId) =>
            {
                lock (state.Gate)
                {
                    if (state.TryGetBackgammon(matchId, out var match, out var play)) return Json(Dto(state, match, play));
                    // Another game's match: who sits where, and whether it is over.
                    if (!state.Matches.TryGetValue(matchId.ToString("D"), out match)) return Text(404, "Maç bulunamadı.");
                    return Json(new OnlineMatchDto
                    {
                        matchId = match.Id,
                        gameType = match.GameType,
                        status = match.IsFinished ? "Finished" : "Active",
                        participants = match.Players.Select((p, seat) => new OnlineMatchParticipantDto { playerId = p.PlayerId, displayName = p.DisplayName, seatIndex = seat }).ToArray(),
                    });
                }
            });

            app.MapPost("/api/matches/{matchId:guid}/reactions", async (Guid matchId, HttpRequest http) =>
            {
                var body = await BodyAsync<ReactionBody>(http);
                if (!Guid.TryParse(body.playerId, out var player) ||
                    !state.IsValidSession(player, http.Headers["X-Session-Token"].ToString()))
                    return Text(401, "Hesap oturumu doğrulanamadı.");
                if (body.code < 0 || body.code >= ReactionCodes) return Text(400, "Tepki geçersiz.");
                lock (state.Gate)
                {
                    var id = matchId.ToString("D");
                    if (!state.Reactions.TryGetValue(id, out var list)) state.Reactions[id] = list = new List<MatchReaction>();
                    var me = player.ToString("D");
                    state.Matches.TryGetValue(id, out var match);
                    list.Add(new MatchReaction
                    {
                        Seq = list.Count + 1, Code = body.code, PlayerId = me, DisplayName = state.DisplayNameOf(me),
                        Seat = match != null ? match.Players.FindIndex(p => p.PlayerId == me) : -1,
                    });
                }
                return Results.Ok();
            });

            app.MapGet("/api/matches/{matchId:guid}/reactions", (Guid matchId, int after) =>
            {
                lock (state.Gate)
                {
                    state.Reactions.TryGetValue(matchId.ToString("D"), out var list);
                    list ??= new List<MatchReaction>();
                    return Json(new ReactionList
                    {
                        last = list.Count,
                        items = list.Where(r => r.Seq > after).Select(r => new ReactionItem
                        {
                            seq = r.Seq, playerId = r.PlayerId, displayName = r.DisplayName, code = r.Code, seat = r.Seat,
                        }).ToArray(),
                    });
                }
            });
        }

        /// <summary>
        /// A player's last connection closing: the searches and spectator seats it held go, and the opponent of
        /// a running backgammon match sees the countdown (called under Gate).
        /// </summary>
        static void OnConnectionClosed(ServerState state, IHubContext<GameHub> hub, string player, string connection, bool last)
        {
            foreach (var play in state.Backgammon.Values) play.Spectators.Remove(connection);
            if (!last) return;
            state.RandomSearchers.Remove(player);
            var match = state.ActiveBackgammonOf(player);
            if (match == null || !state.Backgammon.TryGetValue(match.Id, out var running) || !running.Active) return;
            var opponent = player == match.WhitePlayerId ? match.BlackPlayerId : match.WhitePlayerId;
            var connections = state.ConnectionsOf(Guid.Parse(opponent));
            if (connections.Count > 0) _ = hub.Clients.Clients(connections).SendAsync("OpponentDisconnected", ReturnSeconds);
        }

        /// <summary>The match as the game scene reads it; dice and turn only once both players were ready.</summary>
        static OnlineMatchDto Dto(ServerState state, StoredMatch match, BackgammonPlay play)
        {
            var between = state.Matches.Values.Where(m => m.GameType == "Backgammon" && m.IsFinished &&
                m.Has(match.WhitePlayerId) && m.Has(match.BlackPlayerId)).ToList();
            var dto = new OnlineMatchDto
            {
                matchId = match.Id,
                gameType = match.GameType,
                status = match.IsFinished ? "Finished" : play.Active ? "Active" : "Waiting",
                whitePlayerId = match.WhitePlayerId,
                blackPlayerId = match.BlackPlayerId,
                whiteDisplayName = state.DisplayNameOf(match.WhitePlayerId),
                blackDisplayName = state.DisplayNameOf(match.BlackPlayerId),
                whiteHeadToHeadWins = between.Count(m => m.Players.Any(p => p.PlayerId == match.WhitePlayerId && p.Winner)),
                blackHeadToHeadWins = between.Count(m => m.Players.Any(p => p.PlayerId == match.BlackPlayerId && p.Winner)),
                headToHeadTotalMatches = between.Count,
                moveNumber = match.MoveNumber,
                turnDurationSeconds = BackgammonPlay.TurnSeconds,
                participants = match.Players.Select(p => new OnlineMatchParticipantDto { playerId = p.PlayerId }).ToArray(),
            };
            if (play.TurnPlayerId != null)
            {
                dto.currentTurnPlayerId = play.TurnPlayerId;
                dto.currentDice1 = play.Die1;
                dto.currentDice2 = play.Die2;
                dto.turnStartedAtUtc = Iso(play.TurnStartedAt);
            }
            return dto;
        }

        sealed class ReactionBody { public string playerId; public int code; }
        sealed class ReactionItem { public int seq; public string playerId; public string displayName; public int code; public int seat; }
        sealed class ReactionList { public int last; public ReactionItem[] items; }
    }
}
