/*
 * Records which scene opened settings and later returns there. Open stores the active scene's
 * name, skipping Settings itself so the earlier source survives, then loads Settings.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public static class SettingsNavigationContext
{
    private const string ReturnSceneKey = "SettingsReturnScene";

    public static void Open()
    {
        Scene active = SceneManager.GetActiveScene();
        if(active.IsValid() && active.name != "Settings")
        {
            PlayerPrefs.SetString(ReturnSceneKey, active.name);
            PlayerPrefs.Save();
        }
        SceneManager.LoadScene("Settings");
    }

    public static void ReturnToSource()
    {
        string source = PlayerPrefs.GetString(ReturnSceneKey, "");
        // Deleting the key before loading means a later return without Open falls back to the main
        // menu or GameSelection.
        PlayerPrefs.DeleteKey(ReturnSceneKey);
        PlayerPrefs.Save();
        if (!string.IsNullOrWhiteSpace(source) && source != "Settings" && Application.CanStreamedLevelBeLoaded(source))
        {
            SceneManager.LoadScene(source);
            return;
        }
        string fallback=SelectedGameContext.MainMenuScene;
        SceneManager.LoadScene(Application.CanStreamedLevelBeLoaded(fallback)?fallback:"GameSelection");
    }
}
