/*
 * Runs the waiting screen for one King table in a group. It finds the chosen challenge among the
 * group's active challenges, shows who sits in each of four seats, and lets the player join, or
 * cancel if they created the table. The player, group and challenge ids come from PlayerPrefs. The
 * table loads on Start and then every three seconds. When the challenge drops out of the list, it
 * asks the match service whether a King match started from it. If one did, it stores the match id
 * and loads the KingGame scene.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using TMPro;

namespace BradaRo.King
{
    public class KingTableLobbyController : MonoBehaviour
    {
        /// <summary>
        /// One label per seat, indexed by the server's seatIndex, so seat 0 shows as KOLTUK 1.
        /// </summary>
        [SerializeField] private TMP_Text[] seatTexts = new TMP_Text[4];
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private Button actionButton;

        /// <summary>
        /// The challenge that matched SelectedKingChallengeId on the last load, or null. It is
        /// replaced on each LoadTable response and patched by ApplyJoinResponse.
        /// </summary>
        private ChallengeApi.ChallengeDto currentChallenge;
        /// <summary>
        /// Kept so OnDestroy can stop the refresh loop, which never ends by itself.
        /// </summary>
        private Coroutine refreshRoutine;

        private void Awake()
        {
            // Runs before Start, so the API singletons exist when LoadTable first calls them.
            EnsureApis();
        }

        private void Start()
        {
            SelectedGameContext.Select(AppGameType.King);
            KingBurgundyTheme.Apply(transform, "SceneThemes/KingTableLobby");
            LoadTable();
            refreshRoutine = StartCoroutine(RefreshLoop());
        }

        private void OnDestroy()
        {
            if (refreshRoutine != null)
                StopCoroutine(refreshRoutine);
        }

        public void BackToTables()
        {
            SceneManager.LoadScene("KingLobby");
        }

        /// <summary>
        /// Button handler. The creator cancels the table and goes back to KingLobby, and anyone
        /// else asks to join. Nothing happens if no challenge is loaded or if either id is not a
        /// valid Guid.
        /// </summary>
        public void PerformTableAction()
        {
            if (currentChallenge == null || ChallengeApi.Instance == null)
                return;

            if (!Guid.TryParse(currentChallenge.challengeId, out Guid challengeId) ||
                !Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out Guid playerId))
            {
                return;
            }

            // The parsed Guid prints in lowercase with hyphens, so the case-insensitive compare
            // still matches a server id in upper case.
            bool isCreator = string.Equals(
                currentChallenge.createdByPlayerId,
                playerId.ToString(),
                StringComparison.OrdinalIgnoreCase);

            if (isCreator)
            {
                StartCoroutine(ChallengeApi.Instance.CancelGroupChallenge(
                    challengeId,
                    playerId,
                    success =>
                    {
                        if (success)
                            SceneManager.LoadScene("KingLobby");
                        else
                            SetStatus("Masa iptal edilemedi.");
                    }));
                return;
            }

            StartCoroutine(ChallengeApi.Instance.JoinKingChallenge(
                challengeId,
                playerId,
                (success, response) =>
                {
                    // Shows the server's message when a response came back, and a fixed text
                    // otherwise.
                    if (!success || response == null)
                    {
                        SetStatus(response != null ? response.message : "Masaya katılınamadı.");
                        return;
                    }

                    // A join can come back with the match already ready, and then the game opens
                    // at once instead of redrawing the seats.
                    if (response.isMatchReady && !string.IsNullOrWhiteSpace(response.matchId))
                    {
                        OpenKingGame(response.matchId);
                        return;
                    }

                    // Shows the returned seats right away, then reloads so the count and time left
                    // come from the server.
                    ApplyJoinResponse(response);
                    LoadTable();
                }));
        }

        /// <summary>
        /// Replaces the seats, player ids and count from a join response. Null seats become an
        /// empty table with count 0.
        /// </summary>
        private void ApplyJoinResponse(ChallengeApi.JoinKingChallengeResponse response)
        {
            if (currentChallenge == null || response == null)
                return;

            currentChallenge.participantSeats = response.seats ?? Array.Empty<ChallengeApi.KingChallengeSeatDto>();
            currentChallenge.participantPlayerIds = Array.ConvertAll(
                currentChallenge.participantSeats,
                seat => seat.playerId);
            currentChallenge.participantCount = currentChallenge.participantSeats.Length;
            RenderTable();
        }

        /// <summary>
        /// The first pass waits three seconds because Start has already loaded once.
        /// </summary>
        private IEnumerator RefreshLoop()
        {
            var wait = new WaitForSeconds(3f);
            while (true)
            {
                yield return wait;
                LoadTable();
            }
        }

        /// <summary>
        /// Matches on exact challenge id and, ignoring case, on game type King. If the group id is
        /// missing or not a Guid, it only shows a status message.
        /// </summary>
        private void LoadTable()
        {
            if (ChallengeApi.Instance == null ||
                !Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out Guid groupId))
            {
                SetStatus("Grup bilgisi bulunamadı.");
                return;
            }

            string selectedChallengeId = PlayerPrefs.GetString("SelectedKingChallengeId", "");

            StartCoroutine(ChallengeApi.Instance.GetActiveGroupChallenges(
                groupId,
                response =>
                {
                    // Reset first so a challenge that left the list renders as gone, which starts
                    // the started-match check.
                    currentChallenge = null;
                    if (response?.challenges != null)
                    {
                        foreach (var challenge in response.challenges)
                        {
                            if (challenge.challengeId == selectedChallengeId &&
                                string.Equals(challenge.gameType, "King", StringComparison.OrdinalIgnoreCase))
                            {
                                currentChallenge = challenge;
                                break;
                            }
                        }
                    }

                    RenderTable();
                }));
        }

        /// <summary>
        /// Marks every seat empty, then fills in the seats the server reports and skips any index
        /// outside the label array. The button lets the creator cancel, shows a disabled MASADA to
        /// a player who has joined, and lets everyone else join.
        /// </summary>
        private void RenderTable()
        {
            for (int i = 0; i < seatTexts.Length; i++)
            {
                if (seatTexts[i] != null)
                    seatTexts[i].text = "KOLTUK " + (i + 1) + "\nBOŞ";
            }

            if (currentChallenge == null)
            {
                TryOpenStartedMatch();
                return;
            }

            if (currentChallenge.participantSeats != null)
            {
                foreach (var seat in currentChallenge.participantSeats)
                {
                    if (seat.seatIndex >= 0 &&
                        seat.seatIndex < seatTexts.Length &&
                        seatTexts[seat.seatIndex] != null)
                    {
                        seatTexts[seat.seatIndex].text =
                            "KOLTUK " + (seat.seatIndex + 1) + "\n" + seat.displayName;
                    }
                }
            }

            // The stored id is compared as a raw string here, with no Guid check.
            string myPlayerId = PlayerPrefs.GetString("PlayerId", "");
            bool isCreator = string.Equals(
                currentChallenge.createdByPlayerId,
                myPlayerId,
                StringComparison.OrdinalIgnoreCase);

            bool joined = Array.Exists(
                currentChallenge.participantPlayerIds ?? Array.Empty<string>(),
                playerId => string.Equals(playerId, myPlayerId, StringComparison.OrdinalIgnoreCase));

            // Shows, for example, "3/4 oyuncu • 42 sn".
            SetStatus(
                currentChallenge.participantCount + "/4 oyuncu • " +
                currentChallenge.secondsLeft + " sn");

            // The creator check comes first, so a creator who is also listed as a participant gets
            // the cancel button.
            if (isCreator)
            {
                SetButton("MASAYI İPTAL ET", true);
                return;
            }

            if (joined)
            {
                SetButton("MASADA", false);
                return;
            }

            SetButton("MASAYA KATIL", true);
        }

        /// <summary>
        /// Called when the selected challenge is no longer active. Missing or bad ids give the
        /// closed state. A missing or non-King match leaves the waiting text, and the next refresh
        /// asks again.
        /// </summary>
        private void TryOpenStartedMatch()
        {
            if (MatchApi.Instance == null ||
                !Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out Guid playerId) ||
                !Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out Guid groupId))
            {
                SetClosedStatus();
                return;
            }

            // Set before the lookup so the player sees a waiting text while the request runs.
            SetStatus("Maç başlatılıyor...");
            SetButton("BEKLEYİN", false);

            if (!Guid.TryParse(PlayerPrefs.GetString("SelectedKingChallengeId", ""), out Guid challengeId))
            {
                SetClosedStatus();
                return;
            }

            StartCoroutine(MatchApi.Instance.GetActiveChallengeMatch(
                challengeId,
                playerId,
                match =>
                {
                    if (match == null ||
                        !string.Equals(match.gameType, AppGameType.King.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        SetStatus("Maç bilgisi bekleniyor...");
                        SetButton("BEKLEYİN", false);
                        return;
                    }

                    OpenKingGame(match.matchId);
                }));
        }

        /// <summary>
        /// Leaves any bot session and stores the match as a non-spectator, non-random King game. It
        /// clears the watch id and saves before switching scenes.
        /// </summary>
        private static void OpenKingGame(string matchId)
        {
            KingBotContext.Leave();
            PlayerPrefs.SetString("CurrentMatchId", matchId);
            PlayerPrefs.SetString("CurrentGameType", AppGameType.King.ToString());
            PlayerPrefs.SetInt("IsSpectator", 0);
            PlayerPrefs.SetInt("IsRandomMatch", 0);
            PlayerPrefs.DeleteKey("KingWatchMatchId");
            PlayerPrefs.Save();
            SceneManager.LoadScene("KingGame");
        }

        private void SetClosedStatus()
        {
            SetStatus("Bu masa artık açık değil.");
            SetButton("KAPALI", false);
        }

        private void SetButton(string label, bool interactable)
        {
            if (actionButton == null)
                return;

            // Passing true also searches inactive children, so a hidden label is still found.
            TMP_Text text = actionButton.GetComponentInChildren<TMP_Text>(true);

            actionButton.interactable = interactable;
            if (text != null)
                text.text = label;
        }

        private void SetStatus(string message)
        {
            if (statusText != null)
                statusText.text = message;
        }

        /// <summary>
        /// Creates each missing API singleton on its own new GameObject.
        /// </summary>
        private static void EnsureApis()
        {
            if (ChallengeApi.Instance == null)
                new GameObject("ChallengeApi").AddComponent<ChallengeApi>();
            if (MatchApi.Instance == null)
                new GameObject("MatchApi").AddComponent<MatchApi>();
        }
    }
}
