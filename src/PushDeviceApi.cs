/*
 * Registers and unregisters this device for push notifications by POSTing JSON to the server.
 * Register fills in the player id and session token from PlayerPrefs, adds the device id from
 * SystemInfo, and reports success, a badge count and active challenge ids. Unregister takes all
 * three identifiers from its caller. Both check for blank fields first and fail without sending
 * anything. Both then go through Send, which runs the request and passes it to a callback.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public static class PushDeviceApi
{
    private const string BaseUrl = "https://www.fennerel.com/api/push-devices/";

    [Serializable]
    private sealed class RegisterPushDeviceRequest
    {
        public string playerId;
        public string sessionToken;
        public string deviceId;
        public string platform;
        public string token;
        public bool notificationsEnabled;
    }

    [Serializable]
    private sealed class UnregisterPushDeviceRequest
    {
        public string playerId;
        public string sessionToken;
        public string deviceId;
    }

    [Serializable]
    private sealed class PushDeviceResponse
    {
        public bool success;
        public int badgeCount;
        public string[] activeChallengeIds;
    }

    public static IEnumerator Register(
        string token,
        bool notificationsEnabled,
        Action<bool, int, string[]> completed)
    {
        var request = new RegisterPushDeviceRequest
        {
            playerId = PlayerPrefs.GetString("PlayerId", string.Empty),
            sessionToken = PlayerPrefs.GetString("AccountSessionToken", string.Empty),
            deviceId = SystemInfo.deviceUniqueIdentifier,
            platform = GetPlatform(),
            token = token,
            notificationsEnabled = notificationsEnabled
        };
        // If any required value is null, empty or whitespace, the callback gets (false, 0, empty
        // array) and nothing is sent.
        if (string.IsNullOrWhiteSpace(request.playerId)
            || string.IsNullOrWhiteSpace(request.sessionToken)
            || string.IsNullOrWhiteSpace(request.deviceId)
            || string.IsNullOrWhiteSpace(request.token))
        {
            completed?.Invoke(false, 0, Array.Empty<string>());
            yield break;
        }

        yield return Send("register", JsonUtility.ToJson(request), web =>
        {
            if (web.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"Bildirim cihazı sunucuya kaydedilemedi: {web.error}");
                completed?.Invoke(false, 0, Array.Empty<string>());
                return;
            }

            var response = JsonUtility.FromJson<PushDeviceResponse>(
                web.downloadHandler.text);
            // A null parse result counts as success with badge 0; otherwise the server's success
            // flag decides. A null id array is replaced with an empty one so callers never receive
            // null.
            completed?.Invoke(response == null || response.success,
                              response != null ? response.badgeCount : 0,
                              response != null && response.activeChallengeIds != null
                                  ? response.activeChallengeIds
                                  : Array.Empty<string>());
        });
    }

    public static IEnumerator Unregister(
        string playerId,
        string sessionToken,
        string deviceId,
        Action<bool> completed = null)
    {
        var request = new UnregisterPushDeviceRequest
        {
            playerId = playerId,
            sessionToken = sessionToken,
            deviceId = deviceId
        };
        if (string.IsNullOrWhiteSpace(request.playerId)
            || string.IsNullOrWhiteSpace(request.sessionToken)
            || string.IsNullOrWhiteSpace(request.deviceId))
        {
            completed?.Invoke(false);
            yield break;
        }

        yield return Send("unregister", JsonUtility.ToJson(request), web =>
        {
            // Only transport success is reported; the response body is not read.
            completed?.Invoke(web.result == UnityWebRequest.Result.Success);
        });
    }

    private static IEnumerator Send(
        string path,
        string json,
        Action<UnityWebRequest> completed)
    {
        // The request is disposed when this coroutine ends, right after completed returns, so
        // callbacks must read everything they need from web synchronously.
        using var web = new UnityWebRequest(BaseUrl + path, UnityWebRequest.kHttpVerbPOST)
        {
            uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)),
            downloadHandler = new DownloadHandlerBuffer()
        };
        web.SetRequestHeader("Content-Type", "application/json");
        // Timeout is in seconds; a request that runs longer ends with a non-success result, which
        // both callers treat as failure.
        web.timeout = 15;

        yield return web.SendWebRequest();
        completed?.Invoke(web);
    }

    private static string GetPlatform()
    {
        return "android";
    }
}
