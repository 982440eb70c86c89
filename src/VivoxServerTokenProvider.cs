/*
 * Fetches Vivox access tokens and related voice data from a game server over HTTP, as the Vivox
 * token provider. GetTokenAsync serializes the stored player and match ids with the Vivox request
 * parameters into JSON, posts it, and returns the token, recording any lease the server includes.
 * The static helpers post a lease id to a named voice endpoint or list a match's spectators. Every
 * request goes through SendAsync, which turns Unity's completion callback into an awaitable task.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Services.Authentication;
using Unity.Services.Vivox;

public sealed class VivoxServerTokenProvider : IVivoxTokenProvider
{
    private readonly string playerId;
    private readonly string matchId;

    public VivoxServerTokenProvider(string playerId, string matchId)
    {
        this.playerId = playerId;
        this.matchId = matchId;
    }

    /// <summary>
    /// Null until a token response carries a non-blank lease id.
    /// </summary>
    public string LeaseId { get; private set; }
    public int LeaseSeconds { get; private set; }

    public async Task<string> GetTokenAsync(
        string issuer = null,
        TimeSpan? expiration = null,
        string targetUserUri = null,
        string action = null,
        string channelUri = null,
        string fromUserUri = null,
        string realm = null)
    {
        Debug.Log("Vivox token request: action=" + action + ", issuer=" + issuer + ", from=" + fromUserUri + ", channel=" + channelUri + ", realm=" + realm);
        // voicePlayerId is empty when the authentication service reports no signed-in player;
        // issuer, expiration and realm are logged but never sent.
        string json = JsonUtility.ToJson(new VoiceTokenRequest
        {
            playerId = this.playerId,
            matchId = this.matchId,
            voicePlayerId = AuthenticationService.Instance.IsSignedIn ? AuthenticationService.Instance.PlayerId : string.Empty,
            action = action,
            targetUserUri = targetUserUri,
            channelUri = channelUri,
            fromUserUri = fromUserUri
        });

        using var request = new UnityWebRequest("https://www.game-server.example/api/voice/token", "POST");
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        // Seconds; a timeout leaves the result not Success, so the error path below runs.
        request.timeout = 12;

        await SendAsync(request);

        if (request.result != UnityWebRequest.Result.Success)
        {
            // On failure the body is parsed as an error object; a null object or blank message
            // falls back to Unity's own error text.
            var error = JsonUtility.FromJson<VoiceErrorResponse>(request.downloadHandler.text);
            string message = string.IsNullOrWhiteSpace(error?.message) ? request.error : error.message;
            throw new InvalidOperationException("Ses bağlantısı kurulamadı: " + message);
        }

        var response = JsonUtility.FromJson<VoiceTokenResponse>(request.downloadHandler.text);
        if (response == null || string.IsNullOrWhiteSpace(response.token))
        {
            throw new InvalidOperationException("Ses sunucusu geçerli bir Vivox anahtarı döndürmedi.");
        }

        // A blank lease id leaves LeaseId and LeaseSeconds from an earlier call unchanged.
        if (!string.IsNullOrWhiteSpace(response.leaseId))
        {
            LeaseId = response.leaseId;
            LeaseSeconds = response.leaseSeconds;
        }

        return response.token;
    }

    public static async Task<bool> SendLeaseRequestAsync(string endpoint, string leaseId, string playerId, string matchId)
    {
        // Returns false without sending anything when there is no lease id; otherwise true only if
        // the POST to the endpoint-suffixed path succeeds.
        if (string.IsNullOrWhiteSpace(leaseId))
        {
            return false;
        }

        var payload = new VoiceLeaseRequest
        {
            leaseId = leaseId,
            playerId = playerId,
            matchId = matchId
        };
        using var request = new UnityWebRequest("https://www.game-server.example/api/voice/" + endpoint, "POST");
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload)));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        request.timeout = 8;
        await SendAsync(request);
        return request.result == UnityWebRequest.Result.Success;
    }

    public static async Task<List<VoiceSpectator>> GetSpectatorsAsync(string matchId)
    {
        // The match id is URL-escaped into the query string; a failed request or a null parse
        // result yields an empty list.
        using var request = UnityWebRequest.Get("https://www.game-server.example/api/voice/spectators?matchId=" + UnityWebRequest.EscapeURL(matchId));
        request.timeout = 8;
        await SendAsync(request);
        if (request.result != UnityWebRequest.Result.Success)
        {
            return new List<VoiceSpectator>();
        }
        return JsonUtility.FromJson<VoiceSpectatorResponse>(request.downloadHandler.text)?.spectators ?? new List<VoiceSpectator>();
    }

    private static Task SendAsync(UnityWebRequest request)
    {
        // The task completes with true on every completion, success or failure, so callers must
        // check request.result themselves; each request passes through ServerConfig.AddSession
        // before sending.
        var completion = new TaskCompletionSource<bool>();
        ServerConfig.AddSession(request);
        request.SendWebRequest().completed += _ => completion.TrySetResult(true);
        return completion.Task;
    }

    [Serializable]
    private sealed class VoiceTokenRequest
    {
        public string playerId;
        public string matchId;
        public string voicePlayerId;
        public string action;
        public string targetUserUri;
        public string channelUri;
        public string fromUserUri;
    }

    [Serializable]
    private sealed class VoiceTokenResponse
    {
        public string token = string.Empty;
        public string leaseId = string.Empty;
        public int leaseSeconds;
    }

    [Serializable]
    private sealed class VoiceLeaseRequest
    {
        public string leaseId;
        public string playerId;
        public string matchId;
    }

    [Serializable]
    private sealed class VoiceErrorResponse
    {
        public string message = string.Empty;
    }

    [Serializable]
    private sealed class VoiceSpectatorResponse
    {
        public List<VoiceSpectator> spectators = new List<VoiceSpectator>();
    }

    /// <summary>
    /// Public so callers of GetSpectatorsAsync can read each spectator's voice id and display name.
    /// </summary>
    [Serializable]
    public sealed class VoiceSpectator
    {
        public string voicePlayerId = string.Empty;
        public string displayName = string.Empty;
    }
}
