using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Invite links for a group: the server makes the link (only the owner may ask), and the text is
/// handed to the share sheet or, where there is none, to the clipboard.
/// </summary>
public static class GroupInviteLinks
{
    private const string InviteLinkUrl = "https://www.server.example/api/groups/invite-link";

    /// <summary>
    /// Asks for the group's invite link; renew asks for a new link in place of the current one.
    /// The callback gets the link, or null and the server's message.
    /// </summary>
    public static IEnumerator CreateLink(string groupId, bool renew, Action<InviteLink, string> callback)
    {
        string jsonBody = JsonUtility.ToJson(new InviteLinkRequest
        {
            groupId = groupId,
            playerId = PlayerPrefs.GetString("PlayerId", ""),
            renew = renew
        });

        using UnityWebRequest request = new UnityWebRequest(InviteLinkUrl, UnityWebRequest.kHttpVerbPOST);
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        ServerConfig.AddSession(request);

        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            string message = request.downloadHandler.text;
            Debug.LogWarning("Davet bağlantısı alınamadı: " + (string.IsNullOrWhiteSpace(message) ? request.error : message));
            callback?.Invoke(null, string.IsNullOrWhiteSpace(message) ? request.error : message.Trim('"'));
            yield break;
        }

        InviteLink link = JsonUtility.FromJson<InviteLink>(request.downloadHandler.text);
        // A reply without a url is no link at all.
        if (link == null || string.IsNullOrWhiteSpace(link.url))
        {
            callback?.Invoke(null, "Davet bağlantısı boş geldi.");
            yield break;
        }

        callback?.Invoke(link, "");
    }

    public static string ShareText(string groupName, string url)
    {
        return "\"" + groupName + "\" grubuna katıl: " + url;
    }

    /// <summary>
    /// Returns true when the text went to a share sheet. This build carries no native share plugin,
    /// so the text is put on the clipboard and false is returned.
    /// </summary>
    public static bool Share(string text)
    {
        GUIUtility.systemCopyBuffer = text;
        return false;
    }

    [Serializable]
    public class InviteLink
    {
        public string groupName;
        public string url;
    }

    [Serializable]
    private class InviteLinkRequest
    {
        public string groupId;
        public string playerId;
        public bool renew;
    }
}
