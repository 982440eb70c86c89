// Stand-in for the game server's voice service (api/voice/*): it hands out a Vivox access token per action
// (a plain signed-looking text, since the Vivox stand-in checks nothing), keeps one lease per player and match
// that heartbeats renew and release returns, and lists who holds a live lease in the match's channel (players
// and watchers alike) as its "spectators" roster, which the client shows beside its own entry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public sealed class VoiceLease
    {
        public string LeaseId;
        public Guid PlayerId;
        public Guid MatchId;
        public string VoicePlayerId;
        public DateTime ExpiresAt;
    }

    public sealed partial class ServerState
    {
        public const int VoiceLeaseSeconds = 90;

        /// <summary>Voice leases by lease id.</summary>
        public readonly Dictionary<string, VoiceLease> VoiceLeases = new Dictionary<string, VoiceLease>();
    }

    public static partial class Endpoints
    {
        static partial void MapVoice(WebApplication app) => VoiceEndpoints.Map(app);
    }

    static class VoiceEndpoints
    {
        record TokenRequest(string playerId, string matchId, string voicePlayerId, string action, string targetUserUri, string channelUri, string fromUserUri);
        record LeaseRequest(string leaseId, string playerId, string matchId);

        public static void Map(WebApplication app)
        {
            app.MapPost("/api/voice/token", (TokenRequest req, HttpContext http, ServerState s) =>
            {
                if (!Guid.TryParse(req.playerId, out var playerId) || !s.IsValidSession(playerId, http.Request.Headers["X-Session-Token"]))
                    return AccountEndpoints.Error(401, "Oturum doğrulanamadı.");
                if (!Guid.TryParse(req.matchId, out var matchId)) return AccountEndpoints.Error(400, "Maç bulunamadı.");
                lock (s.Gate)
                {
                    var now = DateTime.UtcNow;
                    var lease = s.VoiceLeases.Values.FirstOrDefault(l => l.PlayerId == playerId && l.MatchId == matchId && l.ExpiresAt > now);
                    if (lease == null)
                    {
                        lease = new VoiceLease { LeaseId = Guid.NewGuid().ToString("N"), PlayerId = playerId, MatchId = matchId };
                        s.VoiceLeases[lease.LeaseId] = lease;
                    }
                    if (!string.IsNullOrWhiteSpace(req.voicePlayerId)) lease.VoicePlayerId = req.voicePlayerId;
                    lease.ExpiresAt = now.AddSeconds(ServerState.VoiceLeaseSeconds);
                    string claims = $"{req.action}|{req.fromUserUri}|{req.channelUri}|{req.targetUserUri}|{now.AddMinutes(2):o}";
                    // A Vivox access token is a signed JWT, made of a base64url header, JSON
                    // claims and an HMAC-SHA256 signature joined by dots; this stub instead puts
                    // pipe-joined claims in standard Base64 after a fixed prefix and adds no
                    // signature.
                    string token = "vx." + Convert.ToBase64String(Encoding.UTF8.GetBytes(claims));
                    return Results.Json(new { token, leaseId = lease.LeaseId, leaseSeconds = ServerState.VoiceLeaseSeconds });
                }
            });

            app.MapPost("/api/voice/heartbeat", (LeaseRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    // An expired or returned lease is not renewed: the client then leaves the channel.
                    if (!TryGetLease(s, req, out var lease) || lease.ExpiresAt <= DateTime.UtcNow)
                        return AccountEndpoints.Error(410, "Ses katılım kaydı bulunamadı.");
                    lease.ExpiresAt = DateTime.UtcNow.AddSeconds(ServerState.VoiceLeaseSeconds);
                    return Results.Json(new { ok = true, leaseSeconds = ServerState.VoiceLeaseSeconds });
                }
            });

            app.MapPost("/api/voice/release", (LeaseRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    if (TryGetLease(s, req, out var lease)) s.VoiceLeases.Remove(lease.LeaseId);
                    return Results.Json(new { ok = true });
                }
            });

            app.MapGet("/api/voice/spectators", (string matchId, ServerState s) =>
            {
                if (!Guid.TryParse(matchId, out var id)) return AccountEndpoints.Error(400, "Maç bulunamadı.");
                lock (s.Gate)
                {
                    var now = DateTime.UtcNow;
                    var spectators = s.VoiceLeases.Values
                        .Where(l => l.MatchId == id && l.ExpiresAt > now && !string.IsNullOrEmpty(l.VoicePlayerId))
                        .Select(l => new { voicePlayerId = l.VoicePlayerId, displayName = s.DisplayNameOf(l.PlayerId) })
                        .ToList();
                    return Results.Json(new { spectators });
                }
            });
        }

        static bool TryGetLease(ServerState s, LeaseRequest req, out VoiceLease lease)
        {
            return s.VoiceLeases.TryGetValue(req.leaseId ?? "", out lease)
                && Guid.TryParse(req.playerId, out var playerId) && lease.PlayerId == playerId
                && Guid.TryParse(req.matchId, out var matchId) && lease.MatchId == matchId;
        }
    }
}
