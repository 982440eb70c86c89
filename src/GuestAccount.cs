/*
 * Tracks in PlayerPrefs whether the session belongs to a guest account, and carries a return scene
 * and message into the SignUp scene. StoreGuestSession writes the session and marks it as guest.
 * RequireRegisteredAccount sends guests to SignUp after saving where to return. ConsumeReturnScene
 * reads and removes those saved keys. CompleteRegistration and Clear drop guest status.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GuestAccount
{
    private const string GuestKey = "IsGuestAccount";
    private const string ReturnSceneKey = "AccountUpgradeReturnScene";
    private const string RequirementMessageKey = "AccountUpgradeRequirementMessage";

    public static bool IsGuest => PlayerPrefs.GetInt(GuestKey, 0) == 1;

    public static void StoreGuestSession(PlayerAuthResponse response)
    {
        PlayerPrefs.SetString("PlayerId", response.playerId);
        // A guest session has no email, so any email stored earlier is blanked.
        PlayerPrefs.SetString("PlayerEmail", string.Empty);
        PlayerPrefs.SetString("PlayerDisplayName", response.displayName);
        PlayerPrefs.SetString("AccountSessionToken", response.sessionToken);
        PlayerPrefs.SetString("AccountSessionExpiresAt", response.sessionExpiresAt);
        PlayerPrefs.SetInt(GuestKey, 1);
        PlayerPrefs.Save();
    }

    public static void CompleteRegistration()
    {
        PlayerPrefs.SetInt(GuestKey, 0);
        PlayerPrefs.Save();
    }

    public static bool RequireRegisteredAccount(string returnScene)
    {
        return RequireRegisteredAccount(returnScene,
            "Arkadaşlarınla grup oluşturmak, gruba katılmak ve hesabını başka cihazda kullanmak için kayıt ol.");
    }

    public static bool RequireRegisteredAccount(string returnScene, string message)
    {
        // Returns false for registered accounts so the caller can continue. True means the SignUp
        // scene load has started and the caller should stop its own flow.
        if (!IsGuest) return false;
        PlayerPrefs.SetString(ReturnSceneKey, returnScene);
        PlayerPrefs.SetString(RequirementMessageKey, message);
        PlayerPrefs.Save();
        SceneManager.LoadScene("SignUp");
        return true;
    }

    public static string ConsumeReturnScene()
    {
        var returnScene = PlayerPrefs.GetString(ReturnSceneKey, string.Empty);
        // Reading also deletes both handoff keys, so a second call returns an empty string.
        PlayerPrefs.DeleteKey(ReturnSceneKey);
        PlayerPrefs.DeleteKey(RequirementMessageKey);
        PlayerPrefs.Save();
        return returnScene;
    }

    public static string GetRequirementMessage()
    {
        return PlayerPrefs.GetString(RequirementMessageKey, string.Empty);
    }

    /// <summary>
    /// Unlike the other writers, this does not call Save.
    /// </summary>
    public static void Clear()
    {
        PlayerPrefs.DeleteKey(GuestKey);
        PlayerPrefs.DeleteKey(ReturnSceneKey);
        PlayerPrefs.DeleteKey(RequirementMessageKey);
    }
}
