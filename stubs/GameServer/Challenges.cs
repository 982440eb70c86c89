// Stand-in for the game's server, challenges area: a group's open challenges for every game (a
// Backgammon challenge, a King or Okey table with seats), accepting and starting them, and the
// matches they start, stored for the match lists (group-active, player-active, challenge-active),
// the mastery standings and the game areas.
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
    public sealed class ChallengeSeat
    {
        public string PlayerId, DisplayName;
        public int SeatIndex;
        public bool IsBot;
    }

    /// <summary>An open challenge; for King and Okey a table whose seat 0 is the creator's.</summary>
    public sealed class ChallengeRecord
    {
        public string Id, GroupId, CreatedBy, GameType;
        public DateTime CreatedAt, ExpiresAt;
        public readonly List<ChallengeSeat> Seats = new List<ChallengeSeat>();
        /// <summary>Set when the challenge started its match; it is then no longer open.</summary>
        public string MatchId;

        public bool IsOpen(DateTime now) => MatchId == null && ExpiresAt > now;
    }

    public sealed class StoredMatchPlayer
    {
        public string PlayerId, DisplayName;
        public bool IsBot;
        /// <summary>Set when the match ends: the player's final score and whether they won.</summary>
        public int Score;
        public bool Winner;
    }

    /// <summary>
    /// A match the server started. The game areas keep their own play state and call
    /// <see cref="ServerState.FinishMatch"/> when it ends; the standings count finished matches.
    /// </summary>
    public sealed class StoredMatch
    {
        public string Id, GroupId, ChallengeId, GameType;
        /// <summary>Backgammon: the challenge's creator plays white, the one who accepted black.</summary>
        public string WhitePlayerId, BlackPlayerId;
        public readonly List<StoredMatchPlayer> Players = new List<StoredMatchPlayer>();
        public DateTime StartedAt;
        public DateTime? FinishedAt;
        public string CurrentTurnPlayerId;
        public int MoveNumber;

        public bool IsFinished => FinishedAt != null;
        public bool Has(string playerId) => Players.Any(p => p.PlayerId == playerId);
    }

    public sealed partial class ServerState
    {
        public readonly Dictionary<string, ChallengeRecord> Challenges = new Dictionary<string, ChallengeRecord>();
        /// <summary>Matches by id (lowercase "D" guid); the game areas may add theirs too.</summary>
        public readonly Dictionary<string, StoredMatch> Matches = new Dictionary<string, StoredMatch>();

        /// <summary>
        /// Set by the King and Okey areas: start the match of a full table (called under Gate with
        /// its four seats, bots marked) and return its id, or null when it cannot start.
        /// </summary>
        public Func<ChallengeRecord, string> StartKingMatch, StartOkeyMatch;

        /// <summary>Sends a hub event to players' live connections (set up by MapChallenges).</summary>
        public Func<IEnumerable<string>, string, object, Task> SendToPlayers = (players, method, arg) => Task.CompletedTask;

        public string DisplayNameOf(string playerId)
        {
            var name = Guid.TryParse(playerId, out var id) ? DisplayNameOf(id) : "";
            return string.IsNullOrEmpty(name) ? "Oyuncu" : name;
        }

        /// <summary>The group's open challenges, oldest first.</summary>
        public List<ChallengeRecord> OpenChallenges(string groupId)
        {
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                return Challenges.Values.Where(c => c.GroupId == groupId && c.IsOpen(now)).OrderBy(c => c.CreatedAt).ToList();
            }
        }

        /// <summary>Ends a stored match: scores by player id, and who won.</summary>
        public void FinishMatch(string matchId, IDictionary<string, int> scores, ICollection<string> winnerIds)
        {
            lock (Gate)
            {
                if (!Matches.TryGetValue(matchId ?? "", out var match) || match.IsFinished) return;
                foreach (var player in match.Players)
                {
                    if (scores != null && scores.TryGetValue(player.PlayerId, out var score)) player.Score = score;
                    player.Winner = winnerIds != null && winnerIds.Contains(player.PlayerId);
                }
                match.FinishedAt = DateTime.UtcNow;
            }
        }
    }

    public static partial class Endpoints
    {
        static partial void MapChallenges(WebApplication app) => ChallengesArea.Map(app);
    }

    static class ChallengesArea
    {
        static readonly int[] ValidMinutes = { 15, 30, 45, 60 };
        const int TableSeats = 4;

        internal static void Map(WebApplication app)
        {
            var state = app.Services.GetRequiredService<ServerState>();
            var hub = app.Services.GetRequiredService<IHubContext<GameHub>>();
            state.SendToPlayers = (players, method, arg) =>
            {
                var connections = players.Distinct().Where(p => Guid.TryParse(p, out _))
                    .SelectMany(p => state.ConnectionsOf(Guid.Parse(p))).ToList();
                return connections.Count == 0 ? Task.CompletedTask : hub.Clients.Clients(connections).SendAsync(method, arg);
            };
            state.AccountDeleted += playerId => ForgetPlayer(state, playerId.ToString("D"));

            const string path = "/api/groups/challenges";

            app.MapGet(path, (string groupId) =>
            {
                var group = Id(groupId);
                var now = DateTime.UtcNow;
                return Json(new ChallengeApi.ChallengeListResponse { challenges = state.OpenChallenges(group).Select(c => Dto(c, now)).ToArray() });
            });

            app.MapPost(path + "/create", async (HttpRequest http) =>
            {
                var body = await BodyAsync<CreateChallengeBody>(http);
                var me = Id(body.playerId);
                ChallengeRecord challenge;
                lock (state.Gate)
                {
                    if (!state.Groups.TryGetValue(Id(body.groupId) ?? "", out var group)) return Text(404, "Grup bulunamadı.");
                    if (me == null || !group.IsMember(me)) return Text(403, "Bu grubun üyesi değilsin.");
                    if (!ValidMinutes.Contains(body.validMinutes)) return Text(400, "Süre 15, 30, 45 ya da 60 dakika olmalı.");
                    if (!Enum.TryParse<AppGameType>(body.gameType, true, out var game) || game == AppGameType.None || !Enum.IsDefined(game))
                        return Text(400, "Oyun türü geçersiz.");
                    if (state.OpenChallenges(group.Id).Any(c => c.GameType == game.ToString() && c.Seats.Any(s => s.PlayerId == me)))
                        return Text(409, game == AppGameType.Backgammon ? "Zaten açık bir meydan okuman var." : "Zaten açık bir masadasın.");
                    var now = DateTime.UtcNow;
                    challenge = new ChallengeRecord
                    {
                        Id = Guid.NewGuid().ToString("D"), GroupId = group.Id, CreatedBy = me, GameType = game.ToString(),
                        CreatedAt = now, ExpiresAt = now.AddMinutes(body.validMinutes),
                    };
                    challenge.Seats.Add(new ChallengeSeat { PlayerId = me, DisplayName = state.DisplayNameOf(me), SeatIndex = 0 });
                    state.Challenges[challenge.Id] = challenge;
                }
                await ListChanged(state, challenge.GroupId);
                return Json(new { challengeId = challenge.Id });
            });

            app.MapPost(path + "/cancel", async (HttpRequest http) =>
            {
                var body = await BodyAsync<ChallengeActionBody>(http);
                ChallengeRecord challenge;
                lock (state.Gate)
                {
                    if (!TryOpen(state, body.challengeId, out challenge)) return Text(404, "Meydan okuma artık açık değil.");
                    if (challenge.CreatedBy != Id(body.playerId)) return Text(403, "Yalnızca açan kişi iptal edebilir.");
                    state.Challenges.Remove(challenge.Id);
                }
                await ListChanged(state, challenge.GroupId);
                return Results.Ok();
            });

            app.MapPost(path + "/accept", async (HttpRequest http) =>
            {
                var body = await BodyAsync<ChallengeActionBody>(http);
                var me = Id(body.playerId);
                ChallengeRecord challenge;
                StoredMatch match;
                lock (state.Gate)
                {
                    if (!TryOpen(state, body.challengeId, out challenge)) return Text(404, "Meydan okuma artık açık değil.");
                    if (challenge.GameType != AppGameType.Backgammon.ToString()) return Text(400, "Bu bir masa; kabul edilmez, masaya oturulur.");
                    if (me == null || !state.Groups[challenge.GroupId].IsMember(me)) return Text(403, "Bu grubun üyesi değilsin.");
                    if (me == challenge.CreatedBy) return Text(400, "Kendi meydan okumanı kabul edemezsin.");
                    match = NewMatch(state, challenge, Guid.NewGuid().ToString("D"));
                    match.Players.Add(new StoredMatchPlayer { PlayerId = me, DisplayName = state.DisplayNameOf(me) });
                    match.WhitePlayerId = challenge.CreatedBy;
                    match.BlackPlayerId = me;
                    match.CurrentTurnPlayerId = challenge.CreatedBy;
                }
                // The one who accepted opens the game from this answer; the creator is told through the hub.
                await state.SendToPlayers(new[] { challenge.CreatedBy }, "MatchStarted", Guid.Parse(match.Id));
                await ListChanged(state, challenge.GroupId);
                return Json(new { matchId = match.Id });
            });

            app.MapPost(path + "/join", async (HttpRequest http) =>
            {
                var body = await BodyAsync<ChallengeActionBody>(http);
                var me = Id(body.playerId);
                ChallengeRecord challenge;
                IResult answer;
                lock (state.Gate)
                {
                    if (!TryOpen(state, body.challengeId, out challenge)) return Text(404, "Masa artık açık değil.");
                    if (challenge.GameType == AppGameType.Backgammon.ToString()) return Text(400, "Tavla meydan okumasına oturulmaz, kabul edilir.");
                    if (me == null || !state.Groups[challenge.GroupId].IsMember(me)) return Text(403, "Bu grubun üyesi değilsin.");
                    if (challenge.Seats.Any(s => s.PlayerId == me)) return Text(409, "Zaten bu masadasın.");
                    var seat = new ChallengeSeat { PlayerId = me, DisplayName = state.DisplayNameOf(me), SeatIndex = FreeSeat(challenge) };
                    challenge.Seats.Add(seat);
                    answer = challenge.Seats.Count < TableSeats ? SeatAnswer(challenge, null) : StartTable(state, challenge, () => challenge.Seats.Remove(seat));
                }
                await ListChanged(state, challenge.GroupId);
                return answer;
            });

            app.MapPost(path + "/fill-bots", async (HttpRequest http) =>
            {
                var body = await BodyAsync<ChallengeActionBody>(http);
                ChallengeRecord challenge;
                IResult answer;
                lock (state.Gate)
                {
                    if (!TryOpen(state, body.challengeId, out challenge)) return Text(404, "Masa artık açık değil.");
                    if (!IsOkey(challenge.GameType)) return Text(400, "Yalnızca okey masasına bilgisayar oturtulur.");
                    if (challenge.CreatedBy != Id(body.playerId)) return Text(403, "Bilgisayarları yalnızca masayı açan oturtabilir.");
                    if (challenge.Seats.Count < 2) return Text(400, "Bilgisayar oturtmak için masada en az iki oyuncu olmalı.");
                    var bots = new List<ChallengeSeat>();
                    while (challenge.Seats.Count < TableSeats)
                    {
                        var bot = new ChallengeSeat { PlayerId = Guid.NewGuid().ToString("D"), IsBot = true, SeatIndex = FreeSeat(challenge) };
                        bot.DisplayName = "Bilgisayar " + (bot.SeatIndex + 1);
                        challenge.Seats.Add(bot);
                        bots.Add(bot);
                    }
                    answer = StartTable(state, challenge, () => challenge.Seats.RemoveAll(bots.Contains));
                }
                await ListChanged(state, challenge.GroupId);
                return answer;
            });

            MapMatchLists(app, state);
        }

        /// <summary>The match lists the lobbies read, from the stored matches that are not finished.</summary>
        static void MapMatchLists(WebApplication app, ServerState state)
        {
            app.MapGet("/api/matches/group-active", (string groupId) =>
            {
                var group = Id(groupId);
                lock (state.Gate)
                    return Json(new MatchListResponse
                    {
                        matches = state.Matches.Values.Where(m => m.GroupId == group && !m.IsFinished)
                            .OrderBy(m => m.StartedAt).Select(LobbyDto).ToArray(),
                    });
            });

            // No match is a 404, not {"match":null}: a client's JsonUtility would read an empty match.
            app.MapGet("/api/matches/player-active", (string playerId, string groupId) =>
            {
                var me = Id(playerId);
                var group = Id(groupId);
                lock (state.Gate)
                {
                    var match = state.Matches.Values.Where(m => m.GroupId == group && !m.IsFinished && m.Has(me))
                        .OrderByDescending(m => m.StartedAt).FirstOrDefault();
                    return match == null ? Text(404, "Aktif maç yok.") : Json(new ActivePlayerMatchResponse { match = LobbyDto(match) });
                }
            });

            // Only a player seated in the table's match gets it.
            app.MapGet("/api/matches/challenge-active", (string challengeId, string playerId) =>
            {
                var challenge = Id(challengeId);
                var me = Id(playerId);
                lock (state.Gate)
                {
                    var match = state.Matches.Values.FirstOrDefault(m => m.ChallengeId == challenge && !m.IsFinished && m.Has(me));
                    return match == null ? Text(404, "Bu masanın maçı yok.") : Json(new ActivePlayerMatchResponse { match = LobbyDto(match) });
                }
            });
        }

        static bool TryOpen(ServerState state, string challengeId, out ChallengeRecord challenge) =>
            state.Challenges.TryGetValue(Id(challengeId) ?? "", out challenge) && challenge.IsOpen(DateTime.UtcNow);

        static int FreeSeat(ChallengeRecord challenge) =>
            Enumerable.Range(0, TableSeats).First(i => challenge.Seats.All(s => s.SeatIndex != i));

        /// <summary>
        /// The fourth seat starts the table through the King or Okey area; when that area cannot
        /// start it, the seats just taken are given back and the table stays open.
        /// </summary>
        static IResult StartTable(ServerState state, ChallengeRecord challenge, Action undoSeats)
        {
            var start = IsOkey(challenge.GameType) ? state.StartOkeyMatch : state.StartKingMatch;
            var matchId = start?.Invoke(challenge);
            if (string.IsNullOrEmpty(matchId))
            {
                undoSeats();
                return Text(503, "Masa başlatılamadı, biraz sonra yeniden dene.");
            }
            NewMatch(state, challenge, Id(matchId) ?? matchId);
            return SeatAnswer(challenge, challenge.MatchId);
        }

        /// <summary>Records the challenge's match (or completes the one its game area stored) and closes the challenge.</summary>
        static StoredMatch NewMatch(ServerState state, ChallengeRecord challenge, string matchId)
        {
            if (!state.Matches.TryGetValue(matchId, out var match))
                state.Matches[matchId] = match = new StoredMatch { Id = matchId, GameType = challenge.GameType, StartedAt = DateTime.UtcNow };
            match.GroupId = challenge.GroupId;
            match.ChallengeId = challenge.Id;
            if (match.Players.Count == 0)
                foreach (var seat in challenge.Seats.OrderBy(s => s.SeatIndex))
                    match.Players.Add(new StoredMatchPlayer { PlayerId = seat.PlayerId, DisplayName = seat.DisplayName, IsBot = seat.IsBot });
            challenge.MatchId = matchId;
            return match;
        }

        static IResult SeatAnswer(ChallengeRecord challenge, string matchId) => Json(new ChallengeApi.JoinKingChallengeResponse
        {
            isMatchReady = matchId != null,
            matchId = matchId,
            message = matchId != null ? "Masa doldu, maç başlıyor." : "Masaya oturdun.",
            seats = Seats(challenge),
        });

        static ChallengeApi.KingChallengeSeatDto[] Seats(ChallengeRecord challenge) =>
            challenge.Seats.OrderBy(s => s.SeatIndex)
                .Select(s => new ChallengeApi.KingChallengeSeatDto { playerId = s.PlayerId, displayName = s.DisplayName, seatIndex = s.SeatIndex })
                .ToArray();

        static ChallengeApi.ChallengeDto Dto(ChallengeRecord c, DateTime now)
        {
            var seats = Seats(c);
            return new ChallengeApi.ChallengeDto
            {
                challengeId = c.Id,
                createdByPlayerId = c.CreatedBy,
                createdByDisplayName = c.Seats[0].DisplayName,
                expiresAt = Iso(c.ExpiresAt),
                gameType = c.GameType,
                participantCount = seats.Length,
                secondsLeft = (int)Math.Ceiling((c.ExpiresAt - now).TotalSeconds),
                participantSeats = seats,
                participantPlayerIds = seats.Select(s => s.playerId).ToArray(),
            };
        }

        static MatchLobbyDto LobbyDto(StoredMatch m) => new MatchLobbyDto
        {
            matchId = m.Id,
            whitePlayerId = m.WhitePlayerId,
            blackPlayerId = m.BlackPlayerId,
            whiteDisplayName = m.Players.FirstOrDefault(p => p.PlayerId == m.WhitePlayerId)?.DisplayName,
            blackDisplayName = m.Players.FirstOrDefault(p => p.PlayerId == m.BlackPlayerId)?.DisplayName,
            players = m.Players.Select(p => p.DisplayName).ToArray(),
            gameType = m.GameType,
            currentTurnPlayerId = m.CurrentTurnPlayerId,
            moveNumber = m.MoveNumber,
            startedAt = Iso(m.StartedAt),
        };

        /// <summary>Tells the group's members that its challenge list changed.</summary>
        static Task ListChanged(ServerState state, string groupId)
        {
            List<string> members;
            lock (state.Gate)
                members = state.Groups.TryGetValue(groupId, out var group) ? group.Members.Select(m => m.PlayerId).ToList() : new List<string>();
            return state.SendToPlayers(members, "ChallengeListChanged", Guid.Parse(groupId));
        }

        /// <summary>A deleted account leaves its groups, requests and open challenges; a group it owned goes with it.</summary>
        static void ForgetPlayer(ServerState state, string playerId)
        {
            foreach (var owned in state.Groups.Values.Where(g => g.OwnerId == playerId).Select(g => g.Id).ToList())
            {
                state.Groups.Remove(owned);
                state.GameNights.RemoveAll(n => n.GroupId == owned);
            }
            foreach (var group in state.Groups.Values)
            {
                group.Members.RemoveAll(m => m.PlayerId == playerId);
                group.Requests.RemoveAll(r => r.PlayerId == playerId);
            }
            foreach (var challenge in state.Challenges.Values.Where(c => c.MatchId == null && c.CreatedBy == playerId).ToList())
                state.Challenges.Remove(challenge.Id);
            foreach (var challenge in state.Challenges.Values.Where(c => c.MatchId == null))
                challenge.Seats.RemoveAll(s => s.PlayerId == playerId);
        }

        sealed class CreateChallengeBody { public string groupId; public string playerId; public int validMinutes; public string gameType; }
        sealed class ChallengeActionBody { public string challengeId; public string playerId; }
    }
}
