using System;
using System.Collections;
using BradaRo.King;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BradaRo.Okey
{
    /// <summary>
    /// Shows one Okey table's seats and status, and lets the player join it, cancel it as creator
    /// or fill empty seats with bots. The table is re-fetched every 3 seconds from the group's
    /// active challenge list; when the selected challenge drops out of that list, the controller
    /// looks for the match it became and opens the game scene. Each server call is a coroutine on
    /// ChallengeApi or MatchApi, and its callback rewrites currentChallenge or the UI.
    /// </summary>
    public class OkeyTableLobbyController : MonoBehaviour
    {
        [SerializeField] TMP_Text[] seatTexts = new TMP_Text[4];
        [SerializeField] TMP_Text statusText;
        [SerializeField] Button actionButton;
        ChallengeApi.ChallengeDto currentChallenge;
        Button fillBotsButton;

        void Awake()
        {
            // Creates the API singletons if no earlier scene did, so later Instance checks have
            // something to call.
            if (ChallengeApi.Instance == null) new GameObject("ChallengeApi").AddComponent<ChallengeApi>();
            if (MatchApi.Instance == null) new GameObject("MatchApi").AddComponent<MatchApi>();
        }

        void Start()
        {
            SelectedGameContext.Select(AppGameType.Okey);
            KingBurgundyTheme.Apply(transform, "SceneThemes/OkeyTableLobby");
            OkeyLobbyTheme.Apply(transform);
            // The bot button is cloned here, before the first LoadTable, so RenderTable can
            // already toggle its visibility.
            CreateFillBotsButton();
            LoadTable();
            refreshRoutine = StartCoroutine(RefreshLoop());
        }

        void CreateFillBotsButton()
        {
            if (actionButton == null) return;
            // The extra button is a clone of the action button placed above it; with a height of
            // 80 it becomes 116 high and sits 80 × 1.25 + 24 = 124 units higher.
            GameObject extra = Instantiate(actionButton.gameObject, actionButton.transform.parent);
            extra.name = "FillBotsButton";
            RectTransform extraRect = (RectTransform)extra.transform;
            RectTransform originalRect = (RectTransform)actionButton.transform;
            extraRect.sizeDelta = new Vector2(originalRect.rect.width, originalRect.rect.height * 1.45f);
            extraRect.anchoredPosition = originalRect.anchoredPosition + new Vector2(0f, originalRect.rect.height * 1.25f + 24f);
            fillBotsButton = extra.GetComponent<Button>();
            // A fresh event drops the handlers copied with the clone, so clicking it runs only
            // FillWithBots.
            fillBotsButton.onClick = new Button.ButtonClickedEvent();
            fillBotsButton.onClick.AddListener(FillWithBots);
            TMP_Text label = extra.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.enableAutoSizing = true;
                label.fontSizeMax = label.fontSize;
                label.fontSizeMin = 12f;
                label.textWrappingMode = TextWrappingModes.Normal;
                label.margin = new Vector4(16f, 6f, 16f, 6f);
                label.text = "BOŞ YERLERE\nBİLGİSAYAR OTURT";
            }
            extra.SetActive(false);
        }

        public void FillWithBots()
        {
            if (currentChallenge == null || ChallengeApi.Instance == null ||
                !Guid.TryParse(currentChallenge.challengeId, out Guid challengeId) ||
                !Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out Guid playerId)) return;
            // Captured before the request because the 3-second refresh can replace or null
            // currentChallenge before the callback runs.
            string gameType = currentChallenge.gameType;
            // Disabled while the request runs and re-enabled in the callback whatever the outcome,
            // which prevents duplicate fill requests.
            if (fillBotsButton != null) fillBotsButton.interactable = false;
            StartCoroutine(ChallengeApi.Instance.FillOkeyChallengeWithBots(
                challengeId, playerId,
                (success, response) =>
                {
                    if (fillBotsButton != null) fillBotsButton.interactable = true;
                    if (!success || response == null)
                    {
                        SetStatus(response != null && !string.IsNullOrWhiteSpace(response.message)
                            ? response.message : "Boş yerler doldurulamadı.");
                        return;
                    }
                    if (response.isMatchReady && !string.IsNullOrWhiteSpace(response.matchId))
                        OpenGame(response.matchId, gameType);
                }));
        }

        void SetFillBotsVisible(bool visible)
        {
            if (fillBotsButton != null && fillBotsButton.gameObject.activeSelf != visible)
                fillBotsButton.gameObject.SetActive(visible);
        }

        Coroutine refreshRoutine;
        bool opening;

        void OnDestroy()
        {
            if (refreshRoutine != null) StopCoroutine(refreshRoutine);
        }

        public void BackToTables()
        {
            SceneManager.LoadScene("OkeyLobby");
        }

        public void PerformTableAction()
        {
            if (currentChallenge == null || ChallengeApi.Instance == null) return;
            if (!Guid.TryParse(currentChallenge.challengeId, out Guid challengeId)) return;
            if (!Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out Guid playerId)) return;
            // The creator's action is cancelling the table; any other player's action is joining
            // it.
            if (string.Equals(currentChallenge.createdByPlayerId, playerId.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                StartCoroutine(ChallengeApi.Instance.CancelGroupChallenge(challengeId, playerId, success =>
                {
                    if (success) SceneManager.LoadScene("OkeyLobby");
                    else SetStatus("Masa iptal edilemedi.");
                }));
                return;
            }
            // Read before the request for the same reason as in FillWithBots: the refresh may
            // reset currentChallenge meanwhile.
            string gameType = currentChallenge.gameType;
            StartCoroutine(ChallengeApi.Instance.JoinKingChallenge(challengeId, playerId, (success, response) =>
            {
                if (!success || response == null)
                {
                    SetStatus(response != null && !string.IsNullOrWhiteSpace(response.message)
                        ? response.message : "Masaya katılınamadı.");
                    return;
                }
                if (response.isMatchReady && !string.IsNullOrWhiteSpace(response.matchId))
                {
                    OpenGame(response.matchId, gameType);
                    return;
                }
                // Applying the returned seats first updates the UI at once, then LoadTable
                // re-syncs with the server.
                ApplyJoinResponse(response);
                LoadTable();
            }));
        }

        void ApplyJoinResponse(ChallengeApi.JoinKingChallengeResponse response)
        {
            if (currentChallenge == null || response == null) return;
            // A null seat list becomes empty, so the id array and count derived from it are never
            // null.
            currentChallenge.participantSeats = response.seats ?? Array.Empty<ChallengeApi.KingChallengeSeatDto>();
            currentChallenge.participantPlayerIds = Array.ConvertAll(currentChallenge.participantSeats,
                seat => seat.playerId);
            currentChallenge.participantCount = currentChallenge.participantSeats.Length;
            RenderTable();
        }

        IEnumerator RefreshLoop()
        {
            // One wait object is reused for every loop, and OnDestroy stops the loop with the
            // scene.
            WaitForSeconds wait = new WaitForSeconds(3f);
            while (true)
            {
                yield return wait;
                LoadTable();
            }
        }

        void LoadTable()
        {
            // Açılış sırasında seçilen masayı aramaya devam etme.
            if (opening) return;
            if (ChallengeApi.Instance == null ||
                !Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out Guid groupId)) { SetStatus("Grup bilgisi bulunamadı."); return; }
            string selectedChallengeId = PlayerPrefs.GetString("SelectedOkeyChallengeId", "");
            StartCoroutine(ChallengeApi.Instance.GetActiveGroupChallenges(groupId,
                (ChallengeApi.ChallengeListResponse response) =>
            {
                // Reset before searching so that if the selected challenge is no longer listed,
                // RenderTable sees null and checks for a started match.
                currentChallenge = null;
                if (response?.challenges != null)
                {
                    foreach (var item in response.challenges)
                    {
                        // Matched on the stored challenge id as a string, and only when its game
                        // type is an Okey type.
                        if (item.challengeId == selectedChallengeId && AppGameTypeRouting.IsOkey(item.gameType))
                        {
                            currentChallenge = item;
                            break;
                        }
                    }
                }
                RenderTable();
            }));
        }

        void RenderTable()
        {
            // Every seat is reset to empty first, so seats that were vacated since the last poll
            // don't keep old names.
            for (int index = 0; index < seatTexts.Length; index++)
                if (seatTexts[index] != null)
                    seatTexts[index].text = $"KOLTUK {index + 1}\nBOŞ";
            if (currentChallenge == null) { SetFillBotsVisible(false); TryOpenStartedMatch(); return; }
            if (currentChallenge.participantSeats != null)
                foreach (var seat in currentChallenge.participantSeats)
                    if (seat.seatIndex >= 0 && seat.seatIndex < seatTexts.Length && seatTexts[seat.seatIndex] != null)
                        seatTexts[seat.seatIndex].text = $"KOLTUK {seat.seatIndex + 1}\n{seat.displayName}";
            string myPlayerId = PlayerPrefs.GetString("PlayerId", "");
            bool creator = string.Equals(currentChallenge.createdByPlayerId, myPlayerId,
                StringComparison.OrdinalIgnoreCase);
            bool joined = Array.Exists(currentChallenge.participantPlayerIds ?? Array.Empty<string>(),
                playerId => string.Equals(playerId, myPlayerId, StringComparison.OrdinalIgnoreCase));
            SetStatus($"{OkeyLobbyController.VariantName(currentChallenge.gameType)} okey  •  " +
                      $"{currentChallenge.participantCount}/4 oyuncu  •  {currentChallenge.secondsLeft} sn");
            // Only the creator sees the bot option, and only with 2 or 3 players seated, since a
            // full table of 4 needs none.
            SetFillBotsVisible(creator && currentChallenge.participantCount >= 2 &&
                               currentChallenge.participantCount < 4);
            // The creator always gets the cancel action, even if also listed as a participant.
            if (creator) SetButton("MASAYI İPTAL ET", true);
            else if (joined) SetButton("MASADA", false);
            else SetButton("MASAYA KATIL", true);
        }

        void TryOpenStartedMatch()
        {
            // Runs when the challenge left the active list; missing or unparseable ids mean no
            // match can be looked up, so the table is shown as closed.
            if (MatchApi.Instance == null ||
                !Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out Guid playerId) ||
                !Guid.TryParse(PlayerPrefs.GetString("SelectedOkeyChallengeId", ""), out Guid challengeId))
            { SetClosedStatus(); return; }
            SetStatus("Maç başlatılıyor...");
            SetButton("BEKLEYİN", false);
            StartCoroutine(MatchApi.Instance.GetActiveChallengeMatch(challengeId, playerId, (MatchLobbyDto match) =>
            {
                // Anything that isn't a live Okey match is treated as closed, and the table does
                // not open it.
                if (match == null || string.IsNullOrWhiteSpace(match.matchId) || !AppGameTypeRouting.IsOkey(match.gameType))
                { SetClosedStatus(); return; }
                OpenGame(match.matchId, match.gameType);
            }));
        }

        public static void OpenGame(string matchId, string gameType)
        {
            // Only the Okey101 game type maps to the YuzBir variant; every other type, including
            // unknown ones, plays Standard.
            OkeyVariant variant = AppGameTypeRouting.Parse(gameType) == AppGameType.Okey101
                ? OkeyVariant.YuzBir : OkeyVariant.Standard;
            // The context is written before the scene load, so OkeyPlayContext already holds the
            // match id and variant when the game scene starts.
            OkeyPlayContext.BeginOnline(matchId, variant);
            SceneManager.LoadScene("OkeyGame");
        }

        void SetClosedStatus()
        {
            SetStatus("Bu masa artık açık değil.");
            SetButton("KAPALI", false);
        }

        void SetButton(string label, bool interactable)
        {
            if (actionButton == null) return;
            actionButton.interactable = interactable;
            // Includes inactive children, so the label is updated even while it is hidden.
            TMP_Text text = actionButton.GetComponentInChildren<TMP_Text>(true);
            if (text != null) text.text = label;
        }

        void SetStatus(string message)
        {
            if (statusText != null) statusText.text = message;
        }
    }
}
