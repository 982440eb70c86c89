// Stand-in for the game's server, groups area: groups, members, join requests, invite links, game
// nights, and the mastery standings counted from the matches the server stored (Challenges.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static GameServer.Endpoints;
using static GameServer.GroupsHttp;

namespace GameServer
{
    public sealed class GroupRecord
    {
        public string Id, Name, OwnerId, InviteCode;
        public readonly List<GroupMemberRecord> Members = new List<GroupMemberRecord>();
        public readonly List<GroupJoinRequest> Requests = new List<GroupJoinRequest>();

        public bool IsMember(string playerId) => Members.Any(m => m.PlayerId == playerId);
    }

    public sealed class GroupMemberRecord
    {
        public string PlayerId, Role;
        public DateTime JoinedAt;
    }

    public sealed class GroupJoinRequest
    {
        public string RequestId, PlayerId;
        public DateTime CreatedAt;
    }

    public sealed class GameNightRecord
    {
        public string Id, GroupId, GameType, CreatedBy;
        public DateTime StartsAt;
        /// <summary>Player ids in the order they said they are coming.</summary>
        public readonly List<string> Going = new List<string>();
    }

    public sealed partial class ServerState
    {
        /// <summary>Groups by id (lowercase "D" guid).</summary>
        public readonly Dictionary<string, GroupRecord> Groups = new Dictionary<string, GroupRecord>();
        public readonly List<GameNightRecord> GameNights = new List<GameNightRecord>();

        /// <summary>Nights of one group closer than this to each other ask for confirmation.</summary>
        public static readonly TimeSpan GameNightConflictWindow = TimeSpan.FromHours(2);

        /// <summary>The player's groups with their counts, as GET /api/groups/my answers them. Call under Gate.</summary>
        public GroupListResponse GroupsOf(string me)
        {
            var groups = Groups.Values.Where(g => g.IsMember(me)).OrderBy(g => g.Name).Select(g =>
            {
                var challenges = OpenChallenges(g.Id);
                int pending = g.OwnerId == me ? g.Requests.Count : 0;
                return new GroupDto
                {
                    id = g.Id,
                    name = g.Name,
                    memberCount = g.Members.Count,
                    activeChallengeCount = challenges.Count,
                    activeMatchCount = Matches.Values.Count(m => m.GroupId == g.Id && !m.IsFinished),
                    pendingApprovalCount = pending,
                    // Open challenges of the others plus the requests awaiting this owner.
                    notificationCount = pending + challenges.Count(c => c.CreatedBy != me),
                };
            }).ToArray();
            return new GroupListResponse { groups = groups, totalNotificationCount = groups.Sum(g => g.notificationCount) };
        }
    }

    public static partial class Endpoints
    {
        static partial void MapGroups(WebApplication app) => GroupsArea.Map(app);

        // Helpers shared by the areas' endpoints.

        /// <summary>A guid from the client as the server stores ids (lowercase "D"), or null.</summary>
        internal static string Id(string text) => Guid.TryParse(text, out var id) ? id.ToString("D") : null;

        internal static string Iso(DateTime utc) => utc.ToString("o", CultureInfo.InvariantCulture);

        static readonly JsonSerializerOptions FieldsAsWritten = new JsonSerializerOptions { IncludeFields = true };

        internal static IResult Text(int status, string message) => Results.Text(message, "text/plain; charset=utf-8", null, status);

        /// <summary>JSON with the client's field names as written (public fields included).</summary>
        internal static IResult Json(object value, int status = 200) => Results.Json(value, FieldsAsWritten, null, status);
    }

