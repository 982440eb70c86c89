using System;
using UnityEngine;

/// <summary>
/// Loads the stored online match into the game scene: when the scene opens with a CurrentMatchId, and again
/// after a reconnect, it fetches the match, stores the colour ids and hands it to GameController. Until both
/// players are ready the match has no dice yet and the waiting info is shown; once it runs, the first running load
/// applies the full match info and later loads reconcile the server's turn with the local one.
/// </summary>
public class OnlineMatchLoader : MonoBehaviour
{
    private bool loaded;

    private void Start()
    {
        Load();
    }

    /// <summary>Called by ServerConnection once the hub is back and the match resumed.</summary>
    public void RefreshAfterReconnect()
    {
        Load();
    }

    private void Load()
    {
        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        if (!Guid.TryParse(matchIdText, out Guid matchId))
            return;

        if (MatchApi.Instance == null)
        {
            Debug.LogError("Game sahnesinde MatchApi yok.");
            return;
        }

        StartCoroutine(MatchApi.Instance.GetMatch(matchId, match => Apply(match, matchIdText)));
    }

    private void Apply(OnlineMatchDto match, string requestedMatchId)
    {
        if (match == null)
        {
            Debug.LogError("Online match bilgisi NULL geldi.");
            return;
        }

        // A match left while the request was on its way is not applied.
        GameController game = GameController.Instance;
        if (game == null || PlayerPrefs.GetString("CurrentMatchId", "") != requestedMatchId)
            return;

        PlayerPrefs.SetString("WhitePlayerId", match.whitePlayerId);
        PlayerPrefs.SetString("BlackPlayerId", match.blackPlayerId);
        PlayerPrefs.Save();

        if (!IsRunning(match))
        {
            game.ApplyOnlineWaitingInfo(match);
            // A watcher joins the match's group now, so that it hears the match begin.
            if (game.IsSpectator() && ServerConnection.Instance != null)
                _ = ServerConnection.Instance.JoinCurrentMatchAsSpectatorAsync();
        }
        else if (!loaded)
        {
            loaded = true;
            game.ApplyOnlineMatchInfo(match);
        }
        else
        {
            game.ReconcileOnlineTurn(match);
        }

        // Only the bot path sets the board up; an online board starts from the opening position unless a
        // snapshot has already placed its checkers. It comes after the colour is known, since the board
        // turns for the white player.
        if (BoardSetup.Instance != null &&
            FindFirstObjectByType<Checker>(FindObjectsInactive.Include) == null)
        {
            BoardSetup.Instance.InitializeBoard();
        }
    }

    /// <summary>
    /// The server rolls the opening dice and names the turn player only when both players are ready.
    /// </summary>
    private static bool IsRunning(OnlineMatchDto match)
    {
        return !string.IsNullOrWhiteSpace(match.currentTurnPlayerId) &&
               match.currentDice1 >= 1 && match.currentDice1 <= 6;
    }
}
