using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The root of the group lobby's challenge row prefab: the challenger's name, when the challenge
/// runs out, and one button that cancels one's own challenge or accepts someone else's.
/// </summary>
public class ChallengeRowUI : MonoBehaviour
{
    [SerializeField] private TMP_Text playerNameText;
    [SerializeField] private TMP_Text expiresAtText;
    [SerializeField] private Button actionButton;
    [SerializeField] private TMP_Text actionButtonText;

    /// <summary>
    /// Replaces any earlier listener, so a row set up twice still runs one action per tap.
    /// </summary>
    public void Setup(string playerName, string expiresAt, bool isMine, UnityAction onClick)
    {
        if (playerNameText != null)
        {
            playerNameText.text = isMine ? playerName + "  •  SENİN" : playerName;
        }

        if (expiresAtText != null)
        {
            expiresAtText.text = FormatExpiry(expiresAt);
        }

        if (actionButtonText != null)
        {
            actionButtonText.text = isMine ? "İPTAL ET" : "KABUL ET";
        }

        if (actionButton != null)
        {
            actionButton.onClick.RemoveAllListeners();
            if (onClick != null)
            {
                actionButton.onClick.AddListener(onClick);
            }
        }
    }

    /// <summary>
    /// A time stamp from the server is shown as the local clock time it ends at, for example
    /// "Bitiş 21:45"; any other text is shown as sent.
    /// </summary>
    private static string FormatExpiry(string expiresAt)
    {
        if (string.IsNullOrWhiteSpace(expiresAt))
        {
            return "";
        }

        if (DateTime.TryParse(expiresAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime endsAtUtc))
        {
            return "Bitiş " + endsAtUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        return expiresAt;
    }
}