    static class GroupsArea
    {
        internal static void Map(WebApplication app)
        {
            var state = app.Services.GetService(typeof(ServerState)) as ServerState;

            app.MapGet("/api/groups/my", (string playerId) =>
            {
                var me = Id(playerId);
                if (me == null) return Text(400, "Oyuncu bilgisi geçersiz.");
                lock (state.Gate)
                    return Json(state.GroupsOf(me));
            });

            app.MapPost("/api/groups/create", async (HttpRequest http) =>
            {
                var body = await BodyAsync<CreateGroupRequest>(http);
                var owner = Id(body.ownerPlayerId);
                var name = (body.groupName ?? "").Trim();
                if (owner == null) return Text(400, "Oyuncu bilgisi geçersiz.");
                if (name.Length == 0) return Text(400, "Grup adı boş olamaz.");
                lock (state.Gate)
                {
                    if (state.Groups.Values.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
                        return Text(409, "Bu adda bir grup zaten var.");
                    var group = new GroupRecord { Id = Guid.NewGuid().ToString("D"), Name = name, OwnerId = owner };
                    group.Members.Add(new GroupMemberRecord { PlayerId = owner, Role = "Owner", JoinedAt = DateTime.UtcNow });
                    state.Groups[group.Id] = group;
                    return Json(new CreateGroupResponse { groupId = group.Id, groupName = group.Name, ownerPlayerId = owner });
                }
            });

            app.MapGet("/api/groups/search", (string groupName) =>
            {
                var name = (groupName ?? "").Trim();
                lock (state.Gate)
                {
                    var group = state.Groups.Values.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (group == null) return Text(404, "Bu adda bir grup bulunamadı.");
                    return Json(new SearchGroupResponse
                    {
                        groupId = group.Id,
                        groupName = group.Name,
                        ownerPlayerId = group.OwnerId,
                        ownerDisplayName = state.DisplayNameOf(group.OwnerId),
                    });
                }
            });

            app.MapPost("/api/groups/join", async (HttpRequest http) =>
            {
                var body = await BodyAsync<JoinGroupRequest>(http);
                var player = Id(body.playerId);
                if (player == null) return Text(400, "Oyuncu bilgisi geçersiz.");
                lock (state.Gate)
                {
                    if (!state.Groups.TryGetValue(Id(body.groupId) ?? "", out var group)) return Text(404, "Grup bulunamadı.");
                    if (group.IsMember(player)) return Text(409, "Zaten bu grubun üyesisin.");
                    if (group.Requests.Any(r => r.PlayerId == player)) return Text(409, "Katılma isteğin zaten onay bekliyor.");
                    group.Requests.Add(new GroupJoinRequest { RequestId = Guid.NewGuid().ToString("D"), PlayerId = player, CreatedAt = DateTime.UtcNow });
                    return Json(new JoinGroupResponse { groupId = group.Id, groupName = group.Name, playerId = player, displayName = state.DisplayNameOf(player) });
                }
            });

            app.MapGet("/api/groups/join-requests", (string groupId, string ownerPlayerId) =>
            {
                lock (state.Gate)
                {
                    if (!state.Groups.TryGetValue(Id(groupId) ?? "", out var group)) return Text(404, "Grup bulunamadı.");
                    if (group.OwnerId != Id(ownerPlayerId)) return Text(403, "Bu işlemi yalnızca grup sahibi yapabilir.");
                    return Json(new JoinRequestListResponse { requests = group.Requests.Select(r => RequestDto(state, r)).ToArray() });
                }
            });

            app.MapGet("/api/groups/member-panel", (string groupId, string requestingPlayerId) =>
            {
                var me = Id(requestingPlayerId);
                lock (state.Gate)
                {
                    if (!state.Groups.TryGetValue(Id(groupId) ?? "", out var group)) return Text(404, "Grup bulunamadı.");
                    if (me == null || !group.IsMember(me)) return Text(403, "Bu grubun üyesi değilsin.");
                    bool isOwner = group.OwnerId == me;
                    return Json(new GroupMemberPanelResponse
                    {
                        isOwner = isOwner,
                        members = group.Members.Select(m => new GroupMemberDto
                        {
                            playerId = m.PlayerId,
                            displayName = state.DisplayNameOf(m.PlayerId),
                            role = m.Role,
                            joinedAt = Iso(m.JoinedAt),
                        }).ToArray(),
                        // Only the owner sees who is waiting.
                        requests = isOwner ? group.Requests.Select(r => RequestDto(state, r)).ToArray() : Array.Empty<JoinRequestDto>(),
                    });
                }
            });

            app.MapPost("/api/groups/approve-request", async (HttpRequest http) => ActOnRequest(state, await BodyAsync<JoinRequestActionRequest>(http), approve: true));
            app.MapPost("/api/groups/reject-request", async (HttpRequest http) => ActOnRequest(state, await BodyAsync<JoinRequestActionRequest>(http), approve: false));

            app.MapPost("/api/groups/remove-member", async (HttpRequest http) =>
            {
                var body = await BodyAsync<RemoveGroupMemberRequest>(http);
                lock (state.Gate)
                {
                    if (!state.Groups.TryGetValue(Id(body.groupId) ?? "", out var group)) return Text(404, "Grup bulunamadı.");
                    if (group.OwnerId != Id(body.ownerPlayerId)) return Text(403, "Bu işlemi yalnızca grup sahibi yapabilir.");
                    var member = Id(body.memberPlayerId);
                    if (member == group.OwnerId) return Text(400, "Grup sahibi gruptan çıkarılamaz.");
                    if (group.Members.RemoveAll(m => m.PlayerId == member) == 0) return Text(404, "Bu oyuncu grubun üyesi değil.");
                    return Results.Ok();
                }
            });

            app.MapPost("/api/groups/invite-link", async (HttpRequest http) =>
            {
                var body = await BodyAsync<InviteLinkRequest>(http);
                lock (state.Gate)
                {
                    if (!state.Groups.TryGetValue(Id(body.groupId) ?? "", out var group)) return Text(404, "Grup bulunamadı.");
                    if (group.OwnerId != Id(body.playerId)) return Text(403, "Davet bağlantısını yalnızca grup sahibi gönderebilir.");
                    if (group.InviteCode == null || body.renew) group.InviteCode = Guid.NewGuid().ToString("N").Substring(0, 10);
                    var url = http.Scheme + "://" + http.Host + "/invite/" + group.InviteCode;
                    return Json(new InviteLinkResponse { groupName = group.Name, url = url });
                }
            });

            MapGameNights(app, state);
            MapMastery(app, state);
        }

        static JoinRequestDto RequestDto(ServerState state, GroupJoinRequest r) => new JoinRequestDto
        {
            requestId = r.RequestId,
            playerId = r.PlayerId,
            displayName = state.DisplayNameOf(r.PlayerId),
            createdAt = Iso(r.CreatedAt),
        };

        static IResult ActOnRequest(ServerState state, JoinRequestActionRequest body, bool approve)
        {
            var requestId = Id(body.requestId);
            lock (state.Gate)
            {
                var group = state.Groups.Values.FirstOrDefault(g => g.Requests.Any(r => r.RequestId == requestId));
                if (group == null) return Text(404, "Katılma isteği bulunamadı.");
                if (group.OwnerId != Id(body.ownerPlayerId)) return Text(403, "Bu işlemi yalnızca grup sahibi yapabilir.");
                var request = group.Requests.First(r => r.RequestId == requestId);
                group.Requests.Remove(request);
                if (approve && !group.IsMember(request.PlayerId))
                    group.Members.Add(new GroupMemberRecord { PlayerId = request.PlayerId, Role = "Member", JoinedAt = DateTime.UtcNow });
                return Results.Ok();
            }
        }

        // ------------------------------------------------------------------ game nights

        static void MapGameNights(WebApplication app, ServerState state)
        {
            app.MapGet("/api/groups/{groupId}/game-night", (string groupId, string gameType, string playerId) =>
            {
                lock (state.Gate)
                {
                    if (!state.Groups.TryGetValue(Id(groupId) ?? "", out var group)) return Text(404, "Grup bulunamadı.");
                    return Json(NightList(state, group, gameType, Id(playerId), null));
                }
            });

            app.MapPost("/api/groups/{groupId}/game-night", async (string groupId, HttpRequest http) =>
            {
                var body = await BodyAsync<PlanNightRequest>(http);
                var me = Id(body.playerId);
                lock (state.Gate)
                {
                    if (!state.Groups.TryGetValue(Id(groupId) ?? "", out var group)) return Text(404, "Grup bulunamadı.");
                    if (me == null || !group.IsMember(me)) return Text(403, "Bu grubun üyesi değilsin.");
                    if (!Enum.TryParse<AppGameType>(body.gameType, true, out var game) || game == AppGameType.None)
                        return Text(400, "Oyun türü geçersiz.");
                    if (!DateTime.TryParse(body.startsAt, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var startsAt) || startsAt <= DateTime.UtcNow)
                        return Text(400, "Geçmiş bir saat seçilemez.");
                    // Any night of the group, of any game, close to this one: members would have to choose.
                    var near = state.GameNights.Where(n => n.GroupId == group.Id && Math.Abs((n.StartsAt - startsAt).Ticks) < ServerState.GameNightConflictWindow.Ticks)
                        .OrderBy(n => n.StartsAt).FirstOrDefault();
                    if (near != null && !body.force)
                        return Json(new NightConflict
                        {
                            needsConfirm = true,
                            message = $"Bu saate yakın bir oyun gecesi var ({near.GameType}, {near.StartsAt:dd.MM HH:mm} UTC). Yine de planlansın mı?",
                        }, 409);
                    var night = new GameNightRecord { Id = Guid.NewGuid().ToString("D"), GroupId = group.Id, GameType = game.ToString(), CreatedBy = me, StartsAt = startsAt };
                    night.Going.Add(me);
                    state.GameNights.Add(night);
                    return Json(NightList(state, group, night.GameType, me, night.Id));
                }
            });

            app.MapPost("/api/game-nights/{nightId}/respond", async (string nightId, HttpRequest http) =>
            {
                var body = await BodyAsync<RespondNightRequest>(http);
                var me = Id(body.playerId);
                lock (state.Gate)
                {
                    var night = state.GameNights.FirstOrDefault(n => n.Id == Id(nightId));
                    if (night == null) return Text(404, "Oyun gecesi bulunamadı.");
                    var group = state.Groups[night.GroupId];
                    if (me == null || !group.IsMember(me)) return Text(403, "Bu grubun üyesi değilsin.");
                    night.Going.Remove(me);
                    if (body.going) night.Going.Add(me);
                    return Json(NightList(state, group, night.GameType, me, night.Id));
                }
            });

            app.MapPost("/api/game-nights/{nightId}/cancel", async (string nightId, HttpRequest http) =>
            {
                var me = Id((await BodyAsync<RespondNightRequest>(http)).playerId);
                lock (state.Gate)
                {
                    var night = state.GameNights.FirstOrDefault(n => n.Id == Id(nightId));
                    if (night == null) return Text(404, "Oyun gecesi bulunamadı.");
                    var group = state.Groups[night.GroupId];
                    if (!CanCancel(group, night, me)) return Text(403, "Oyun gecesini yalnızca planlayan ya da grup sahibi iptal edebilir.");
                    state.GameNights.Remove(night);
                    return Json(NightList(state, group, night.GameType, me, null));
                }
            });
        }

        static bool CanCancel(GroupRecord group, GameNightRecord night, string playerId) =>
            playerId != null && (night.CreatedBy == playerId || group.OwnerId == playerId);

        /// <summary>
        /// The group's nights of one game, soonest first; a night stays listed until three hours
        /// after it starts.
        /// </summary>
        static NightListResponse NightList(ServerState state, GroupRecord group, string gameType, string playerId, string selectedId)
        {
            var nights = state.GameNights
                .Where(n => n.GroupId == group.Id && string.Equals(n.GameType, gameType, StringComparison.OrdinalIgnoreCase)
                            && n.StartsAt > DateTime.UtcNow.AddHours(-3))
                .OrderBy(n => n.StartsAt)
                .Select(n => new NightDto
                {
                    exists = true,
                    id = n.Id,
                    gameType = n.GameType,
                    startsAt = Iso(n.StartsAt),
                    createdByPlayerId = n.CreatedBy,
                    createdByName = state.DisplayNameOf(n.CreatedBy),
                    canCancel = CanCancel(group, n, playerId),
                    going = n.Going.Select(p => new NightPerson { playerId = p, displayName = state.DisplayNameOf(p) }).ToArray(),
                }).ToArray();
            return new NightListResponse { exists = nights.Length > 0, nights = nights, selectedId = selectedId };
        }

        // ------------------------------------------------------------------ mastery

        static void MapMastery(WebApplication app, ServerState state)
        {
            app.MapGet("/api/groups/{groupId}/mastery", (string groupId, string gameType) =>
            {
                lock (state.Gate)
                {
                    if (!state.Groups.ContainsKey(Id(groupId) ?? "")) return Text(404, "Grup bulunamadı.");
                    var month = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                    var played = FinishedMatches(state, Id(groupId), gameType).ToList();
                    var thisMonth = played.Where(m => m.FinishedAt >= month).ToList();
                    var previous = Standings(state, played.Where(m => m.FinishedAt >= month.AddMonths(-1) && m.FinishedAt < month)).FirstOrDefault();
                    return Json(new MasteryResponse
                    {
                        gameType = gameType,
                        month = month.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                        players = Standings(state, thisMonth).ToArray(),
                        wins = thisMonth
                            .SelectMany(m => m.Players.Where(p => p.Winner && !p.IsBot)
                                .SelectMany(w => m.Players.Where(l => !l.Winner && !l.IsBot).Select(l => (w: w.PlayerId, l: l.PlayerId))))
                            .GroupBy(pair => pair)
                            .Select(g => new MasteryWin { winnerPlayerId = g.Key.w, loserPlayerId = g.Key.l, winCount = g.Count() })
                            .ToArray(),
                        previousChampionName = previous != null && previous.wonMatches > 0 ? previous.displayName : "",
                    });
                }
            });

            app.MapGet("/api/groups/{groupId}/recent-matches", (string groupId, string gameType) =>
            {
                lock (state.Gate)
                {
                    if (!state.Groups.ContainsKey(Id(groupId) ?? "")) return Text(404, "Grup bulunamadı.");
                    return Json(new RecentMatchesResponse
                    {
                        matches = FinishedMatches(state, Id(groupId), gameType)
                            .OrderByDescending(m => m.FinishedAt).Take(10)
                            .Select(m => new RecentMatch
                            {
                                finishedAt = Iso(m.FinishedAt.Value),
                                players = m.Players.Select(p => new RecentPlayer
                                {
                                    playerId = p.PlayerId,
                                    displayName = p.DisplayName ?? state.DisplayNameOf(p.PlayerId),
                                    score = p.Score,
                                    winner = p.Winner,
                                }).ToArray(),
                            }).ToArray(),
                    });
                }
            });
        }

        /// <summary>The Okey standings hold both Okey variants; the other games only their own.</summary>
        static IEnumerable<StoredMatch> FinishedMatches(ServerState state, string groupId, string gameType)
        {
            bool okey = IsOkey(gameType);
            return state.Matches.Values.Where(m => m.GroupId == groupId && m.IsFinished &&
                (okey ? IsOkey(m.GameType) : string.Equals(m.GameType, gameType, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Human players only, most wins first, then most positive matches, then fewer played.</summary>
        static IEnumerable<MasteryPlayer> Standings(ServerState state, IEnumerable<StoredMatch> matches) =>
            matches.SelectMany(m => m.Players.Where(p => !p.IsBot))
                .GroupBy(p => p.PlayerId)
                .Select(g => new MasteryPlayer
                {
                    playerId = g.Key,
                    displayName = state.DisplayNameOf(g.Key),
                    playedMatches = g.Count(),
                    positiveMatches = g.Count(p => p.Score > 0),
                    wonMatches = g.Count(p => p.Winner),
                })
                .OrderByDescending(p => p.wonMatches).ThenByDescending(p => p.positiveMatches).ThenBy(p => p.playedMatches);
    }

    /// <summary>Small helpers of the groups and challenges endpoints, and the wire shapes src has no class for.</summary>
    static class GroupsHttp
    {
        static readonly JsonSerializerOptions FieldsAsWritten = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>The request's JSON body read without blocking; an unreadable body gives an empty one.</summary>
        internal static async Task<T> BodyAsync<T>(HttpRequest request) where T : new()
        {
            try { return await JsonSerializer.DeserializeAsync<T>(request.Body, FieldsAsWritten) ?? new T(); }
            catch (JsonException) { return new T(); }
        }

        internal static bool IsOkey(string gameType) =>
            string.Equals(gameType, "Okey", StringComparison.OrdinalIgnoreCase) || string.Equals(gameType, "Okey101", StringComparison.OrdinalIgnoreCase);

        internal sealed class InviteLinkRequest { public string groupId; public string playerId; public bool renew; }
        internal sealed class InviteLinkResponse { public string groupName; public string url; }
        internal sealed class PlanNightRequest { public string playerId; public string gameType; public string startsAt; public bool force; }
        internal sealed class RespondNightRequest { public string playerId; public bool going; }
        internal sealed class NightConflict { public bool needsConfirm; public string message; }
        internal sealed class NightPerson { public string playerId; public string displayName; }
        internal sealed class NightDto
        {
            public bool exists;
            public string id, gameType, startsAt, createdByPlayerId, createdByName;
            public bool canCancel;
            public NightPerson[] going;
        }
        internal sealed class NightListResponse { public bool exists; public NightDto[] nights; public string selectedId; }
    }
}
