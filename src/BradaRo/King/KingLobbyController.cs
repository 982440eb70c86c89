/*
 * Runs the King lobby scene, which lists a group's open King tables and lets the player open a new
 * one. Start themes the scene, sets the title from PlayerPrefs, loads the list at once and then
 * starts a loop that reloads it every three seconds. LoadTables asks ChallengeApi for the group's
 * active challenges and, in the callback, rebuilds every row under tablesContent from scratch: one
 * per King challenge, plus a watch row for each entry in watchable. Clicking a row writes ids into
 * PlayerPrefs and loads another scene, so PlayerPrefs keys are how the choice reaches that scene.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.UI;

namespace BradaRo.King
{
    public class KingLobbyController : MonoBehaviour
    {
        [SerializeField] private TMP_Text groupTitleText;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private Transform tablesContent;
        /// <summary>
        /// RefreshLoop waits this long before each reload, so the first timed reload comes three
        /// seconds after the load done in Start.
        /// </summary>
        private const float RefreshIntervalSeconds = 3f;
        private Coroutine refreshRoutine;
        /// <summary>
        /// Set before a request and cleared first thing in its callback; while it is set,
        /// LoadTables returns at once, so timer reloads and post-create reloads never run two
        /// fetches together.
        /// </summary>
        private bool loadInProgress;
        /// <summary>
        /// Read in each LoadTables callback; while null, no watch rows are built.
        /// </summary>
        private MatchLobbyDto[] watchable;
        private const bool SpectatingEnabled = false;

        /// <summary>
        /// Runs before Start, so ChallengeApi.Instance exists by the time the first LoadTables
        /// checks it.
        /// </summary>
        private void Awake()
        {
            EnsureChallengeApi();
        }

        private void Start()
        {
            SelectedGameContext.Select(AppGameType.King);
            MasteryCertificateOverlay.Attach(transform, AppGameType.King);
            KingBurgundyTheme.Apply(transform, "SceneThemes/KingLobby");
            GameNightBanner.Attach(transform, AppGameType.King);
            if (groupTitleText != null)
            {
                // Falls back to a fixed title when no group name has been stored.
                groupTitleText.text = PlayerPrefs.GetString("SelectedGroupName", "KING MASALARI");
            }

            LoadWatchable();
            LoadTables();
            refreshRoutine = StartCoroutine(RefreshLoop());
        }

        private void OnDestroy()
        {
            if (refreshRoutine != null)
                StopCoroutine(refreshRoutine);
        }

        /// <summary>
        /// Yields before loading, so each pass runs three seconds after the previous one, until
        /// OnDestroy stops it or the object goes away.
        /// </summary>
        private IEnumerator RefreshLoop()
        {
            var wait = new WaitForSeconds(RefreshIntervalSeconds);
            while (true)
            {
                yield return wait;
                LoadWatchable();
                LoadTables();
            }
        }

        private void LoadWatchable()
        {
        }

        /// <summary>
        /// Clears KingBotContext.Active, stores the match id under both CurrentMatchId and
        /// KingWatchMatchId, marks the viewer as spectator and not a random match, and saves before
        /// loading KingGame.
        /// </summary>
        private static void OpenWatch(MatchLobbyDto match)
        {
            KingBotContext.Leave();
            PlayerPrefs.SetString("CurrentMatchId", match.matchId);
            PlayerPrefs.SetString("KingWatchMatchId", match.matchId);
            PlayerPrefs.SetInt("IsSpectator", 1);
            PlayerPrefs.SetInt("IsRandomMatch", 0);
            PlayerPrefs.Save();
            SceneManager.LoadScene("KingGame");
        }

        public void LoadTables()
        {
            if (loadInProgress)
                return;

            // A missing or malformed group id stops here with a status message and no request.
            if (ChallengeApi.Instance == null ||
                !Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out var groupId))
            {
                SetStatus("Grup bilgisi bulunamadı.");
                return;
            }

            loadInProgress = true;
            StartCoroutine(ChallengeApi.Instance.GetActiveGroupChallenges(groupId, response =>
            {
                loadInProgress = false;
                // Old rows are removed before any new one is added, so every refresh shows only
                // the latest list.
                ClearRows();

                var count = 0;
                // A null response or a null challenge list counts as zero tables, and the caption
                // then says none are open.
                if (response?.challenges != null)
                    foreach (var challenge in response.challenges)
                    {
                        // Case-insensitive, so a gameType of "king" is listed too.
                        if (!string.Equals(challenge.gameType, "King", StringComparison.OrdinalIgnoreCase))
                            continue;

                        CreateTableRow(challenge);
                        count++;
                    }

                int spectatable = 0;
                if (watchable != null)
                    foreach (var m in watchable)
                    {
                        if (!string.Equals(m.gameType, "King", StringComparison.OrdinalIgnoreCase))
                            continue;
                        var watched = m;
                        CreateRow("KingWatch_" + m.matchId,
                            "İZLE  •  " + m.PlayerNames(),
                            () => OpenWatch(watched));
                        spectatable++;
                    }

                // Example: 0 tables and 2 watchable matches give only the "2 maç oynanıyor"
                // sentence; 3 tables and 1 match give "3 açık King masası  •  1 maç oynanıyor:
                // izlemek için dokun."
                var lobbyCaption = count == 0
                    ? "Açık King masası yok. Yeni bir masa açabilirsin."
                    : $"{count} açık King masası";
                if (spectatable > 0)
                    lobbyCaption = (count == 0 ? "" : lobbyCaption + "  •  ")
                        + $"{spectatable} maç oynanıyor: izlemek için dokun.";
                SetStatus(lobbyCaption);
            }));
        }

        /// <summary>
        /// Fixed-argument entry points so each can be bound to a button; the number becomes
        /// validMinutes in CreateTable.
        /// </summary>
        public void CreateTable15()
        {
            CreateTable(15);
        }

        public void CreateTable30()
        {
            CreateTable(30);
        }

        public void CreateTable45()
        {
            CreateTable(45);
        }

        public void CreateTable60()
        {
            CreateTable(60);
        }

        public void BackToGroups()
        {
            SceneManager.LoadScene("KingMyGroups");
        }

        /// <summary>
        /// Needs both the group id and the player id to parse as Guids; either way, the callback
        /// shows a status and asks for a reload, which is skipped if a fetch is still running,
        /// leaving the new table for the next timed refresh.
        /// </summary>
        private void CreateTable(int validMinutes)
        {
            if (ChallengeApi.Instance == null ||
                !Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out var groupId) ||
                !Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out var playerId))
            {
                SetStatus("King masası açılamadı.");
                return;
            }

            StartCoroutine(ChallengeApi.Instance.CreateGroupChallenge(
                groupId,
                playerId,
                validMinutes,
                (success, message) =>
                {
                    SetStatus(success ? "King masası açıldı." : message);
                    LoadTables();
                },
                AppGameType.King));
        }

        private void CreateTableRow(ChallengeApi.ChallengeDto challenge)
        {
            CreateRow(
                "KingTable_" + challenge.challengeId,
                $"{challenge.createdByDisplayName}  •  {Mathf.Clamp(challenge.participantCount, 1, 4)}/4  •  {challenge.secondsLeft} sn",
                () =>
                {
                    PlayerPrefs.SetString("SelectedKingChallengeId", challenge.challengeId);
                    PlayerPrefs.Save();
                    SceneManager.LoadScene("KingTableLobby");
                });
        }

        /// <summary>
        /// Builds a clickable row in code; does nothing while tablesContent is unset.
        /// </summary>
        private void CreateRow(string objectName, string caption, UnityEngine.Events.UnityAction onClick)
        {
            if (tablesContent == null)
                return;

            var row = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(LayoutElement));
            row.transform.SetParent(tablesContent, false);
            var image = row.GetComponent<Image>();
            image.color = new Color(0.30f, 0.17f, 0.07f, 1f);

            var layout = row.GetComponent<LayoutElement>();
            // Both heights fixed at 92 so every row has the same height in the parent layout.
            layout.preferredHeight = 92f;
            layout.minHeight = 92f;

            var label = new GameObject("Text (TMP)", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            label.transform.SetParent(row.transform, false);
            var rectTransform = label.GetComponent<RectTransform>();
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            // The label fills the row with a 25-unit inset on the left and right.
            rectTransform.offsetMin = new Vector2(25f, 0f);
            rectTransform.offsetMax = new Vector2(-25f, 0f);
            var text = label.GetComponent<TextMeshProUGUI>();
            text.text = caption;
            text.fontSize = 28f;
            // Long captions shrink from 28 down to 18 and then end in an ellipsis instead of
            // wrapping onto a second line.
            text.enableAutoSizing = true;
            text.fontSizeMin = 18f;
            text.fontSizeMax = 28f;
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            text.alignment = TextAlignmentOptions.Left;
            text.color = Color.white;
            // The label takes no raycasts, so taps go through to the row's Image and trigger the
            // Button.
            text.raycastTarget = false;
            UiFont.Apply(text);

            var button = row.GetComponent<Button>();
            // bu scene runtime King bordo-siyah temasi (satirlar/butonlar burada hesaplaniyor)
            KingBurgundyTheme.StyleButton(button);
            button.onClick.AddListener(onClick);
        }

        private void ClearRows()
        {
            if (tablesContent == null)
                return;

            // Destroy takes effect at the end of the frame, so the old rows stay children of
            // tablesContent until then.
            for (int i = tablesContent.childCount - 1; i >= 0; i--)
                Destroy(tablesContent.GetChild(i).gameObject);
        }

        private void SetStatus(string message)
        {
            if (statusText != null)
                statusText.text = message;
        }

        /// <summary>
        /// Creates each API object only when its Instance is null, so reopening the lobby adds no
        /// second copy while one exists.
        /// </summary>
        private static void EnsureChallengeApi()
        {
            if (ChallengeApi.Instance == null)
            {
                var go = new GameObject("ChallengeApi");
                go.AddComponent<ChallengeApi>();
            }
            if (MatchApi.Instance == null)
            {
                var go = new GameObject("MatchApi");
                go.AddComponent<MatchApi>();
            }
        }

        /// <summary>
        /// Stores the response's match list, or null when the response itself is null.
        /// </summary>
        private void OnWatchableLoaded(MatchListResponse response) => watchable = response?.matches;
    }
}
