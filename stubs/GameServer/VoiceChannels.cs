// Stand-in for the Vivox service's side of voice channels: who is in each channel, shared by every client of a
// run. The Vivox stand-in of each client (stubs/UnityEngine/Services.cs) joins and leaves here with the identity
// its login gives and polls the members of its channels. No audio; no token check (the tokens are Voice.cs's).
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public sealed partial class ServerState
    {
        /// <summary>Voice channel members by channel name: the member's voice id and display name.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> VoiceChannels = new Dictionary<string, Dictionary<string, string>>();
    }

    public static partial class Endpoints
    {
        static partial void MapVoiceChannels(WebApplication app) => VoiceChannelEndpoints.Map(app);
    }

    static class VoiceChannelEndpoints
    {
        record MemberRequest(string playerId, string displayName);

        public static void Map(WebApplication app)
        {
            app.MapPost("/vivox/channels/{channel}/join", (string channel, MemberRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    if (!s.VoiceChannels.TryGetValue(channel, out var members)) s.VoiceChannels[channel] = members = new Dictionary<string, string>();
                    members[req.playerId] = req.displayName;
                    return Members(members);
                }
            });

            app.MapPost("/vivox/channels/{channel}/leave", (string channel, MemberRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    if (s.VoiceChannels.TryGetValue(channel, out var members) && members.Remove(req.playerId) && members.Count == 0)
                        s.VoiceChannels.Remove(channel);
                    return Results.Json(new { ok = true });
                }
            });

            app.MapGet("/vivox/channels/{channel}", (string channel, ServerState s) =>
            {
                lock (s.Gate)
                    return Members(s.VoiceChannels.TryGetValue(channel, out var members) ? members : new Dictionary<string, string>());
            });
        }

        static IResult Members(Dictionary<string, string> members) =>
            Results.Json(new { members = members.Select(m => new { playerId = m.Key, displayName = m.Value }).ToList() });
    }
}
