/// <summary>
/// App-wide ads flag, here off, plus enums for game kinds, checker colors and languages.
/// </summary>
public static class AdsConfig
{
    public static readonly bool Enabled = false;
}

public enum AppGameType
{
    Backgammon,
    King,
    Okey,
    Okey101,
    None
}

public enum CheckerColor
{
    White,
    Black
}

public enum GameLanguage
{
    Turkish,
    English,
}
