using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Coroutine wrappers for the group challenge endpoints, for every game: Backgammon challenges,
/// King tables and Okey tables are all challenges of a group. Each method sends one request and
/// calls its callback exactly once, whether the request succeeds or fails. The callback may be
/// null.
/// </summary>
public class ChallengeApi : MonoBehaviour
{
    public static ChallengeApi Instance;

    private const string BaseUrl =
        "https://www.server.example/api/groups/challenges";

    /// <summary>
    /// Instance points at the most recently awoken ChallengeApi, as with GroupApi and MatchApi.
    /// </summary>
    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The group's open challenges of every game type; callers keep the ones of their game. Null on
    /// any failure.
    /// </summary>
    public IEnumerator GetActiveGroupChallenges(Guid groupId, Action<ChallengeListResponse> callback)
    {
        using UnityWebRequest request =
            UnityWebRequest.Get(BaseUrl + "?groupId=" + groupId);
        ServerConfig.AddSession(request);

        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning("Meydan okumalar alınamadı: " + request.error);
            callback?.Invoke(null);
            yield break;
        }

        callback?.Invoke(JsonUtility.FromJson<ChallengeListResponse>(request.downloadHandler.text));
    }

    /// <summary>
    /// Opens a challenge (a table for King and Okey) for validMinutes. The string is the server's
    /// message on failure and empty on success.
    /// </summary>
    public IEnumerator CreateGroupChallenge(Guid groupId, Guid playerId, int validMinutes,
        Action<bool, string> callback, AppGameType gameType)
    {
        string jsonBody = JsonUtility.ToJson(new CreateChallengeRequest
        {
            groupId = groupId.ToString(),
            playerId = playerId.ToString(),
            validMinutes = validMinutes,
            gameType = gameType.ToString()
        });

        using UnityWebRequest request = Post("/create", jsonBody);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            callback?.Invoke(false, ErrorText(request, "Meydan okuma gönderilemedi."));
            yield break;
        }

        callback?.Invoke(true, "");
    }

    /// <summary>Only the creator may cancel; the server refuses anyone else.</summary>
    public IEnumerator CancelGroupChallenge(Guid challengeId, Guid playerId, Action<bool> callback)
    {
        using UnityWebRequest request = Post("/cancel", ActionBody(challengeId, playerId));
        yield return request.SendWebRequest();

        callback?.Invoke(request.result == UnityWebRequest.Result.Success);
    }

    /// <summary>
    /// Accepts another member's Backgammon challenge. The server creates the match; the string is
    /// its id on success and the server's message on failure.
    /// </summary>
    public IEnumerator AcceptGroupChallenge(Guid challengeId, Guid playerId, Action<bool, string> callback)
    {
        using UnityWebRequest request = Post("/accept", ActionBody(challengeId, playerId));
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            callback?.Invoke(false, ErrorText(request, "Meydan okuma kabul edilemedi."));
            yield break;
        }

        var response = JsonUtility.FromJson<AcceptChallengeResponse>(request.downloadHandler.text);
        callback?.Invoke(true, response.matchId);
    }

    /// <summary>
    /// Takes a seat at a King or Okey table. The fourth seat starts the match, and the response then
    /// carries isMatchReady and the match id.
    /// </summary>
    public IEnumerator JoinKingChallenge(Guid challengeId, Guid playerId,
        Action<bool, JoinKingChallengeResponse> callback)
    {
        return SendSeatRequest("/join", challengeId, playerId, callback);
    }

    /// <summary>
    /// The table's creator seats the computer in every empty seat of an Okey table, which starts the
    /// match.
    /// </summary>
    public IEnumerator FillOkeyChallengeWithBots(Guid challengeId, Guid playerId,
        Action<bool, JoinKingChallengeResponse> callback)
    {
        return SendSeatRequest("/fill-bots", challengeId, playerId, callback);
    }

    /// <summary>
    /// On failure the callback gets a response holding only the server's message, or null when the
    /// server sent no text.
    /// </summary>
    private static IEnumerator SendSeatRequest(string path, Guid challengeId, Guid playerId,
        Action<bool, JoinKingChallengeResponse> callback)
    {
        using UnityWebRequest request = Post(path, ActionBody(challengeId, playerId));
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            string message = ErrorText(request, "");
            callback?.Invoke(false, message.Length == 0 ? null : new JoinKingChallengeResponse { message = message });
            yield break;
        }

        callback?.Invoke(true, JsonUtility.FromJson<JoinKingChallengeResponse>(request.downloadHandler.text));
    }

    private static string ActionBody(Guid challengeId, Guid playerId)
    {
        return JsonUtility.ToJson(new ChallengeActionRequest
        {
            challengeId = challengeId.ToString(),
            playerId = playerId.ToString()
        });
    }

    private static UnityWebRequest Post(string path, string jsonBody)
    {
        var request = new UnityWebRequest(BaseUrl + path, UnityWebRequest.kHttpVerbPOST);
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
        // Without a buffer the server's error text could not be read in the failure branches.
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        ServerConfig.AddSession(request);
        return request;
    }

    /// <summary>
    /// The server's text with surrounding quotes trimmed, or the fallback when it sent none.
    /// </summary>
    private static string ErrorText(UnityWebRequest request, string fallback)
    {
        string text = request.downloadHandler != null ? request.downloadHandler.text : null;
        text = string.IsNullOrWhiteSpace(text) ? "" : text.Trim().Trim('"');
        return text.Length > 0 ? text : fallback;
    }

    [Serializable]
    public class ChallengeListResponse
    {
        public ChallengeDto[] challenges;
    }

    /// <summary>
    /// One open challenge. For King and Okey tables the seats are listed; participantCount and the
    /// ids follow the seats.
    /// </summary>
    [Serializable]
    public class ChallengeDto
    {
        public string challengeId;
        public string createdByPlayerId;
        public string createdByDisplayName;
        public string expiresAt;
        public string gameType;
        public int participantCount;
        public int secondsLeft;
        public KingChallengeSeatDto[] participantSeats;
        public string[] participantPlayerIds;
    }

    [Serializable]
    public class KingChallengeSeatDto
    {
        public string playerId;
        public string displayName;
        public int seatIndex;
    }

    [Serializable]
    public class JoinKingChallengeResponse
    {
        public bool isMatchReady;
        public string matchId;
        public string message;
        public KingChallengeSeatDto[] seats;
    }

    [Serializable]
    private class CreateChallengeRequest
    {
        public string groupId;
        public string playerId;
        public int validMinutes;
        public string gameType;
    }

    [Serializable]
    private class ChallengeActionRequest
    {
        public string challengeId;
        public string playerId;
    }

    [Serializable]
    private class AcceptChallengeResponse
    {
        public string matchId;
    }
}
