/*
 * Serializable data shapes for responses: mastery data with per-player match counts and win counts
 * between player pairs for a game type, and a list of recently finished matches with each player's
 * score and winner flag.
 */
using System;

[Serializable]
public sealed class MasteryResponse {
    public string gameType;
    public MasteryPlayer[] players;
    public MasteryWin[] wins;
    public string month;
    public string previousChampionName;
}

/// <summary>Son biten maçların sonuçları.</summary>
[Serializable]
public sealed class RecentMatchesResponse {
    public RecentMatch[] matches;
}

[Serializable]
public sealed class RecentMatch {
    /// <summary>
    /// Kept as a string; nothing here parses it.
    /// </summary>
    public string finishedAt;
    public RecentPlayer[] players;
}

[Serializable]
public sealed class RecentPlayer {
    public string playerId;
    public string displayName;
    public int score;
    public bool winner;
}

[Serializable]
public sealed class MasteryPlayer {
    public string playerId;
    public string displayName;
    public int playedMatches;
    public int positiveMatches;
    public int wonMatches;
}

[Serializable]
public sealed class MasteryWin {
    public string winnerPlayerId;
    public string loserPlayerId;
    public int winCount;
}
