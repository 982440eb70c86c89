/*
 * Runs group-related HTTP calls to a game server as Unity coroutines. Each public method builds
 * either a GET with query parameters or a POST with a JSON body, passes the request through
 * ServerConfig.AddSession, waits for it to finish, and reports the outcome through a callback
 * supplied by the caller. Callers must start the methods with StartCoroutine and can reach the
 * component through the static Instance that Awake sets. The [Serializable] classes below are the
 * request and response shapes that JsonUtility maps to and from JSON by field name. Each request
 * is disposed by its using declaration when the coroutine ends, including on an early yield break.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public class GroupApi : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it is null until a GroupApi has awoken. If several exist, the one that woke
    /// last wins.
    /// </summary>
    public static GroupApi Instance;

    private const string BaseUrl =
        "https://www.server.example/api/groups/";

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Passes the player's groups to the callback, or null on any transport or HTTP failure. The
    /// Guid is appended in its default hyphenated hex form, which needs no URL escaping.
    /// </summary>
    public IEnumerator GetMyGroups(Guid playerId, Action<GroupListResponse> callback)
    {
        string url =
            "https://www.server.example/api/groups/my?playerId="
            + playerId;

        using UnityWebRequest request =
            UnityWebRequest.Get(url);
        // Called after the request is built and before it is sent, as in every method here, so
        // whatever it attaches goes out with the request.
        ServerConfig.AddSession(request);

        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError(
                "Gruplar alınamadı: "
                + request.error
            );

            callback?.Invoke(null);
            yield break;
        }

        // If the body is not valid JSON, FromJson throws, the coroutine ends and the callback is
        // never invoked. Keys missing from the JSON leave fields at their defaults.
        GroupListResponse response =
            JsonUtility.FromJson<GroupListResponse>(
                request.downloadHandler.text
            );

        callback?.Invoke(response);
    }
    
    
    /// <summary>
    /// The callback gets (success, error text, group). On failure the error text is the raw
    /// response body, which can be empty when no response arrived.
    /// </summary>
    public IEnumerator CreateGroup(Guid ownerPlayerId, string groupName, Action<bool, string, GroupDto> callback)
    {
        const string createGroupUrl = "https://www.server.example/api/groups/create";

        // Guids travel as strings because JsonUtility cannot serialize Guid fields.
        string jsonBody = JsonUtility.ToJson(new CreateGroupRequest
        {
            ownerPlayerId = ownerPlayerId.ToString(),
            groupName = groupName
        });

        using UnityWebRequest request =
            new UnityWebRequest(createGroupUrl, "POST");

        // The POST constructor attaches no body, so the JSON is encoded to UTF-8 and attached by
        // hand. A buffer download handler is added so the reply text can be read.
        byte[] bodyRaw =
            Encoding.UTF8.GetBytes(jsonBody);

        request.uploadHandler =
            new UploadHandlerRaw(bodyRaw);

        request.downloadHandler =
            new DownloadHandlerBuffer();

        // Marks the body as JSON, because the manually built request sets no content type of its
        // own.
        request.SetRequestHeader(
            "Content-Type",
            "application/json"
        );

        ServerConfig.AddSession(request);

        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            callback?.Invoke(false, request.downloadHandler.text, null);
            yield break;
        }

        CreateGroupResponse response =
            JsonUtility.FromJson<CreateGroupResponse>(
                request.downloadHandler.text
            );

        // The response carries no counts, so the group is assembled locally: one member for the
        // creator and no active challenges. activeMatchCount, pendingApprovalCount and
        // notificationCount stay 0.
        GroupDto newGroup = new GroupDto
        {
            id = response.groupId,
            name = response.groupName,
            memberCount = 1,
            activeChallengeCount = 0
        };

        callback?.Invoke(true, "", newGroup);
    }
    
    public IEnumerator SearchGroup(string groupName, Action<bool, string, SearchGroupResponse> callback)
    {
        // EscapeURL encodes the free-text name so that characters such as & or # cannot cut the
        // parameter short.
        string searchUrl =
            "https://www.server.example/api/groups/search?groupName="
            + UnityWebRequest.EscapeURL(groupName);

        using UnityWebRequest request =
            UnityWebRequest.Get(searchUrl);

        ServerConfig.AddSession(request);

        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            callback?.Invoke(false, request.downloadHandler.text, null);
            yield break;
        }

        SearchGroupResponse response =
            JsonUtility.FromJson<SearchGroupResponse>(
                request.downloadHandler.text
            );

        callback?.Invoke(true, "", response);
    }
    
    /// <summary>
    /// Follows the same POST flow as CreateGroup, with a different body and endpoint.
    /// </summary>
    public IEnumerator JoinGroup(Guid groupId, Guid playerId, Action<bool, string, GroupDto> callback)
    {
        const string joinGroupUrl = "https://www.server.example/api/groups/join";

        string jsonBody = JsonUtility.ToJson(new JoinGroupRequest
        {
            groupId = groupId.ToString(),
            playerId = playerId.ToString()
        });

        using UnityWebRequest request =
            new UnityWebRequest(joinGroupUrl, "POST");

        byte[] bodyRaw =
            Encoding.UTF8.GetBytes(jsonBody);

        request.uploadHandler =
            new UploadHandlerRaw(bodyRaw);

        request.downloadHandler =
            new DownloadHandlerBuffer();

        request.SetRequestHeader(
            "Content-Type",
            "application/json"
        );

        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            callback?.Invoke(false, request.downloadHandler.text, null);
            yield break;
        }

        JoinGroupResponse response =
            JsonUtility.FromJson<JoinGroupResponse>(
                request.downloadHandler.text
            );

        // memberCount is set to 0 because JoinGroupResponse has no count. A real count would have
        // to come from GetMyGroups.
        GroupDto joinedGroup = new GroupDto
        {
            id = response.groupId,
            name = response.groupName,
            memberCount = 0,
            activeChallengeCount = 0
        };

        callback?.Invoke(true, "", joinedGroup);
    }

    /// <summary>
    /// The callback gets (requests, notOwner). On success it receives the parsed list and false. On
    /// failure it receives null, and notOwner is true only for HTTP 403.
    /// </summary>
    public IEnumerator GetJoinRequests(Guid groupId, Guid ownerPlayerId, Action<JoinRequestListResponse, bool> callback)
    {
        string url =
            "https://www.server.example/api/groups/join-requests?groupId="
            + groupId
            + "&ownerPlayerId="
            + ownerPlayerId;
        Debug.Log("GetJoinRequests çağrıldı");

        Debug.Log($"URL = " + url);
        using UnityWebRequest request =
            UnityWebRequest.Get(url);
        
        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            // A 403 is reported quietly as notOwner. Any other failure, such as a 500 or a network
            // error with responseCode 0, logs a warning and passes false.
            bool notOwner = request.responseCode == 403;
            if (!notOwner)
            {
                Debug.LogWarning(
                    "Katılma istekleri alınamadı: "
                    + request.downloadHandler.text);
            }

            callback?.Invoke(null, notOwner);
            yield break;
        }

        JoinRequestListResponse response =
            JsonUtility.FromJson<JoinRequestListResponse>(
                request.downloadHandler.text);

        callback?.Invoke(response, false);
    }

    /// <summary>
    /// The callback gets (panel, message). On success it receives the parsed panel and an empty
    /// message. On failure it receives null and a readable reason.
    /// </summary>
    public IEnumerator GetMemberPanel(Guid groupId, Guid requestingPlayerId, Action<GroupMemberPanelResponse, string> callback)
    {
        string url = "https://www.server.example/api/groups/member-panel?groupId=" + groupId
                     + "&requestingPlayerId=" + requestingPlayerId;

        using UnityWebRequest request = UnityWebRequest.Get(url);
        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            // Prefers the server's body and strips the surrounding quotes of a JSON-encoded
            // string, so a quoted body "Not a member" becomes Not a member. An empty or blank body
            // falls back to Unity's error text.
            string message = string.IsNullOrWhiteSpace(request.downloadHandler.text)
                ? request.error
                : request.downloadHandler.text.Trim('"');

            Debug.LogWarning("Grup üyeleri alınamadı: " + message);
            callback?.Invoke(null, message);
            yield break;
        }

        GroupMemberPanelResponse response =
            JsonUtility.FromJson<GroupMemberPanelResponse>(request.downloadHandler.text);

        callback?.Invoke(response, string.Empty);
    }

    /// <summary>
    /// Approve and reject share one body shape and differ only in endpoint. On failure the callback
    /// gets the raw response body, untrimmed.
    /// </summary>
    public IEnumerator ApproveJoinRequest(Guid requestId, Guid ownerPlayerId, Action<bool, string> callback)
    {
        const string url =
            "https://www.server.example/api/groups/approve-request";

        string jsonBody = JsonUtility.ToJson(new JoinRequestActionRequest
        {
            requestId = requestId.ToString(),
            ownerPlayerId = ownerPlayerId.ToString()
        });

        using UnityWebRequest request =
            new UnityWebRequest(url, "POST");

        byte[] bodyRaw =
            Encoding.UTF8.GetBytes(jsonBody);

        request.uploadHandler =
            new UploadHandlerRaw(bodyRaw);

        request.downloadHandler =
            new DownloadHandlerBuffer();

        request.SetRequestHeader(
            "Content-Type",
            "application/json");

        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            callback?.Invoke(false, request.downloadHandler.text);
            yield break;
        }

        callback?.Invoke(true, "");
    }

    /// <summary>
    /// Same flow as ApproveJoinRequest, sent to the reject endpoint.
    /// </summary>
    public IEnumerator RejectJoinRequest(Guid requestId, Guid ownerPlayerId, Action<bool, string> callback)
    {
        const string url =
            "https://www.server.example/api/groups/reject-request";

        string jsonBody = JsonUtility.ToJson(new JoinRequestActionRequest
        {
            requestId = requestId.ToString(),
            ownerPlayerId = ownerPlayerId.ToString()
        });

        using UnityWebRequest request =
            new UnityWebRequest(url, "POST");

        byte[] bodyRaw =
            Encoding.UTF8.GetBytes(jsonBody);

        request.uploadHandler =
            new UploadHandlerRaw(bodyRaw);

        request.downloadHandler =
            new DownloadHandlerBuffer();

        request.SetRequestHeader(
            "Content-Type",
            "application/json");

        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            callback?.Invoke(false, request.downloadHandler.text);
            yield break;
        }

        callback?.Invoke(true, "");
    }

    /// <summary>
    /// Unlike the other POSTs, this builds the message before checking the result. The callback
    /// therefore receives a message on success as well as on failure, and its success flag comes
    /// straight from request.result.
    /// </summary>
    public IEnumerator RemoveMember(Guid groupId, Guid ownerPlayerId, Guid memberPlayerId,
        Action<bool, string> callback)
    {
        const string url = "https://www.server.example/api/groups/remove-member";

        RemoveGroupMemberRequest body = new()
        {
            groupId = groupId.ToString(),
            ownerPlayerId = ownerPlayerId.ToString(),
            memberPlayerId = memberPlayerId.ToString()
        };

        using UnityWebRequest request = new(url, "POST");
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        // Reads the token saved under AccountSessionToken in PlayerPrefs and sends an empty header
        // value when the key is absent. The header is set before ServerConfig.AddSession runs.
        request.SetRequestHeader("X-Session-Token", PlayerPrefs.GetString("AccountSessionToken", ""));
        ServerConfig.AddSession(request);

        yield return request.SendWebRequest();

        string message = string.IsNullOrWhiteSpace(request.downloadHandler.text)
            ? request.error
            : request.downloadHandler.text.Trim('"');

        callback?.Invoke(request.result == UnityWebRequest.Result.Success, message);
    }
}

/// <summary>
/// Body for RemoveMember. Field names must match the server's JSON keys because JsonUtility
/// serializes public fields by name.
/// </summary>
[Serializable]
public class RemoveGroupMemberRequest
{
    public string groupId;
    public string ownerPlayerId;
    public string memberPlayerId;
}

[Serializable]
public class JoinRequestListResponse
{
    public JoinRequestDto[] requests;
}

[Serializable]
public class JoinRequestDto
{
    public string requestId;
    public string playerId;
    public string displayName;
    /// <summary>
    /// Kept as the raw server string. Nothing here parses it as a date.
    /// </summary>
    public string createdAt;
}

[Serializable]
public class JoinRequestActionRequest
{
    public string requestId;
    public string ownerPlayerId;
}

/// <summary>
/// Filled by SearchGroup. The group and owner ids stay strings exactly as received.
/// </summary>
[Serializable]
public class SearchGroupResponse
{
    public string groupId;
    public string groupName;

    public string ownerPlayerId;
    public string ownerDisplayName;
}

[Serializable]
public class JoinGroupRequest
{
    public string groupId;
    public string playerId;
}

/// <summary>
/// JoinGroup copies only groupId and groupName from this into the GroupDto it returns.
/// </summary>
[Serializable]
public class JoinGroupResponse
{
    public string groupId;
    public string groupName;

    public string playerId;
    public string displayName;
}

/// <summary>
/// CreateGroup reads only groupId and groupName from this when it builds its GroupDto.
/// </summary>
[Serializable]
public class CreateGroupResponse
{
    public string groupId;
    public string groupName;

    public string ownerPlayerId;
}

[Serializable]
public class CreateGroupRequest
{
    public string ownerPlayerId;
    public string groupName;
}

[Serializable]
public class GroupListResponse
{
    public GroupDto[] groups;
    public int totalNotificationCount;
}

[Serializable]
public class GroupMemberPanelResponse
{
    public bool isOwner;
    public GroupMemberDto[] members;
    /// <summary>
    /// Reuses JoinRequestDto, the same shape that GetJoinRequests returns.
    /// </summary>
    public JoinRequestDto[] requests;
}

[Serializable]
public class GroupMemberDto
{
    public string playerId;
    public string displayName;
    public string role;
    public string joinedAt;
}

/// <summary>
/// Shared by GetMyGroups, which fills it from JSON, and by CreateGroup and JoinGroup, which build
/// it locally. Any count missing from the JSON stays 0.
/// </summary>
[Serializable]
public class GroupDto
{
    public string id;
    public string name;

    public int memberCount;

    public int activeChallengeCount;
    public int activeMatchCount;
    public int pendingApprovalCount;
    public int notificationCount;
}
