/*
 * Adds a lobby overlay that shows a group's monthly standings for one game type and its latest
 * matches. Attach places one stretched container under the root Canvas and stores the game type.
 * Start then builds a corner button and a hidden full-screen panel from code. Each press of the
 * button shows the panel and, unless a load is running, fetches the mastery and recent-matches
 * replies one after the other, for the group id kept in PlayerPrefs. StandingsText and RecentText
 * turn the two replies into plain text blocks.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// The group's mastery certificate for one game in a lobby: a corner button opens a panel with the
/// month's standings (the server counts them from the group's finished matches), the previous
/// month's champion, head-to-head wins and the latest results. Built at runtime under the lobby's
/// Canvas, like GameNightBanner.
/// </summary>
public sealed class MasteryCertificateOverlay : MonoBehaviour
{
    private const string GroupsUrl = "https://www.server.example/api/groups/";

    /// <summary>
    /// Returns null when there is no Canvas or one is already attached under it, so a lobby never
    /// gets two.
    /// </summary>
    public static MasteryCertificateOverlay Attach(Transform host, AppGameType gameType)
    {
        // A host with no Canvas above it falls back to the first Canvas in the scene. The
        // duplicate check includes inactive overlays, so a hidden one still counts.
        var canvas = host != null ? host.GetComponentInParent<Canvas>() : null;
        if (canvas == null) canvas = FindFirstObjectByType<Canvas>();
        if (canvas == null || canvas.GetComponentInChildren<MasteryCertificateOverlay>(true) != null) return null;
        var container = new GameObject("MasteryCertificate", typeof(RectTransform));
        // The container hangs under the root Canvas rather than a nested one, so the overlay's
        // anchors are fractions of the whole canvas.
        container.transform.SetParent(canvas.rootCanvas.transform, false);
        Stretch((RectTransform)container.transform);
        var overlay = container.AddComponent<MasteryCertificateOverlay>();
        // This is set right after AddComponent and before Start runs, so Load builds its query
        // with the chosen game type.
        overlay.gameType = gameType;
        return overlay;
    }

    private AppGameType gameType;
    private GameObject panel;
    private TMP_Text titleText, standingsText, recentText;
    /// <summary>
    /// This is true from the first request until both have finished. Open checks it, so repeated
    /// presses during a load start no second coroutine.
    /// </summary>
    private bool loading;

    private void Start()
    {
        var open = CreateButton("MasteryButton", transform, "USTALIK SERTİFİKASI", new Color(0.42f, 0.3f, 0.1f, 1f));
        var openRect = (RectTransform)open.transform;
        // The button is anchored and pivoted at the bottom-left corner, so the 30,30 offset and
        // the 340x72 size are measured from that corner.
        openRect.anchorMin = openRect.anchorMax = new Vector2(0f, 0f);
        openRect.pivot = new Vector2(0f, 0f);
        openRect.anchoredPosition = new Vector2(30f, 30f);
        openRect.sizeDelta = new Vector2(340f, 72f);
        open.onClick.AddListener(Open);

        // The panel is created after the button, so as a later sibling it draws over the button
        // while open.
        panel = CreateUi("MasteryPanel", transform, typeof(Image));
        Stretch((RectTransform)panel.transform);
        panel.GetComponent<Image>().color = new Color(0.08f, 0.06f, 0.04f, 0.96f);
        titleText = CreateText(panel.transform, "Title", "USTALIK SERTİFİKASI", 36f, new Vector2(0.05f, 0.86f), new Vector2(0.75f, 0.97f));
        standingsText = CreateText(panel.transform, "StandingsText", "", 26f, new Vector2(0.05f, 0.08f), new Vector2(0.55f, 0.84f));
        recentText = CreateText(panel.transform, "RecentMatchesText", "", 24f, new Vector2(0.58f, 0.08f), new Vector2(0.95f, 0.84f));
        var close = CreateButton("CloseButton", panel.transform, "KAPAT", new Color(0.28f, 0.29f, 0.32f, 1f));
        var closeRect = (RectTransform)close.transform;
        closeRect.anchorMin = new Vector2(0.78f, 0.87f);
        closeRect.anchorMax = new Vector2(0.95f, 0.97f);
        closeRect.offsetMin = closeRect.offsetMax = Vector2.zero;
        // Closing only hides the panel; its texts stay until the next Open replaces them.
        close.onClick.AddListener(() => panel.SetActive(false));
        panel.SetActive(false);
    }

    /// <summary>Shows the panel and reads both lists afresh each time it opens.</summary>
    private void Open()
    {
        panel.SetActive(true);
        panel.transform.SetAsLastSibling();
        // The panel is still shown during a running load, and that load fills it when it finishes.
        if (loading) return;
        var groupId = PlayerPrefs.GetString("SelectedGroupId", "");
        // A missing or malformed group id sends no request. Only the standings text reports it,
        // and the recent column keeps its last content.
        if (!Guid.TryParse(groupId, out _))
        {
            standingsText.text = "Grup bilgisi bulunamadı.";
            return;
        }
        standingsText.text = "Yükleniyor...";
        recentText.text = "";
        StartCoroutine(Load(groupId));
    }

    private IEnumerator Load(string groupId)
    {
        loading = true;
        MasteryResponse mastery = null;
        RecentMatchesResponse recent = null;
        // The second request starts only after the first ends, and a failed request leaves its
        // reply null. The game type goes into the query by its enum name.
        yield return Get(GroupsUrl + groupId + "/mastery?gameType=" + gameType, text => mastery = JsonUtility.FromJson<MasteryResponse>(text));
        yield return Get(GroupsUrl + groupId + "/recent-matches?gameType=" + gameType, text => recent = JsonUtility.FromJson<RecentMatchesResponse>(text));
        loading = false;

        // The title shows the month only when the reply has one. A failed standings request shows
        // an error line, and a failed recent request leaves that column empty.
        titleText.text = "USTALIK SERTİFİKASI" + (mastery != null && !string.IsNullOrEmpty(mastery.month) ? "  •  " + mastery.month : "");
        standingsText.text = mastery == null ? "Sıralama şu anda alınamadı." : StandingsText(mastery);
        recentText.text = recent == null ? "" : RecentText(recent);
    }

    private static IEnumerator Get(string url, Action<string> onSuccess)
    {
        using UnityWebRequest request = UnityWebRequest.Get(url);
        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();
        // Only a successful reply reaches the callback. The using block disposes the request when
        // this nested coroutine ends.
        if (request.result == UnityWebRequest.Result.Success) onSuccess(request.downloadHandler.text);
        else Debug.LogWarning("Ustalık bilgisi alınamadı: " + request.error);
    }

    /// <summary>
    /// Most wins first, then most positive matches, then fewer matches played. The leader holds the
    /// certificate; head-to-head wins follow, most first.
    /// </summary>
    private static string StandingsText(MasteryResponse mastery)
    {
        // A player with 3 wins, 2 positive and 6 played ranks above one with 3 wins, 1 positive
        // and 4 played. With wins and positive tied, 4 played ranks above 6. The LINQ ordering is
        // stable, so full ties keep the server's order.
        var players = (mastery.players ?? Array.Empty<MasteryPlayer>())
            .OrderByDescending(p => p.wonMatches)
            .ThenByDescending(p => p.positiveMatches)
            .ThenBy(p => p.playedMatches)
            .ToArray();
        var text = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(mastery.previousChampionName))
            text.AppendLine("Geçen ayın ustası: " + mastery.previousChampionName);
        if (players.Length == 0)
        {
            text.Append("Bu ay henüz biten maç yok.");
            return text.ToString();
        }
        // A leader with zero wins is still listed but is not named master.
        if (players[0].wonMatches > 0)
            text.AppendLine("Ayın ustası: " + players[0].displayName);
        for (int i = 0; i < players.Length; i++)
            text.AppendLine($"{i + 1}. {players[i].displayName}  •  {players[i].wonMatches} galibiyet  •  {players[i].positiveMatches} artı  •  {players[i].playedMatches} maç");

        // Pairs with no wins are dropped before sorting.
        var wins = (mastery.wins ?? Array.Empty<MasteryWin>()).Where(w => w.winCount > 0).OrderByDescending(w => w.winCount).ToArray();
        if (wins.Length > 0) text.AppendLine("Karşılaşmalar:");
        foreach (var win in wins)
            text.AppendLine($"{NameOf(players, win.winnerPlayerId)} > {NameOf(players, win.loserPlayerId)}  •  {win.winCount}");
        // TrimEnd removes the newline that AppendLine leaves after the last line.
        return text.ToString().TrimEnd();
    }

    private static string NameOf(MasteryPlayer[] players, string playerId)
    {
        // Ids are matched without regard to case, and a player missing from the standings shows as
        // "?".
        var player = players.FirstOrDefault(p => string.Equals(p.playerId, playerId, StringComparison.OrdinalIgnoreCase));
        return player != null ? player.displayName : "?";
    }

    /// <summary>One line per match: its day and time, every player's score, the winners starred.</summary>
    private static string RecentText(RecentMatchesResponse recent)
    {
        var matches = recent.matches ?? Array.Empty<RecentMatch>();
        if (matches.Length == 0) return "Son maç yok.";
        var text = new StringBuilder("Son maçlar:\n");
        foreach (var match in matches)
        {
            // finishedAt is read as UTC and shown in device local time as day.month hours:minutes.
            // Text that does not parse drops the time prefix but keeps the line.
            var when = DateTime.TryParse(match.finishedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var finished)
                ? finished.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) + "  "
                : "";
            // Each player reads as an optional star, the name and the score, and the players are
            // joined by a dash separator.
            var players = (match.players ?? Array.Empty<RecentPlayer>())
                .Select(p => (p.winner ? "★" : "") + p.displayName + " " + p.score);
            text.AppendLine(when + string.Join("  —  ", players));
        }
        return text.ToString().TrimEnd();
    }

    private static Button CreateButton(string name, Transform parent, string label, Color color)
    {
        var root = CreateUi(name, parent, typeof(Image), typeof(Button));
        root.GetComponent<Image>().color = color;
        // The label stretches over the whole button and is centred in it.
        var text = CreateText(root.transform, "Text (TMP)", label, 24f, Vector2.zero, Vector2.one);
        text.alignment = TextAlignmentOptions.Center;
        return root.GetComponent<Button>();
    }

    private static TMP_Text CreateText(Transform parent, string name, string value, float size, Vector2 anchorMin, Vector2 anchorMax)
    {
        var text = CreateUi(name, parent, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        UiFont.Apply(text);
        text.text = value;
        text.fontSize = size;
        text.color = new Color(0.94f, 0.91f, 0.82f, 1f);
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;
        // Texts take no pointer events, so they never block the buttons beneath them.
        text.raycastTarget = false;
        text.rectTransform.anchorMin = anchorMin;
        text.rectTransform.anchorMax = anchorMax;
        // Zero offsets make the rect match its anchor box, so the anchors alone set position and
        // size as fractions of the parent.
        text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
        return text;
    }

    private static GameObject CreateUi(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        foreach (var component in components) go.AddComponent(component);
        // Parenting with worldPositionStays false keeps the new RectTransform's local values
        // instead of adjusting them to hold a world position.
        go.transform.SetParent(parent, false);
        return go;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
}
