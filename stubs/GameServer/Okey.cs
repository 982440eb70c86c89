// Stand-in for the game's server, Okey area: every online Okey table (standard or 101) runs on the
// project's own OkeyOnlineSession (Create, Apply for the players' actions, BotStep for the seats the
// computer plays, BuildViewJson for each viewer). This file adds the players' ids and names, leaving,
// the "let a bot play?" question and the return of a player who left, the random search that seats
// four players, the start of a full group table (ServerState.StartOkeyMatch, called by the challenges
// area), and the endpoints under /api/okey-matches and /api/okey-random.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using BradaRo.Okey;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GameServer
{
    public sealed class OkeyServerTable
    {
        public string Id;
        public OkeyOnlineSession Session;
        public string[] PlayerIds, Names;
        /// <summary>Seats the computer held from the start, and seats whose player left.</summary>
        public readonly bool[] Guest = new bool[4], Exited = new bool[4];
        public readonly DateTime[] LastSeen = new DateTime[4];
        public DateTime NextBotStep;
        public bool Ended;

        public int SeatOf(string playerId) => playerId == null ? -1 : Array.IndexOf(PlayerIds, playerId);
        public bool IsHuman(int seat) => !Guest[seat];

        /// <summary>The seat that answers the bot question: the first human still at the table.</summary>
        public int Admin => Enumerable.Range(0, 4).FirstOrDefault(s => IsHuman(s) && !Exited[s], -1);
    }

    /// <summary>One player's random search; MatchId is set once the search found a table.</summary>
    public sealed class OkeySearch
    {
        public string PlayerId, MatchId;
        public int Variant;
        public DateTime Since, LastPoll;
    }

    public sealed partial class ServerState
    {
        /// <summary>Okey tables by match id (lowercase "D" guid).</summary>
        public readonly Dictionary<string, OkeyServerTable> OkeyTables = new Dictionary<string, OkeyServerTable>();
        public readonly Dictionary<string, OkeySearch> OkeySearches = new Dictionary<string, OkeySearch>();
        /// <summary>The pause between two moves of the computer at one table.</summary>
        public double OkeyBotStepSeconds = 0.25;
        /// <summary>A random search waiting this long is seated with the computer in the empty seats.</summary>
        public double OkeyRandomWaitSeconds = 30;

        /// <summary>Starts a table: seat order kept, a null id is a seat the computer plays. Call under Gate.</summary>
        public OkeyServerTable StartOkeyTable(OkeyVariant variant, string[] playerIds, string[] names)
        {
            var now = DateTime.UtcNow;
            var table = new OkeyServerTable
            {
                Id = Guid.NewGuid().ToString("D"),
                Session = OkeyOnlineSession.Create(variant, Random.Shared.Next()),
                PlayerIds = playerIds.ToArray(), Names = names.ToArray(), NextBotStep = now,
            };
            for (int seat = 0; seat < 4; seat++)
            {
                table.LastSeen[seat] = now;
                if (table.PlayerIds[seat] != null) continue;
                table.Guest[seat] = true;
                table.PlayerIds[seat] = Guid.NewGuid().ToString("D");
                table.Session.AcceptBot(seat);
            }
            OkeyTables[table.Id] = table;
            return table;
        }
    }

    public static partial class Endpoints
    {
        sealed class OkeyActionBody { public string playerId = "", action = "", groups = ""; public int tile = -1, meldIndex = -1; }
        sealed class OkeyRandomBody { public string playerId = ""; public int variant; }

        static OkeyVariant OkeyVariantOf(string gameType) =>
            string.Equals(gameType, "Okey101", StringComparison.OrdinalIgnoreCase) ? OkeyVariant.YuzBir : OkeyVariant.Standard;

        /// <summary>The session's view for one viewer, with the table's people and the client's error code.</summary>
        static IResult OkeyView(OkeyServerTable t, int seat, bool spectator, string error)
        {
            var now = DateTime.UtcNow;
            var s = t.Session;
            var seats = Enumerable.Range(0, 4);
            var participants = seats.Select(i => new { playerId = t.PlayerIds[i], displayName = t.Names[i], seatIndex = i });
            var asks = !spectator && seat == t.Admin
                ? seats.Where(i => t.IsHuman(i) && t.Exited[i] && !s.IsBot(i) && !s.IsBotDeclined(i)) : seats.Where(i => false);
            var extra = new StringBuilder()
                .Append("\"participants\":").Append(JsonSerializer.Serialize(participants))
                .Append(",\"disconnected\":").Append(JsonSerializer.Serialize(seats.Where(i => t.IsHuman(i) && !t.Exited[i]
                    && (now - t.LastSeen[i]).TotalSeconds > 15)))
                .Append(",\"exited\":").Append(JsonSerializer.Serialize(seats.Where(i => t.Exited[i])))
                .Append(",\"guests\":").Append(JsonSerializer.Serialize(seats.Where(i => t.Guest[i])))
                .Append(",\"botAsk\":").Append(JsonSerializer.Serialize(asks))
                .Append(",\"admin\":").Append(t.Admin)
                .Append(",\"error\":").Append(JsonSerializer.Serialize(error ?? ""));
            return Results.Text(s.BuildViewJson(spectator ? 0 : seat, extra.ToString(), spectator), "application/json");
        }

        /// <summary>Records the end of a table once: final scores (101 totals count against), the winner.</summary>
        static void OkeyEnded(ServerState state, OkeyServerTable t)
        {
            var s = t.Session;
            if (t.Ended || !(s.MatchOver || s.Cancelled)) return;
            t.Ended = true;
            var scores = s.Cancelled ? null : Enumerable.Range(0, 4).ToDictionary(i => t.PlayerIds[i], i => s.Is101 ? -s.Scores[i] : s.Scores[i]);
            state.FinishMatch(t.Id, scores, s.Cancelled ? null : new[] { t.PlayerIds[s.MatchWinner] });
        }

        /// <summary>A seated player polled or acted: seen now, and a seat whose player had left is theirs again.</summary>
        static void OkeySeen(OkeyServerTable t, int seat)
        {
            t.LastSeen[seat] = DateTime.UtcNow;
            if (!t.Exited[seat]) return;
            t.Exited[seat] = false;
            if (!t.Session.PlayerReturned(seat)) t.Session.Touch();
        }

        static void OkeyBotSteps(ServerState state)
        {
            lock (state.Gate)
            {
                var now = DateTime.UtcNow;
                foreach (var t in state.OkeyTables.Values)
                {
                    if (t.Ended || now < t.NextBotStep) continue;
                    if (t.Session.BotStep()) t.NextBotStep = now.AddSeconds(state.OkeyBotStepSeconds);
                    OkeyEnded(state, t);
                }
            }
        }

        /// <summary>Seats the searches that can be seated: four of one variant, or the waiting ones with
        /// the computer once the oldest has waited long enough.</summary>
        static void OkeyPairSearches(ServerState state, DateTime now)
        {
            foreach (var stale in state.OkeySearches.Values.Where(x => x.MatchId == null && (now - x.LastPoll).TotalSeconds > 10).ToList())
                state.OkeySearches.Remove(stale.PlayerId);
            foreach (var variant in new[] { 0, 1 })
            {
                var waiting = state.OkeySearches.Values.Where(x => x.MatchId == null && x.Variant == variant).OrderBy(x => x.Since).ToList();
                if (waiting.Count == 0 || (waiting.Count < 4 && (now - waiting[0].Since).TotalSeconds < state.OkeyRandomWaitSeconds)) continue;
                var seated = waiting.Take(4).ToList();
                var ids = new string[4];
                var names = new string[4];
                for (int seat = 0; seat < 4; seat++)
                {
                    ids[seat] = seat < seated.Count ? seated[seat].PlayerId : null;
                    names[seat] = seat < seated.Count ? state.DisplayNameOf(seated[seat].PlayerId) : "Bilgisayar " + (seat + 1);
                }
                var table = state.StartOkeyTable((OkeyVariant)variant, ids, names);
                foreach (var search in seated) search.MatchId = table.Id;
            }
        }

        static partial void MapOkey(WebApplication app)
        {
            var state = app.Services.GetRequiredService<ServerState>();

            // A full group table starts here (the challenges area calls this under Gate).
            state.StartOkeyMatch = challenge =>
            {
                var seats = challenge.Seats.OrderBy(s => s.SeatIndex).ToList();
                if (seats.Count != 4) return null;
                var table = state.StartOkeyTable(OkeyVariantOf(challenge.GameType),
                    seats.Select(s => s.IsBot ? null : s.PlayerId).ToArray(), seats.Select(s => s.DisplayName).ToArray());
                // The computer's seats keep the table's bot ids, so the stored match's scores and winner find them.
                foreach (var bot in seats.Where(s => s.IsBot)) table.PlayerIds[bot.SeatIndex] = bot.PlayerId;
                return table.Id;
            };

            // The computer's seats move on a clock, one move per table per step.
            var clock = new Timer(_ => OkeyBotSteps(state), null, 100, 100);
            app.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() => clock.Dispose());

            IResult WithTable(string matchId, Func<OkeyServerTable, IResult> act)
            {
                lock (state.Gate)
                    return state.OkeyTables.TryGetValue(Id(matchId) ?? "", out var t) ? act(t) : Text(404, "Okey maçı bulunamadı.");
            }

            app.MapGet("/api/okey-matches/{id}/state", (string id, string playerId) => WithTable(id, t =>
            {
                int seat = t.SeatOf(Id(playerId));
                if (seat < 0) return Text(403, "Bu masada oyuncu değilsin.");
                OkeySeen(t, seat);
                return OkeyView(t, seat, false, "");
            }));

            app.MapGet("/api/okey-matches/{id}/watch", (string id) => WithTable(id, t => OkeyView(t, 0, true, "")));

            app.MapPost("/api/okey-matches/{id}/action", async (string id, HttpRequest request) =>
            {
                var body = await GroupsHttp.BodyAsync<OkeyActionBody>(request);
                return WithTable(id, t =>
                {
                    int seat = t.SeatOf(Id(body.playerId));
                    if (seat < 0) return Text(403, "Bu masada oyuncu değilsin.");
                    OkeySeen(t, seat);
                    string error = "";
                    if (body.action == "botyes" || body.action == "botno")
                    {
                        // The seat asked about comes in tile; only the table's admin answers.
                        if (seat != t.Admin || body.tile < 0 || body.tile > 3 || !t.Exited[body.tile]) error = "NotAllowedNow";
                        else if (body.action == "botyes") t.Session.AcceptBot(body.tile);
                        else t.Session.DeclineBot(body.tile);
                    }
                    else error = t.Session.Apply(seat, body.action, body.tile, body.groups ?? "", body.meldIndex);
                    OkeyEnded(state, t);
                    return OkeyView(t, seat, false, error);
                });
            });

            // Leaving marks the seat; the admin is asked whether the computer should play it. The last
            // human to leave ends the table.
            app.MapPost("/api/okey-matches/{id}/leave", async (string id, HttpRequest request) =>
            {
                var body = await GroupsHttp.BodyAsync<OkeyActionBody>(request);
                return WithTable(id, t =>
                {
                    int seat = t.SeatOf(Id(body.playerId));
                    if (seat < 0) return Text(403, "Bu masada oyuncu değilsin.");
                    t.Exited[seat] = true;
                    if (t.Admin < 0) t.Session.Cancel();
                    else t.Session.Touch();
                    OkeyEnded(state, t);
                    return Results.Ok();
                });
            });

            app.MapPost("/api/okey-random/search", async (HttpRequest request) =>
            {
                var body = await GroupsHttp.BodyAsync<OkeyRandomBody>(request);
                var me = Id(body.playerId);
                if (me == null || !state.IsValidSession(Guid.Parse(me), request.Headers["X-Session-Token"].ToString()))
                    return Text(401, "Oturum geçersiz.");
                int variant = body.variant == 1 ? 1 : 0;
                lock (state.Gate)
                {
                    var now = DateTime.UtcNow;
                    if (!state.OkeySearches.TryGetValue(me, out var search) || (search.MatchId == null && search.Variant != variant))
                        state.OkeySearches[me] = search = new OkeySearch { PlayerId = me, Variant = variant, Since = now };
                    search.LastPoll = now;
                    OkeyPairSearches(state, now);
                    if (search.MatchId != null)
                    {
                        state.OkeySearches.Remove(me);
                        return Json(new { ok = true, status = "matched", matchId = search.MatchId, variant = search.Variant,
                            waited = (int)(now - search.Since).TotalSeconds, waitSeconds = (int)state.OkeyRandomWaitSeconds, searching = 0 });
                    }
                    return Json(new { ok = true, status = "searching", matchId = "", variant,
                        waited = (int)(now - search.Since).TotalSeconds, waitSeconds = (int)state.OkeyRandomWaitSeconds,
                        searching = state.OkeySearches.Values.Count(x => x.MatchId == null && x.Variant == variant) });
                }
            });

            app.MapPost("/api/okey-random/cancel", async (HttpRequest request) =>
            {
                var body = await GroupsHttp.BodyAsync<OkeyRandomBody>(request);
                lock (state.Gate)
                {
                    var me = Id(body.playerId) ?? "";
                    if (state.OkeySearches.TryGetValue(me, out var search) && search.MatchId == null) state.OkeySearches.Remove(me);
                }
                return Json(new { ok = true, status = "cancelled" });
            });
        }
    }
}
