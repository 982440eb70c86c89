/*
 * Stores in PlayerPrefs whether group screens open in management or game mode. A missing key reads
 * as game mode, and both setters save immediately.
 */
using UnityEngine;

public static class GroupNavigationContext
{
    private const string ModeKey = "GroupNavigationMode";
    public const string Management = "Management";
    public const string Game = "Game";

    public static bool IsManagement =>
        PlayerPrefs.GetString(ModeKey, Game) == Management;

    public static void OpenManagement()
    {
        PlayerPrefs.SetString(ModeKey, Management);
        PlayerPrefs.Save();
    }

    public static void OpenForGame()
    {
        PlayerPrefs.SetString(ModeKey, Game);
        PlayerPrefs.Save();
    }
}
