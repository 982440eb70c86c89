using System;
using System.Globalization;

/// <summary>
/// A match as GET matches/{id} returns it.
/// </summary>
[Serializable]
public class OnlineMatchDto
{
    public string matchId;
    public string gameType;
    public string status;
    public string whitePlayerId;
    public string blackPlayerId;
    public string whiteDisplayName;
    public string blackDisplayName;
    public string currentTurnPlayerId;
    public int whiteHeadToHeadWins;
    public int blackHeadToHeadWins;
    public int headToHeadTotalMatches;
    public int currentDice1;
    public int currentDice2;
    public int turnDurationSeconds;
    public int moveNumber;
    public OnlineMatchParticipantDto[] participants;

    /// <summary>
    /// The turn's start as ISO 8601 text (JsonUtility cannot fill a DateTime).
    /// </summary>
    public string turnStartedAtUtc;

    /// <summary>
    /// The turn's start in UTC; DateTime.MinValue when the server sent none.
    /// </summary>
    public DateTime turnStartedAt =>
        DateTime.TryParse(turnStartedAtUtc, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime value)
            ? value
            : DateTime.MinValue;
}

[Serializable]
public class OnlineMatchParticipantDto
{
    public string playerId;
    public string displayName;
    public int seatIndex;
}
