/*
 * Fetches match data from the server with HTTP GET coroutines, which callers must start through
 * StartCoroutine on the shared Instance. Each request gets session data from
 * ServerConfig.AddSession before it is sent. The JSON reply is parsed with JsonUtility into the
 * serializable types at the end of the file, and the result goes to the caller's callback. A
 * failed request logs the error and passes null to the callback instead of throwing, so every
 * caller has to handle a null result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MatchApi : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it stays null until a MatchApi component has awoken, and it points to
    /// whichever instance woke last.
    /// </summary>
    public static MatchApi Instance;

    const string BaseUrl = "https://www.fennerel.com/api/matches/";

    void Awake()
    {
        Instance = this;
    }

    public IEnumerator GetActiveGroupMatches(Guid groupId, Action<MatchListResponse> callback)
    {
        // The player id comes from PlayerPrefs rather than a parameter; if it is missing or not a
        // valid Guid, the callback gets null and no request is sent.
        if (!Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out Guid playerId))
        {
            Debug.LogError("Aktif maç listesi alınamadı: PlayerId geçersiz.");
            callback?.Invoke(null);
            yield break;
        }

        // Guids are concatenated in their default hyphenated 36-character form, so both query
        // values need no further encoding.
        string url =
            BaseUrl +
            "group-active?groupId=" +
            groupId +
            "&playerId=" +
            playerId;

        using UnityWebRequest request = UnityWebRequest.Get(url);
        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError(
                $"Aktif maç listesi alınamadı: {request.error}\nURL: {url}"
            );

            callback?.Invoke(null);
            yield break;
        }

        // JsonUtility fills fields by matching names, so any field the server leaves out keeps its
        // default (null or 0) rather than causing an error.
        MatchListResponse response =
            JsonUtility.FromJson<MatchListResponse>(
                request.downloadHandler.text
            );

        callback?.Invoke(response);
    }

    public IEnumerator GetMatch(Guid matchId, Action<OnlineMatchDto> callback)
    {
        string url = BaseUrl + matchId;

        UnityWebRequest request = UnityWebRequest.Get(url);
        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Match bilgisi alınamadı: " + request.error);
            callback?.Invoke(null);
            yield break;
        }

        OnlineMatchDto match = JsonUtility.FromJson<OnlineMatchDto>(request.downloadHandler.text);
        callback?.Invoke(match);
    }

    public IEnumerator GetActivePlayerMatch(Guid playerId, Guid groupId, Action<MatchLobbyDto> callback)
    {
        string url =
            BaseUrl +
            "player-active?playerId=" +
            playerId +
            "&groupId=" +
            groupId;

        using UnityWebRequest request =
            UnityWebRequest.Get(url);

        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning("Oyuncunun aktif maçı alınamadı: " + request.error);
            callback?.Invoke(null);
            yield break;
        }

        // The endpoint wraps the lobby in a "match" field, which is unwrapped here; a null parse
        // result becomes a null callback argument just like a failed request.
        var response =
            JsonUtility.FromJson<ActivePlayerMatchResponse>(request.downloadHandler.text);

        callback?.Invoke(response != null ? response.match : null);
    }

    public IEnumerator GetActiveChallengeMatch(Guid challengeId, Guid playerId, Action<MatchLobbyDto> callback)
    {
        string url =
            BaseUrl +
            "challenge-active?challengeId=" +
            challengeId +
            "&playerId=" +
            playerId;

        using UnityWebRequest request = UnityWebRequest.Get(url);
        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning("King masasının maçı alınamadı: " + request.error);
            callback?.Invoke(null);
            yield break;
        }

        // The challenge endpoint reuses the same wrapper shape, so it is parsed with
        // ActivePlayerMatchResponse too.
        var response = JsonUtility.FromJson<ActivePlayerMatchResponse>(request.downloadHandler.text);
        callback?.Invoke(response != null ? response.match : null);
    }
}

[Serializable]
public class ActivePlayerMatchResponse
{
    public MatchLobbyDto match;
}

[Serializable]
public class MatchListResponse
{
    public MatchLobbyDto[] matches;
}

[Serializable]
public class MatchLobbyDto
{
    public string matchId;

    public string whitePlayerId;
    public string blackPlayerId;

    public string whiteDisplayName;
    public string blackDisplayName;
    public string[] players;

    public string gameType;

    public string currentTurnPlayerId;
    public int moveNumber;

    public string startedAt;

    /// <summary>
    /// Prefers the players array when it has entries, for example ["A","B","C"] gives "A, B, C"; a
    /// null or empty array falls back to the two display names, which gives ", " if both are null.
    /// </summary>
    public string PlayerNames()
    {
        if (players != null && players.Length > 0)
            return string.Join(", ", players);

        return $"{whiteDisplayName}, {blackDisplayName}";
    }
}
