/*
 * Builds the server endpoint strings and adds the saved session token, if any, as a header on
 * outgoing web requests.
 */
using UnityEngine;
using UnityEngine.Networking;

public static class ServerConfig
{
    public const string BaseUrl = "https://www.server.example";
    public const string ApiUrl = BaseUrl + "/api/";
    public const string HubUrl = BaseUrl + "/gamehub";

    public static void AddSession(UnityWebRequest request)
    {
        if (request == null)
            return;

        string sessionToken = PlayerPrefs.GetString("AccountSessionToken", string.Empty);
        // A missing or whitespace-only token leaves the request without the header.
        if (!string.IsNullOrWhiteSpace(sessionToken))
            request.SetRequestHeader("X-Session-Token", sessionToken);
    }
}
