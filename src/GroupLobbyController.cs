/*
 * Runs a group's Backgammon lobby. It lists the group's open challenges and running matches, lets
 * the player create, cancel or accept challenges, watch a match, and lets a group owner approve or
 * reject join requests. Each load method reads the group and player ids from PlayerPrefs, parses
 * them as Guids, starts a coroutine on an API singleton and rebuilds its row container in the
 * callback. Start runs the three lobby loads once, and a coroutine then repeats them every ten
 * seconds through RefreshLobby. The match callbacks share the known-match sets and flags so that a
 * newly started match involving this player opens once, as a player, and the scene switch happens
 * only once.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Each serialized reference is null-checked before use, so a reference left unassigned in the
/// scene makes the code skip only the part that uses it.
/// </summary>
public class GroupLobbyController : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private TMP_Text groupTitleText;
    [SerializeField] private TMP_Text activeChallengesText;
    [SerializeField] private TMP_Text activeMatchesText;
    /// <summary>
    /// Row containers and their prefabs work in pairs. Each Clear method destroys every child of
    /// its container, so a container should hold only generated rows.
    /// </summary>
    [SerializeField] private Transform challengesContent;
    [SerializeField] private GameObject challengeRowPrefab;
    [SerializeField] private Transform matchesContent;
    [SerializeField] private GameObject matchRowPrefab;
    /// <summary>
    /// Serves as both the pending-request counter and the error line for member actions. Its parent
    /// object is the members panel, which Start hides.
    /// </summary>
    [SerializeField] private TMP_Text groupMembersText;
    [SerializeField] private Transform groupMembersContent;
    [SerializeField] private GameObject groupMemberRowPrefab;

    /// <summary>
    /// Raised on every LoadActiveMatches call. Each callback compares it with the value it
    /// captured, so only the newest response is drawn.
    /// </summary>
    private int activeMatchesRequestVersion;
    /// <summary>
    /// False until the first matches response has been processed. That first response only seeds
    /// knownActiveMatchIds and never auto-opens a match.
    /// </summary>
    private bool initialActiveMatchesLoaded;
    /// <summary>
    /// Match ids drawn in the current rebuild. It is cleared with the rows, so it only removes
    /// duplicates within one response.
    /// </summary>
    private readonly HashSet<string> displayedMatchIds = new HashSet<string>();
    /// <summary>
    /// Every match id seen since this component started. It is never cleared, so a match counts as
    /// new only the first time it appears.
    /// </summary>
    private readonly HashSet<string> knownActiveMatchIds = new HashSet<string>();
    /// <summary>
    /// Set just before switching to the game scene and checked by both match callbacks. Nothing
    /// here sets it back, which stops a second open from a later callback.
    /// </summary>
    private bool openingNewMatch;
    /// <summary>
    /// Becomes true once this player's challenge has been created. Until then, LoadMyActiveMatch
    /// only records the player's current match id.
    /// </summary>
    private bool awaitingCreatedChallengeMatch;
    /// <summary>
    /// The player's active match id as seen before a challenge was created. A different id found
    /// afterwards is taken as the match produced by that challenge.
    /// </summary>
    private string knownOwnActiveMatchId = "";

    /// <summary>
    /// Kept so that OnDestroy can stop the refresh loop.
    /// </summary>
    private Coroutine autoRefreshRoutine;
    private string groupName;

    private void Start()
    {
        // Registers the player with the connection singleton when one exists; without it the lobby
        // still loads.
        if (ServerConnection.Instance != null)
        {
            ServerConnection.Instance.RegisterConnectedPlayer();
        }
        // Falls back to the fixed default when no group name was stored. The value is used for the
        // title and for log text.
        groupName = PlayerPrefs.GetString("SelectedGroupName", "Meclis");
        MasteryCertificateOverlay.Attach(transform, AppGameType.Backgammon);
        GameNightBanner.Attach(transform, AppGameType.Backgammon);

        if (groupTitleText != null)
        {
            groupTitleText.text = groupName;
        }

        // The titles are attached to the panels that own the status texts, so a panel whose status
        // text is unassigned gets no title.
        CreateExternalPanelTitle(activeChallengesText, "AKTİF MEYDAN OKUMALAR");
        CreateExternalPanelTitle(activeMatchesText, "ODADAKİ MAÇLAR");
        ConfigurePanelStatusText(activeChallengesText);
        ConfigurePanelStatusText(activeMatchesText);

        // Both status lines start empty. The callbacks then fill them only with a status message,
        // or leave them empty when rows exist.
        if (activeChallengesText != null)
        {
            activeChallengesText.text = "";
        }

        if (activeMatchesText != null)
        {
            activeMatchesText.text = "";
        }

        // Hides the whole members panel, not just the text. LoadGroupMembers can fill it later.
        if (groupMembersText != null &&
            groupMembersText.transform.parent != null)
        {
            groupMembersText.transform.parent.gameObject.SetActive(false);
        }

        // The first LoadActiveMatches call seeds the known-match set, which later refreshes
        // compare against.
        LoadActiveChallenges();
        LoadActiveMatches();
        LoadMyActiveMatch();

        // The loop waits ten seconds before its first refresh, because the loads above have
        // already run.
        autoRefreshRoutine = StartCoroutine(AutoRefreshLobby());
    }
    /// <summary>
    /// Stretches the status text inside its panel. Anchors 0.08 to 0.92 across and 0.1 to 0.84 up
    /// leave margins plus room above for the external title. With auto-sizing from 14 to 28 and
    /// ellipsis overflow, a long message shrinks and then gets cut off. Texts whose parent is not a
    /// RectTransform are left unchanged.
    /// </summary>
    private static void ConfigurePanelStatusText(TMP_Text text)
    {
        if (text == null || !(text.transform.parent is RectTransform))
        {
            return;
        }

        var rectTransform = text.rectTransform;
        rectTransform.anchorMin = new Vector2(0.08f, 0.1f);
        rectTransform.anchorMax = new Vector2(0.92f, 0.84f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.anchoredPosition = Vector2.zero;
        rectTransform.sizeDelta = Vector2.zero;

        text.enableAutoSizing = true;
        text.fontSizeMin = 14f;
        text.fontSizeMax = 28f;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
    }


    /// <summary>
    /// Places a bold, centered heading just above the panel that holds contentText. It reuses a
    /// child named ExternalTitle if one exists, so calling it again restyles the heading instead of
    /// adding another one.
    /// </summary>
    private static void CreateExternalPanelTitle(TMP_Text contentText, string title)
    {
        if (contentText == null || contentText.transform.parent == null)
        {
            return;
        }

        var parent = contentText.transform.parent;
        var objectName = "ExternalTitle";
        // Only a direct child of the panel is found here, not a deeper descendant.
        var titleTransform = parent.Find(objectName);
        TMP_Text titleText;

        if (titleTransform != null)
        {
            titleText = titleTransform.GetComponent<TMP_Text>();
        }
        else
        {
            var titleObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI)
            );

            titleObject.transform.SetParent(parent, false);
            titleText = titleObject.GetComponent<TMP_Text>();
        }

        // Covers an existing ExternalTitle child that has no TMP_Text; it is left untouched.
        if (titleText == null)
        {
            return;
        }

        var titleRect = titleText.rectTransform;
        // Anchored to the top edge with a bottom pivot, so the title's bottom sits 8 units above
        // the panel. It is 42 units tall and spans the middle 88 percent of the panel's width.
        titleRect.anchorMin = new Vector2(0.06f, 1f);
        titleRect.anchorMax = new Vector2(0.94f, 1f);
        titleRect.pivot = new Vector2(0.5f, 0f);
        titleRect.anchoredPosition = new Vector2(0f, 8f);
        titleRect.sizeDelta = new Vector2(0f, 42f);

        titleText.text = title;
        // Copies the content text's font so the heading matches the panel.
        titleText.font = contentText.font;
        titleText.fontSize = 25f;
        titleText.fontStyle = FontStyles.Bold;
        titleText.enableAutoSizing = true;
        titleText.fontSizeMin = 17f;
        titleText.fontSizeMax = 25f;
        titleText.alignment = TextAlignmentOptions.Center;
        titleText.color = new Color(0.98f, 0.96f, 0.88f, 1f);
        titleText.raycastTarget = false;
        titleText.outlineColor = new Color32(22, 12, 7, 210);
        titleText.outlineWidth = 0.16f;
        // Moved last so it draws over the panel's other children.
        titleText.transform.SetAsLastSibling();
    }


    /// <summary>
    /// Runs until it is stopped in OnDestroy or the object is destroyed. Each pass waits ten
    /// seconds and then reloads all three lobby parts.
    /// </summary>
    private IEnumerator AutoRefreshLobby()
    {
        while (true)
        {
            yield return new WaitForSeconds(10f);            RefreshLobby();
        }
    }

    /// <summary>
    /// Public so a button can force an immediate reload. It runs the same three loads as the timer,
    /// and calling it does not reset the ten-second wait.
    /// </summary>
    public void RefreshLobby()
    {
        LoadActiveChallenges();
        LoadActiveMatches();
        LoadMyActiveMatch();
    }

    /// <summary>
    /// Checks whether this player already has an active match in the group, and opens it only when
    /// a challenge of theirs has just been created and the match id differs from the one recorded
    /// earlier.
    /// </summary>
    private void LoadMyActiveMatch()
    {
        if (openingNewMatch || MatchApi.Instance == null)
        {
            return;
        }

        string playerIdText = PlayerPrefs.GetString("PlayerId", "");
        string groupIdText = PlayerPrefs.GetString("SelectedGroupId", "");

        if (!Guid.TryParse(playerIdText, out Guid playerId) ||
            !Guid.TryParse(groupIdText, out Guid groupId))
        {
            return;
        }

        StartCoroutine(
            MatchApi.Instance.GetActivePlayerMatch(
                playerId,
                groupId,
                match =>
                {
                    // Does nothing if the player has no active match, or if a match is already
                    // being opened.
                    if (match == null || openingNewMatch)
                    {
                        return;
                    }

                    // Before any challenge is created, this only records the current match id, so
                    // an older match never triggers an auto-open.
                    if (!awaitingCreatedChallengeMatch)
                    {
                        knownOwnActiveMatchId = match.matchId;
                        return;
                    }

                    // The match is the same one recorded before the challenge, so it is not the
                    // new one.
                    if (match.matchId == knownOwnActiveMatchId)
                    {
                        return;
                    }

                    // Both this path and LoadActiveMatches can reach OpenMatchAsPlayer. The
                    // openingNewMatch flag keeps a second call from loading the scene again.
                    OpenMatchAsPlayer(match);
                }
            )
        );
    }

    /// <summary>
    /// Stops the refresh loop explicitly when the lobby object is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (autoRefreshRoutine != null)
        {
            StopCoroutine(autoRefreshRoutine);
        }
    }

    /// <summary>
    /// Fetches the member panel for the current group and player, and rebuilds the member rows. For
    /// an owner, pending join requests are listed above the members.
    /// </summary>
    public void LoadGroupMembers()
    {
        string groupIdText = PlayerPrefs.GetString("SelectedGroupId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");

        if (!Guid.TryParse(groupIdText, out Guid groupId) ||
            !Guid.TryParse(playerIdText, out Guid playerId) ||
            GroupApi.Instance == null)
        {
            return;
        }

        StartCoroutine(
            GroupApi.Instance.GetMemberPanel(
                groupId,
                playerId,
                (response, error) =>
                {
                    // Old rows are cleared first, so a failed request leaves an empty list with
                    // only the message.
                    ClearGroupMemberRows();

                    if (response == null)
                    {
                        if (groupMembersText != null)
                        {
                            groupMembersText.text = "Şu anda alınamadı.";
                        }

                        return;
                    }

                    // Missing arrays are treated as empty, so the loops below run zero times
                    // instead of failing.
                    var requests = response.requests ?? Array.Empty<JoinRequestDto>();
                    var members = response.members ?? Array.Empty<GroupMemberDto>();

                    if (groupMembersText != null)
                    {
                        // Only an owner sees a count. For example, an owner with 3 pending
                        // requests sees "3 BEKLEYEN İSTEK"; a non-owner, or an owner with none,
                        // sees an empty line.
                        groupMembersText.text =
                            response.isOwner && requests.Length > 0
                                ? requests.Length + " BEKLEYEN İSTEK"
                                : "";
                    }

                    if (response.isOwner)
                    {
                        foreach (var request in requests)
                        {
                            AddJoinRequestRow(request);
                        }
                    }

                    foreach (var member in members)
                    {
                        AddGroupMemberRow(member);
                    }
                }
            )
        );
    }

    /// <summary>
    /// Destroys every child of the members container. Destroy is deferred to the end of the frame,
    /// so the old rows remain children until then.
    /// </summary>
    private void ClearGroupMemberRows()
    {
        if (groupMembersContent == null)
        {
            return;
        }

        for (int i = groupMembersContent.childCount - 1; i >= 0; i--)
        {
            Destroy(groupMembersContent.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Builds a request row from the shared member-row prefab. It finds its parts by child name:
    /// PlayerNameText, ApproveButton and RejectButton. Parts with other names keep their prefab
    /// content.
    /// </summary>
    private void AddJoinRequestRow(JoinRequestDto request)
    {
        if (groupMembersContent == null || groupMemberRowPrefab == null)
        {
            return;
        }

        GameObject row = Instantiate(
            groupMemberRowPrefab,
            groupMembersContent
        );

        // Includes inactive children, so named parts that are disabled in the prefab are still
        // filled.
        var texts = row.GetComponentsInChildren<TMP_Text>(true);

        foreach (var text in texts)
        {
            if (text.name == "PlayerNameText")
            {
                text.text = request.displayName + "  •  KATILMA İSTEĞİ";
            }
        }

        var buttons = row.GetComponentsInChildren<UnityEngine.UI.Button>(true);

        foreach (var button in buttons)
        {
            if (button.name == "ApproveButton")
            {
                // Clears runtime listeners before adding the request's own handler, so a click
                // triggers only this request's action.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() =>
                {
                    ApproveJoinRequest(request.requestId);
                });
            }

            if (button.name == "RejectButton")
            {
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() =>
                {
                    RejectJoinRequest(request.requestId);
                });
            }
        }
    }

    /// <summary>
    /// Uses the same prefab as request rows but turns it into a plain name row. Every button is
    /// hidden, and the name text is re-laid out to fill the row.
    /// </summary>
    private void AddGroupMemberRow(GroupMemberDto member)
    {
        if (groupMembersContent == null || groupMemberRowPrefab == null)
        {
            return;
        }

        GameObject row = Instantiate(
            groupMemberRowPrefab,
            groupMembersContent
        );

        TMP_Text nameText = null;
        var texts = row.GetComponentsInChildren<TMP_Text>(true);

        foreach (var text in texts)
        {
            if (text.name == "PlayerNameText")
            {
                nameText = text;
                // Role matching ignores case, so "owner" and "OWNER" also get the owner suffix.
                bool isOwner = string.Equals(
                    member.role,
                    "Owner",
                    StringComparison.OrdinalIgnoreCase
                );

                text.text =
                    isOwner
                        ? member.displayName + "  •  GRUP SAHİBİ"
                        : member.displayName;
            }
        }

        var buttons = row.GetComponentsInChildren<UnityEngine.UI.Button>(true);

        // Hides every button in the row, including the approve and reject buttons that request
        // rows use.
        foreach (var button in buttons)
        {
            button.gameObject.SetActive(false);
        }

        if (nameText != null)
        {
            // Stretches the name across the row with 20-unit margins. With the anchors spanning 0
            // to 1 and a left pivot, an x position of 20 and a width delta of -40 give a text box
            // from 20 to the row width minus 20. It is 50 units tall and vertically centered.
            RectTransform nameRect = nameText.rectTransform;
            nameRect.anchorMin = new Vector2(0f, 0.5f);
            nameRect.anchorMax = new Vector2(1f, 0.5f);
            nameRect.pivot = new Vector2(0f, 0.5f);
            nameRect.anchoredPosition = new Vector2(20f, 0f);
            nameRect.sizeDelta = new Vector2(-40f, 50f);
            nameText.alignment = TextAlignmentOptions.MidlineLeft;
        }
    }

    /// <summary>
    /// Sends an approval for the request as the current player. Both ids must parse as Guids,
    /// otherwise nothing is sent.
    /// </summary>
    private void ApproveJoinRequest(string requestIdText)
    {
        string adminPlayerIdText =
            PlayerPrefs.GetString("PlayerId", "");

        if (!Guid.TryParse(requestIdText, out Guid requestId))
        {
            return;
        }

        if (!Guid.TryParse(adminPlayerIdText, out Guid adminPlayerId))
        {
            return;
        }

        StartCoroutine(
            GroupApi.Instance.ApproveJoinRequest(
                requestId,
                adminPlayerId,
                (success, message) =>
                {
                    // On failure, the returned message replaces the members status line and no
                    // reload happens.
                    if (!success)
                    {
                        if (groupMembersText != null)
                        {
                            groupMembersText.text = message;
                        }

                        return;
                    }

                    // A new member can change the challenges and matches lists as well, so all
                    // three lists are reloaded.
                    LoadGroupMembers();
                    LoadActiveChallenges();
                    LoadActiveMatches();
                }
            )
        );
    }

    /// <summary>
    /// Sends a rejection for the request. It uses the same Guid checks as approval.
    /// </summary>
    private void RejectJoinRequest(string requestIdText)
    {
        string adminPlayerIdText =
            PlayerPrefs.GetString("PlayerId", "");

        if (!Guid.TryParse(requestIdText, out Guid requestId))
        {
            return;
        }

        if (!Guid.TryParse(adminPlayerIdText, out Guid adminPlayerId))
        {
            return;
        }

        StartCoroutine(
            GroupApi.Instance.RejectJoinRequest(
                requestId,
                adminPlayerId,
                (success, message) =>
                {
                    if (!success)
                    {
                        if (groupMembersText != null)
                        {
                            groupMembersText.text = message;
                        }

                        return;
                    }

                    // A rejection only affects the member panel, so only that list is reloaded.
                    LoadGroupMembers();
                }
            )
        );
    }

    /// <summary>
    /// Rebuilds the challenge list for the selected group, showing only Backgammon challenges. It
    /// runs without a player id; the per-row ownership check happens in AddChallengeRow.
    /// </summary>
    public void LoadActiveChallenges()
    {
        string groupIdText = PlayerPrefs.GetString("SelectedGroupId", "");

        if (!Guid.TryParse(groupIdText, out Guid groupId))
        {
            return;
        }

        if (ChallengeApi.Instance == null)
        {
            return;
        }

        StartCoroutine(
            ChallengeApi.Instance.GetActiveGroupChallenges(
                groupId,
                response =>
                {
                    // Rows are cleared before the null check, so a failed request leaves the list
                    // empty with a status message.
                    ClearChallengeRows();

                    if (response == null ||
                        response.challenges == null)
                    {
                        if (activeChallengesText != null)
                        {
                            activeChallengesText.text =
                                "Aktif meydan okuma yok.";
                        }

                        return;
                    }
                    int backgammonChallengeCount = 0;
                    foreach (var challenge in response.challenges)
                    {
                        // Only challenges whose gameType equals "Backgammon", ignoring case, are
                        // shown. A challenge with a null or empty gameType is skipped here, unlike
                        // matches in LoadActiveMatches.
                        if (!string.Equals(challenge.gameType, AppGameType.Backgammon.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        AddChallengeRow(
                            challenge.challengeId,
                            challenge.createdByPlayerId,
                            challenge.createdByDisplayName,
                            challenge.expiresAt
                        );
                        backgammonChallengeCount++;
                    }
                    // The "no challenge" message appears only when nothing was shown. An empty
                    // array and an array of other game types give the same text.
                    if (activeChallengesText != null)
                    {
                        activeChallengesText.text =
                            backgammonChallengeCount == 0
                                ? "Aktif Tavla meydan okuması yok."
                                : "";
                    }
                }
            )
        );
    }

    /// <summary>
    /// Destroys every existing challenge row before a rebuild.
    /// </summary>
    private void ClearChallengeRows()
    {
        if (challengesContent == null)
        {
            return;
        }

        for (int i = challengesContent.childCount - 1; i >= 0; i--)
        {
            Destroy(challengesContent.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Adds one challenge row and wires its single action. On the player's own challenge the action
    /// cancels it; on anyone else's it accepts the challenge and enters the match.
    /// </summary>
    private void AddChallengeRow(
        string challengeId,
        string createdByPlayerId,
        string playerName,
        string expiresAt)
    {
        if (challengesContent == null || challengeRowPrefab == null)
        {
            return;
        }

        GameObject row = Instantiate(challengeRowPrefab, challengesContent);
        ChallengeRowUI rowUI = row.GetComponent<ChallengeRowUI>();

        // The row prefab must carry ChallengeRowUI. Without it, the new row is destroyed at once
        // and only an error is logged.
        if (rowUI == null)
        {
            Debug.LogError("ChallengeRowPrefab üzerinde ChallengeRowUI yok.");
            Destroy(row);
            return;
        }

        // Ownership is an exact, case-sensitive comparison between the stored player id and
        // createdByPlayerId.
        string myPlayerIdText = PlayerPrefs.GetString("PlayerId", "");
        bool isMyChallenge = myPlayerIdText == createdByPlayerId;

        // The callback captures the row's values as they were when the row was built. A later
        // refresh replaces the row instead of changing them.
        rowUI.Setup(
            playerName,
            expiresAt,
            isMyChallenge,
            () =>
            {
                if (ChallengeApi.Instance == null)
                {
                    return;
                }

                if (!Guid.TryParse(challengeId, out Guid challengeGuid))
                {
                    return;
                }

                if (!Guid.TryParse(myPlayerIdText, out Guid myPlayerId))
                {
                    return;
                }

                // The isMyChallenge value captured at build time decides whether the click cancels
                // or accepts.
                if (isMyChallenge)
                {
                    StartCoroutine(
                        ChallengeApi.Instance.CancelGroupChallenge(
                            challengeGuid,
                            myPlayerId,
                            success =>
                            {
                                // The list is reloaded whether or not the cancel succeeded; a
                                // failure also logs a warning.
                                LoadActiveChallenges();

                                if (!success)
                                {
                                    Debug.LogWarning(
                                        "Meydan okuma iptal edilemedi."
                                    );
                                }
                            }
                        )
                    );
                }
                else
                {
                    // Accepting leads into an online match, so it is refused, and an error shown,
                    // while player registration is blocked.
                    if (!CanControlOnlineMatch())
                    {
                        return;
                    }

                    StartCoroutine(
                        ChallengeApi.Instance.AcceptGroupChallenge(
                            challengeGuid,
                            myPlayerId,
                            (success, matchId) =>
                            {
                                // A failed accept only refreshes the list, since the challenge may
                                // already be taken or expired.
                                if (!success)
                                {
                                    LoadActiveChallenges();
                                    return;
                                }

                                Debug.Log(
                                    playerName +
                                    " meydan okuması kabul edildi."
                                );

                                // Only the match id is stored on this path. IsRandomMatch is set
                                // to 0 before the game scene loads.
                                PlayerPrefs.SetString("CurrentMatchId", matchId);
                                PlayerPrefs.SetInt("IsRandomMatch", 0);
                                PlayerPrefs.Save();

                                SceneManager.LoadScene("BackgammonGame");
                            }
                        )
                    );
                }
            }
        );
    }

    /// <summary>
    /// Public entry for the challenge button. It only opens the duration picker; the challenge is
    /// created after a duration is chosen.
    /// </summary>
    public void ChallengeGroup()
    {
        ShowChallengeDurationPopup();
    }

    /// <summary>
    /// The open picker's root object, or null when the picker is closed.
    /// </summary>
    private GameObject challengeDurationPopup;

    /// <summary>
    /// Builds a modal duration picker in code on the first Canvas found. It copies its look from
    /// the scene object named ChallengeButton, so the picker is not created if either is missing.
    /// </summary>
    private void ShowChallengeDurationPopup()
    {
        // Only one picker can be open at a time.
        if (challengeDurationPopup != null)
        {
            return;
        }

        Canvas canvas = FindFirstObjectByType<Canvas>();
        GameObject challengeButtonObject = GameObject.Find("ChallengeButton");

        if (canvas == null || challengeButtonObject == null)
        {
            Debug.LogError("Meydan okuma süre penceresi oluşturulamadı.");
            return;
        }

        // The button's image, transition and font are copied so the new buttons match the existing
        // challenge button.
        Button templateButton = challengeButtonObject.GetComponent<Button>();
        Image templateImage = challengeButtonObject.GetComponent<Image>();
        TMP_Text templateText = challengeButtonObject.GetComponentInChildren<TMP_Text>(true);

        // The full-screen dimmed overlay is itself a Button, so a click outside the panel closes
        // the picker.
        challengeDurationPopup = new GameObject(
            "ChallengeDurationPopup",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(Button)
        );

        challengeDurationPopup.transform.SetParent(canvas.transform, false);

        RectTransform overlayRect =
            challengeDurationPopup.GetComponent<RectTransform>();

        overlayRect.anchorMin = Vector2.zero;
        overlayRect.anchorMax = Vector2.one;
        overlayRect.offsetMin = Vector2.zero;
        overlayRect.offsetMax = Vector2.zero;

        challengeDurationPopup.GetComponent<Image>().color =
            new Color(0f, 0f, 0f, 0.72f);

        Button overlayButton =
            challengeDurationPopup.GetComponent<Button>();

        // Transition is set to None so the overlay does not tint when clicked.
        overlayButton.transition = Selectable.Transition.None;
        overlayButton.onClick.AddListener(HideChallengeDurationPopup);

        // The panel also carries a Button with no listener. It takes clicks inside the panel, so
        // they do not reach the overlay and close the picker.
        GameObject panelObject = new GameObject(
            "DurationPanel",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(Button),
            typeof(VerticalLayoutGroup),
            typeof(ContentSizeFitter)
        );

        panelObject.transform.SetParent(challengeDurationPopup.transform, false);

        RectTransform panelRect =
            panelObject.GetComponent<RectTransform>();

        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.anchoredPosition = Vector2.zero;
        // The width is fixed at 620. The height starts at zero and is set by the ContentSizeFitter
        // from the children's preferred heights.
        panelRect.sizeDelta = new Vector2(620f, 0f);

        panelObject.GetComponent<Image>().color =
            new Color(0.12f, 0.08f, 0.04f, 0.98f);

        panelObject.GetComponent<Button>().transition =
            Selectable.Transition.None;

        VerticalLayoutGroup panelLayout =
            panelObject.GetComponent<VerticalLayoutGroup>();

        // Inner padding is 55 left and right and 45 top and bottom, with 18 between children.
        // Children are stretched to the panel's inner width.
        panelLayout.padding = new RectOffset(55, 55, 45, 45);
        panelLayout.spacing = 18f;
        panelLayout.childAlignment = TextAnchor.MiddleCenter;
        panelLayout.childControlWidth = true;
        panelLayout.childControlHeight = true;
        panelLayout.childForceExpandWidth = true;
        panelLayout.childForceExpandHeight = false;

        ContentSizeFitter panelFitter =
            panelObject.GetComponent<ContentSizeFitter>();

        panelFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        panelFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Children are laid out in creation order: the title, then one button per duration, then
        // the description text at the bottom.
        CreateDurationTitle(panelObject.transform, templateText);

        // The offered durations in minutes. Each one becomes a button labelled with its value.
        int[] availableMinutes = { 15, 30, 45, 60 };

        foreach (int minutes in availableMinutes)
        {
            CreateDurationButton(
                panelObject.transform,
                minutes,
                templateButton,
                templateImage,
                templateText
            );
        }

        CreateDurationDescription(panelObject.transform, templateText);

        // Moved last in the canvas so it draws above the rest of the UI.
        challengeDurationPopup.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Adds the question text under the duration buttons, laid out at 500 by 65 units.
    /// </summary>
    private void CreateDurationDescription(
        Transform parent,
        TMP_Text templateText)
    {
        GameObject descriptionObject = new GameObject(
            "DurationDescription",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(TextMeshProUGUI),
            typeof(LayoutElement)
        );

        descriptionObject.transform.SetParent(parent, false);

        TextMeshProUGUI descriptionText =
            descriptionObject.GetComponent<TextMeshProUGUI>();

        descriptionText.text =
            "Meydan Okumanız Kaç Dakika Aktif Kalsın?";

        descriptionText.alignment = TextAlignmentOptions.Center;
        descriptionText.fontSize = 28f;
        descriptionText.color = Color.white;
        descriptionText.textWrappingMode = TextWrappingModes.Normal;
        descriptionText.raycastTarget = false;

        // Prefers the Roboto Bold font and falls back to the template text's font. If both are
        // null, the text keeps its default font.
        if (UiFont.RobotoBold != null)
        {
            descriptionText.font = UiFont.RobotoBold;
        }
        else if (templateText != null)
        {
            descriptionText.font = templateText.font;
        }

        LayoutElement layout =
            descriptionObject.GetComponent<LayoutElement>();

        layout.preferredWidth = 500f;
        layout.preferredHeight = 65f;
    }

    /// <summary>
    /// Adds the picker's heading with a preferred height of 80 units. Its font is set through
    /// UiFont.Apply.
    /// </summary>
    private void CreateDurationTitle(
        Transform parent,
        TMP_Text templateText)
    {
        GameObject titleObject = new GameObject(
            "DurationTitle",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(TextMeshProUGUI),
            typeof(LayoutElement)
        );

        titleObject.transform.SetParent(parent, false);

        TextMeshProUGUI titleText =
            titleObject.GetComponent<TextMeshProUGUI>();

        titleText.text = "MEYDAN OKUMA SÜRESİ";
        titleText.alignment = TextAlignmentOptions.Center;
        titleText.fontSize = 38f;
        titleText.color = Color.white;
        titleText.raycastTarget = false;

        UiFont.Apply(titleText);

        LayoutElement layout =
            titleObject.GetComponent<LayoutElement>();

        layout.preferredHeight = 80f;
    }

    /// <summary>
    /// Builds one duration button styled from the template. Clicking it closes the picker and then
    /// requests a challenge with that many minutes.
    /// </summary>
    private void CreateDurationButton(
        Transform parent,
        int minutes,
        Button templateButton,
        Image templateImage,
        TMP_Text templateText)
    {
        GameObject buttonObject =
            new GameObject(
                "Duration" + minutes + "Button",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Button),
                typeof(LayoutElement)
            );

        buttonObject.transform.SetParent(parent, false);

        Image image = buttonObject.GetComponent<Image>();

        // Without a template image, the button keeps a default Image.
        if (templateImage != null)
        {
            image.sprite = templateImage.sprite;
            image.type = templateImage.type;
            image.color = templateImage.color;
            image.preserveAspect = templateImage.preserveAspect;
        }

        Button button = buttonObject.GetComponent<Button>();

        if (templateButton != null)
        {
            button.transition = templateButton.transition;
            button.colors = templateButton.colors;
            button.spriteState = templateButton.spriteState;
        }

        // Set explicitly so the button's state colors apply to its own image.
        button.targetGraphic = image;

        // Each button's lambda captures its own minutes value, so the 30-minute button always
        // sends 30.
        button.onClick.AddListener(() =>
        {
            HideChallengeDurationPopup();
            CreateChallengeWithDuration(minutes);
        });

        LayoutElement buttonLayout =
            buttonObject.GetComponent<LayoutElement>();

        buttonLayout.preferredWidth = 500f;
        buttonLayout.preferredHeight = 90f;

        // The label is stretched over the whole button so the centered text stays centered.
        GameObject textObject = new GameObject(
            "Text (TMP)",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(TextMeshProUGUI)
        );

        textObject.transform.SetParent(buttonObject.transform, false);

        RectTransform textRect =
            textObject.GetComponent<RectTransform>();

        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        TextMeshProUGUI text =
            textObject.GetComponent<TextMeshProUGUI>();

        text.text = minutes + " DAKİKA";
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = 34f;
        text.color = Color.white;
        text.raycastTarget = false;

        UiFont.Apply(text);
    }

    /// <summary>
    /// Closes the picker if it is open and clears the reference so it can be opened again.
    /// </summary>
    private void HideChallengeDurationPopup()
    {
        if (challengeDurationPopup == null)
        {
            return;
        }

        Destroy(challengeDurationPopup);
        challengeDurationPopup = null;
    }

    /// <summary>
    /// Asks the server for a Backgammon challenge in the selected group that stays active for the
    /// chosen number of minutes. The group and player ids must both parse as Guids.
    /// </summary>
    private void CreateChallengeWithDuration(int validMinutes)
    {
        string groupIdText =
            PlayerPrefs.GetString("SelectedGroupId", "");

        string playerIdText =
            PlayerPrefs.GetString("PlayerId", "");

        if (!Guid.TryParse(groupIdText, out Guid groupId))
        {
            return;
        }

        if (!Guid.TryParse(playerIdText, out Guid playerId))
        {
            return;
        }

        if (ChallengeApi.Instance == null)
        {
            return;
        }

        StartCoroutine(
            ChallengeApi.Instance.CreateGroupChallenge(
                groupId,
                playerId,
                validMinutes,
                (success, message) =>
                {
                    // On failure, the server message is shown in the challenges panel, and the
                    // list is reloaded.
                    if (!success)
                    {
                        Debug.LogWarning(message);

                        if (activeChallengesText != null)
                        {
                            activeChallengesText.text = message;
                        }

                        LoadActiveChallenges();
                        return;
                    }

                    Debug.Log(
                        groupName + " grubuna " +
                        validMinutes + " dakikalık meydan okuma gönderildi."
                    );

                    // From here on, LoadMyActiveMatch opens any active match whose id differs from
                    // knownOwnActiveMatchId. This is how accepting this challenge moves the
                    // creator into the game.
                    awaitingCreatedChallengeMatch = true;
                    if (activeChallengesText != null)
                    {
                        activeChallengesText.text = "";
                    }
                    LoadActiveChallenges();
                },
                AppGameType.Backgammon
            )
        );
    }

    /// <summary>
    /// Rebuilds the list of running matches for the group and detects new matches involving this
    /// player. When one is found after the first load, the player is taken into it.
    /// </summary>
    public void LoadActiveMatches()
    {
        Debug.Log("LoadActiveMatches çalıştı.");

        string groupIdText = PlayerPrefs.GetString("SelectedGroupId", "");

        if (!Guid.TryParse(groupIdText, out Guid groupId))
        {
            Debug.LogError("Match listesi için SelectedGroupId yok: " + groupIdText);
            return;
        }

        if (MatchApi.Instance == null)
        {
            Debug.LogError("Sahnede MatchApi yok.");
            return;
        }
        // Example: two refreshes start with versions 1 and 2. If the response for version 1
        // arrives late, 1 no longer equals the stored 2, so it is dropped and cannot overwrite the
        // newer list.
        int requestVersion = ++activeMatchesRequestVersion;

        StartCoroutine(
            MatchApi.Instance.GetActiveGroupMatches(
                groupId,
                response =>
                {
                    if (requestVersion != activeMatchesRequestVersion)
                    {
                        Debug.Log("Eski aktif maç cevabı dikkate alınmadı.");
                        return;
                    }

                    Debug.Log("Aktif maç cevabı geldi.");
                    // Rows are cleared before the null checks, so a null response leaves the list
                    // empty.
                    ClearMatchRows();

                    if (response == null)
                    {
                        Debug.LogError("Match response NULL.");
                        return;
                    }

                    if (response.matches == null)
                    {
                        Debug.LogError("response.matches NULL.");
                        return;
                    }

                    Debug.Log(
                        "Aktif maç sayısı: " +
                        response.matches.Length
                    );

                    string myPlayerIdText =
                        PlayerPrefs.GetString("PlayerId", "");

                    MatchLobbyDto newlyCreatedChallengeMatch = null;

                    foreach (var match in response.matches)
                    {
                        // A match with a blank gameType is still shown as Backgammon. Only a
                        // non-blank gameType other than Backgammon is skipped.
                        if (!string.IsNullOrWhiteSpace(match.gameType) &&
                            !string.Equals(match.gameType, AppGameType.Backgammon.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // HashSet.Add returns true only the first time an id is seen, which marks
                        // the match as new since the last refresh.
                        bool isNewMatch =
                            knownActiveMatchIds.Add(match.matchId);

                        // A match counts as this player's new match only after the first load,
                        // only when its id is new, and only when this player is white or black. If
                        // several qualify, the last one in the response is kept.
                        if (initialActiveMatchesLoaded && isNewMatch &&
                            (match.whitePlayerId == myPlayerIdText ||
                             match.blackPlayerId == myPlayerIdText))
                        {
                            newlyCreatedChallengeMatch = match;
                        }

                        AddMatchRow(match);
                    }

                    // Set after the loop, so the matches in the first response become the known
                    // baseline.
                    initialActiveMatchesLoaded = true;

// The new match is opened only if no other path has already started opening a match.
if (newlyCreatedChallengeMatch != null &&
    !openingNewMatch)
                    {
                        OpenMatchAsPlayer(
                            newlyCreatedChallengeMatch
                        );
                    }
                }
            )
        );
    }
    /// <summary>
    /// Enters a match as a player. It stores the match and both player ids for the game scene, with
    /// spectator and random-match flags off, and then loads BackgammonGame.
    /// </summary>
    private void OpenMatchAsPlayer(MatchLobbyDto match)
    {
        if (!CanControlOnlineMatch())
        {
            return;
        }
        // Set before the scene load so any callback still pending sees it and does nothing.
        openingNewMatch = true;
        PlayerPrefs.SetString("CurrentMatchId", match.matchId);
        PlayerPrefs.SetString("WhitePlayerId", match.whitePlayerId);
        PlayerPrefs.SetString("BlackPlayerId", match.blackPlayerId);
        PlayerPrefs.SetInt("IsSpectator", 0);
        PlayerPrefs.SetInt("IsRandomMatch", 0);
        PlayerPrefs.Save();

        Debug.Log(
            "Kaçırılmış MatchStarted olayı aktif maç listesinden toparlandı: " +
            match.matchId
        );

        SceneManager.LoadScene("BackgammonGame");
    }
    /// <summary>
    /// Returns true when there is no connection singleton or when registration is not blocked.
    /// Otherwise it shows and logs the registration error and returns false.
    /// </summary>
    private bool CanControlOnlineMatch()
    {
        if (ServerConnection.Instance == null ||
            !ServerConnection.Instance.IsPlayerRegistrationBlocked)
        {
            return true;
        }

        string message = ServerConnection.Instance.PlayerRegistrationError;

        if (activeMatchesText != null)
        {
            activeMatchesText.text = message;
        }

        Debug.LogWarning(message);
        return false;
    }

    /// <summary>
    /// Clears the per-render duplicate set together with the rows so the next response can be drawn
    /// in full.
    /// </summary>
    private void ClearMatchRows()
    {
        // The set is cleared even when matchesContent is unassigned.
        displayedMatchIds.Clear();

        if (matchesContent == null)
        {
            return;
        }

        for (int i = matchesContent.childCount - 1; i >= 0; i--)
        {
            Destroy(matchesContent.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Adds one match row with a watch button. Rows with a null or blank id, and repeated ids
    /// within the same rebuild, are skipped.
    /// </summary>
    private void AddMatchRow(MatchLobbyDto match)
    {
        if (match == null || string.IsNullOrWhiteSpace(match.matchId))
        {
            return;
        }

        // The id is recorded before the container and prefab checks, so an id is marked as shown
        // even when no row can be built.
        if (!displayedMatchIds.Add(match.matchId))
        {
            Debug.Log("Aynı maç satırı tekrar gelmiş, eklenmedi: " + match.matchId);
            return;
        }

        Debug.Log("AddMatchRow çalıştı.");
        Debug.Log("matchesContent var mı: " + (matchesContent != null));
        Debug.Log("matchRowPrefab var mı: " + (matchRowPrefab != null));

        if (matchesContent == null || matchRowPrefab == null)
        {
            return;
        }

        GameObject row =
            Instantiate(
                matchRowPrefab,
                matchesContent
            );

        Debug.Log("MatchRow instantiate edildi: " + row.name);
        Debug.Log("Parent: " + row.transform.parent.name);
        Debug.Log("MatchesContent child count: " + matchesContent.childCount);
        Debug.Log("matchesContent name: " + matchesContent.name);
        Debug.Log("matchesContent parent: " + matchesContent.parent.name);
        Debug.Log(
            "matchesContent child count BEFORE: " +
            matchesContent.childCount
        );

        Debug.Log(
            "Created row active: " +
            row.activeSelf
        );

        Debug.Log(
            "Created row parent: " +
            row.transform.parent.name
        );

        Debug.Log(
            "matchesContent child count AFTER: " +
            matchesContent.childCount
        );

        // The player names are written into the child named PlayersText, in the form "white vs
        // black".
        TMP_Text[] texts =
            row.GetComponentsInChildren<TMP_Text>(true);

        foreach (var text in texts)
        {
            if (text.name == "PlayersText")
            {
                text.text =
                    match.whiteDisplayName +
                    " vs " +
                    match.blackDisplayName;
            }
        }

        // Only the first Button found in the row is wired as the watch button.
        UnityEngine.UI.Button button =
            row.GetComponentInChildren<UnityEngine.UI.Button>(true);

        if (button != null)
        {
            button.onClick.RemoveAllListeners();

            TMP_Text buttonText =
                button.GetComponentInChildren<TMP_Text>(true);

            if (buttonText != null)
            {
                buttonText.text =
                    "İzle";
            }

            // Watching stores the same match keys as OpenMatchAsPlayer, but with IsSpectator set
            // to 1, so the game scene opens in spectator mode.
            button.onClick.AddListener(() =>
            {
                PlayerPrefs.SetString(
                    "CurrentMatchId",
                    match.matchId
                );

                PlayerPrefs.SetString(
                    "WhitePlayerId",
                    match.whitePlayerId
                );

                PlayerPrefs.SetString(
                    "BlackPlayerId",
                    match.blackPlayerId
                );

                PlayerPrefs.SetInt(
                    "IsSpectator",
                    1
                );

                PlayerPrefs.SetInt(
                    "IsRandomMatch",
                    0
                );

                PlayerPrefs.Save();

                SceneManager.LoadScene(
                    "BackgammonGame"
                );
            });
        }
    }

    /// <summary>
    /// Returns to the group list scene without clearing the stored group selection.
    /// </summary>
    public void BackToMyGroups()
    {
        SceneManager.LoadScene("MyGroups");
    }

    /// <summary>
    /// Opening the settings screen is handed to SettingsNavigationContext.
    /// </summary>
    public void OpenSettings()
    {
        SettingsNavigationContext.Open();
    }
}
