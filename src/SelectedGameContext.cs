using UnityEngine;

/// <summary>
/// The game the player picked last, and the scenes that belong to it.
/// </summary>
public static class SelectedGameContext
{
    private const string GameKey = "SelectedGameType";

    /// <summary>
    /// An unset key reads as Backgammon.
    /// </summary>
    public static AppGameType Current =>
        AppGameTypeRouting.Parse(PlayerPrefs.GetString(GameKey, AppGameType.Backgammon.ToString()));

    public static void Select(AppGameType game)
    {
        PlayerPrefs.SetString(GameKey, game.ToString());
        // Saved at once so the choice survives a scene load or a restart.
        PlayerPrefs.Save();
    }

    public static string MyGroupsScene => Current == AppGameType.Backgammon ? "MyGroups" : "KingMyGroups";

    public static string GroupLobbyScene =>
        Current == AppGameType.Backgammon ? "GroupLobby" : AppGameTypeRouting.IsOkey(Current) ? "OkeyLobby" : "KingLobby";

    /// <summary>
    /// Okey has no menu scene of its own: its menu is the game selection popup.
    /// </summary>
    public static string MainMenuScene =>
        Current == AppGameType.Backgammon ? "MainMenu" : AppGameTypeRouting.IsOkey(Current) ? "GameSelection" : "KingMainMenu";
}
