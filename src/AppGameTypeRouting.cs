using System;

/// <summary>
/// Reads the game type names the server sends ("Backgammon", "King", "Okey", "Okey101").
/// </summary>
public static class AppGameTypeRouting
{
    public static bool IsOkey(AppGameType game) => game == AppGameType.Okey || game == AppGameType.Okey101;

    public static bool IsOkey(string gameType) => IsOkey(Parse(gameType));

    /// <summary>
    /// Case is ignored; an empty or unknown name reads as Backgammon, the game that existed first.
    /// </summary>
    public static AppGameType Parse(string gameType)
    {
        if (!string.IsNullOrWhiteSpace(gameType)
            && Enum.TryParse(gameType.Trim(), true, out AppGameType game)
            && Enum.IsDefined(typeof(AppGameType), game))
            return game;
        return AppGameType.Backgammon;
    }
}
