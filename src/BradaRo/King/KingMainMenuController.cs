/*
 * Runs the King main menu: it reshapes the scene's buttons, adds a computer-play button and
 * end-match controls at runtime, and offers to resume an online match saved in PlayerPrefs. Start
 * lays out the menu, then checks the stored game type and ids and starts ValidateStoredMatch,
 * which asks the server whether that match is still open for this player. When the match is valid,
 * resumableMatchId is set, the continue and end-match buttons appear, and PollEndProposal reloads
 * the end-vote state every second. The vote buttons post to the server and then reload that state
 * at once, so the panel does not wait for the next poll.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BradaRo.King
{
    public class KingMainMenuController : MonoBehaviour
    {
        /// <summary>
        /// Hidden in Start and shown again only after ValidateStoredMatch accepts the stored match.
        /// </summary>
        [SerializeField] private Button continueButton;
        /// <summary>
        /// Stays null until the server confirms the stored match. ContinueMatch, the poll loop and
        /// the vote request URLs all depend on it.
        /// </summary>
        private string resumableMatchId;
        private string currentPlayerId;
        /// <summary>
        /// Built in code by CreateEndMatchControls rather than placed in the scene, so this and the
        /// panel fields below are set only once Start has run.
        /// </summary>
        private Button endMatchButton;
        private GameObject endProposalPanel;
        private TMPro.TMP_Text endProposalText;
        private Button acceptEndButton;

        /// <summary>
        /// Selects the King game context in Awake, so it is in place before any Start method runs.
        /// </summary>
        private void Awake()
        {
            SelectedGameContext.Select(AppGameType.King);
            GroupNavigationContext.OpenForGame();
        }

        private void Start()
        {
            // The order below matters: the computer button and the end-match button must exist
            // before CenterVisibleButtons looks them up by name. The end-match button is created
            // inactive, so it is left out of the layout until a match is validated.
            KingBurgundyTheme.Apply(transform, "SceneThemes/KingMainMenu");
            KingBurgundyTheme.MakeContentTransparent(transform);
            ApplyExpandedButtonLayout();
            Transform friendsButton = transform.Find("FriendsButton");
            if (friendsButton != null)
            {
                Destroy(friendsButton.gameObject);
            }
            CreateEndMatchControls();
            KingBotContext.Leave();
            CreateComputerButton();
            // The continue button starts hidden; ValidateStoredMatch shows it again only for a
            // match the server accepts.
            if (continueButton != null) continueButton.gameObject.SetActive(false);
            CenterVisibleButtons();

            // A match stored for another game type is left untouched; only a stored King match is
            // checked or cleared.
            string gameType = PlayerPrefs.GetString("CurrentGameType", "");
            if (!string.Equals(gameType, AppGameType.King.ToString(),
                    System.StringComparison.OrdinalIgnoreCase))
                return;

            string matchId = PlayerPrefs.GetString("CurrentMatchId", "");
            string playerId = PlayerPrefs.GetString("PlayerId", "");
            currentPlayerId = playerId;

            // Both ids must parse as GUIDs before any request is sent; anything else counts as a
            // broken stored match and is removed.
            if (!System.Guid.TryParse(matchId, out _) ||
                !System.Guid.TryParse(playerId, out _))
            {
                ClearStoredKingMatch();
                return;
            }

            StartCoroutine(ValidateStoredMatch(matchId, playerId));
        }

        /// <summary>
        /// Makes the content rect 900 units tall, moves the title and subtitle, and resizes the
        /// scene's buttons. It then asks a parent ResponsiveSceneLayout, if one exists, to lay out
        /// again.
        /// </summary>
        private void ApplyExpandedButtonLayout()
        {
            var content = transform as RectTransform;
            if (content != null)
            {
                content.sizeDelta = new Vector2(content.sizeDelta.x, 900f);
            }
            SetVerticalPosition("Title", 340f);
            SetVerticalPosition("Subtitle", 260f);
            ConfigureButton("ContinueButton");
            ConfigureButton("GroupsButton");
            ConfigureButton("SettingsButton");
            ConfigureButton("BackToGamesButton");
            var scale = GetComponentInParent<BradaRo.UI.ResponsiveSceneLayout>();
            if (scale != null)
            {
                scale.ApplyLayout();
            }
        }

        /// <summary>
        /// Clones GroupsButton so the new button keeps its look, and places the copy just after it
        /// in sibling order. The early return stops a second copy from being made if one named
        /// ComputerButton already exists.
        /// </summary>
        private void CreateComputerButton()
        {
            Transform groupsButton = transform.Find("GroupsButton");
            if (groupsButton == null || transform.Find("ComputerButton") != null)
            {
                return;
            }

            GameObject copy = Instantiate(groupsButton.gameObject, transform, false);
            copy.name = "ComputerButton";
            copy.transform.SetSiblingIndex(groupsButton.GetSiblingIndex() + 1);
            var button = copy.GetComponent<Button>();
            var label = copy.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (button == null || label == null)
            {
                // A copy without a Button or a text label cannot be wired up, so it is destroyed
                // rather than left in the menu.
                Destroy(copy);
                return;
            }

            // Instantiate also copies the serialized click listeners of GroupsButton, so the event
            // is replaced; otherwise clicking would open groups as well.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(PlayAgainstComputer);
            // The caption depends on whether KingBotContext still holds a bot match that is not
            // complete at the current UTC time.
            label.text = KingBotContext.Match != null &&
                !KingBotContext.Match.IsMatchComplete(System.DateTime.UtcNow)
                ? "BİLGİSAYARLA DEVAM ET" : "BİLGİSAYARA KARŞI OYNA";
            label.enableAutoSizing = true;
            // Auto-sizing may only shrink the text: the largest size is the current one and the
            // smallest is 14.
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = 14f;
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            label.margin = new Vector4(14f, 0f, 14f, 0f);
        }

        public void PlayAgainstComputer()
        {
            // Stops the end-vote polling and any pending server requests before the bot game scene
            // is loaded.
            StopAllCoroutines();
            KingBotContext.Begin();
            SceneManager.LoadScene("KingGame");
        }

        /// <summary>
        /// Sets the named child to 500 by 90 at x = -460 and keeps its y. The label font is
        /// multiplied by 1.3 on each call, so a size of 30 becomes 39.
        /// </summary>
        private void ConfigureButton(string objectName)
        {
            Transform child = transform.Find(objectName);
            if (child == null)
            {
                return;
            }
            var rect = child as RectTransform;
            if (rect != null)
            {
                rect.sizeDelta = new Vector2(500f, 90f);
                rect.anchoredPosition = new Vector2(-460f, rect.anchoredPosition.y);
            }
            var label = child.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null)
            {
                label.fontSize *= 1.3f;
            }
        }

        private void SetVerticalPosition(string objectName, float y)
        {
            var rect = transform.Find(objectName) as RectTransform;
            if (rect != null)
            {
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y);
            }
        }

        /// <summary>
        /// A failed request leaves the stored keys in place and the continue button hidden. The
        /// stored match is cleared only when the server answers and the match is not King, is
        /// Finished, or does not list this player.
        /// </summary>
        private System.Collections.IEnumerator ValidateStoredMatch(string matchId, string playerId)
        {
            using var request = UnityEngine.Networking.UnityWebRequest.Get("https://www.cardtable.example/api/matches/" + matchId);
            ServerConfig.AddSession(request);
            yield return request.SendWebRequest();

            if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                yield break;

            // JsonUtility returns null for an empty body, so the null checks below treat that case
            // as "not a King match", which clears the stored keys.
            var match = JsonUtility.FromJson<OnlineMatchDto>(request.downloadHandler.text);
            bool isParticipant = false;
            if (match?.participants != null)
            {
                foreach (var p in match.participants)
                    if (p.playerId == playerId) { isParticipant = true; break; }
            }

            bool isKingMatch = match != null &&
                string.Equals(match.gameType, AppGameType.King.ToString(),
                    System.StringComparison.OrdinalIgnoreCase);

            if (!isKingMatch ||
                string.Equals(match.status, "Finished",
                    System.StringComparison.OrdinalIgnoreCase) ||
                !isParticipant)
            {
                ClearStoredKingMatch();
                yield break;
            }

            // The id is taken from the server reply, not from PlayerPrefs; every later URL uses
            // this value.
            resumableMatchId = match.matchId;
            if (continueButton != null) continueButton.gameObject.SetActive(true);
            if (endMatchButton != null) endMatchButton.gameObject.SetActive(true);
            CenterVisibleButtons();
            // Polling starts only here, after validation, and runs while resumableMatchId is not
            // blank.
            StartCoroutine(PollEndProposal());
        }

        /// <summary>
        /// Builds the hidden end-match button and a hidden proposal panel with a message, an accept
        /// button and a reject button. The end-match button and the accept button share the same
        /// toggle vote handler.
        /// </summary>
        private void CreateEndMatchControls()
        {
            endMatchButton = CreateRuntimeButton(
                "EndMatchButton", "MAÇI BİTİRMEYİ ÖNER", new Vector2(-460f, 0f),
                new Vector2(500f, 90f), ToggleEndProposalVote);
            endMatchButton.gameObject.SetActive(false);

            endProposalPanel = new GameObject("EndProposalPanel",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            endProposalPanel.transform.SetParent(transform, false);
            var panel = (RectTransform)endProposalPanel.transform;
            panel.anchoredPosition = new Vector2(260f, 40f);
            panel.sizeDelta = new Vector2(500f, 250f);
            endProposalPanel.GetComponent<Image>().color = new Color(0.20f, 0.03f, 0.05f, 0.97f);

            var messageObject = new GameObject("Message",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TMPro.TextMeshProUGUI));
            messageObject.transform.SetParent(endProposalPanel.transform, false);
            ((RectTransform)messageObject.transform).anchoredPosition = new Vector2(0f, 55f);
            ((RectTransform)messageObject.transform).sizeDelta = new Vector2(450f, 100f);
            endProposalText = messageObject.GetComponent<TMPro.TMP_Text>();
            endProposalText.fontSize = 25f;
            endProposalText.color = Color.white;
            endProposalText.alignment = TMPro.TextAlignmentOptions.Center;

            acceptEndButton = CreateRuntimeButton("Accept", "TAMAM",
                new Vector2(-120f, -65f), new Vector2(190f, 65f),
                ToggleEndProposalVote, endProposalPanel.transform);
            CreateRuntimeButton(
                "Reject", "RED", new Vector2(120f, -65f),
                new Vector2(190f, 65f), RejectEndProposal,
                endProposalPanel.transform);
            endProposalPanel.SetActive(false);
        }

        /// <summary>
        /// Makes a bordered-free button with a burgundy Image and a bold centered label stretched
        /// over its whole rect. With no parent given, it is attached to this menu.
        /// </summary>
        private Button CreateRuntimeButton(string name, string caption, Vector2 position,
            Vector2 size, UnityEngine.Events.UnityAction action, Transform parent = null)
        {
            var buttonObject = new GameObject(name, typeof(RectTransform),
                typeof(CanvasRenderer), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(parent != null ? parent : transform, false);
            var rect = (RectTransform)buttonObject.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            buttonObject.GetComponent<Image>().color = new Color(0.48f, 0.07f, 0.11f);
            var button = buttonObject.GetComponent<Button>();
            button.onClick.AddListener(action);
            var textObject = new GameObject("Text", typeof(RectTransform),
                typeof(CanvasRenderer), typeof(TMPro.TextMeshProUGUI));
            textObject.transform.SetParent(buttonObject.transform, false);
            var textRect = (RectTransform)textObject.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // Zero offsets with anchors 0 to 1 make the label fill the button exactly.
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;
            var text = textObject.GetComponent<TMPro.TMP_Text>();
            text.text = caption;
            text.fontSize = 25f;
            text.color = Color.white;
            text.fontStyle = TMPro.FontStyles.Bold;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            return button;
        }

        private System.Collections.IEnumerator PollEndProposal()
        {
            // Each pass waits for the request to finish and then one more second, so requests
            // never overlap and arrive at most about once per second.
            while (!string.IsNullOrWhiteSpace(resumableMatchId))
            {
                yield return LoadEndProposal();
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Reads the match state and sets one of three views. With no voters, the propose button
        /// shows. When this player is the first voter, the same button becomes a withdraw button
        /// with a count. Otherwise the panel shows who proposed and whether this player has already
        /// accepted.
        /// </summary>
        private System.Collections.IEnumerator LoadEndProposal()
        {
            string url = "https://www.cardtable.example/api/king-matches/" + resumableMatchId +
                         "/initial-state?playerId=" + currentPlayerId;
            using var request = UnityEngine.Networking.UnityWebRequest.Get(url);
            AddSessionHeader(request);
            ServerConfig.AddSession(request);
            yield return request.SendWebRequest();
            if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                yield break;
            }
            var state = JsonUtility.FromJson<KingInitialStateDto>(request.downloadHandler.text);
            // A missing list or a failed parse counts as no proposal.
            var voters = state?.endVoterPlayerIds ?? System.Array.Empty<string>();
            if (voters.Length == 0)
            {
                endProposalPanel.SetActive(false);
                endMatchButton.gameObject.SetActive(true);
                SetButtonText(endMatchButton, "MAÇI BİTİRMEYİ ÖNER");
                yield break;
            }
            // The first id in the voter list is treated as the proposer. For example, voters [me,
            // other] makes this player the proposer, and the button shows the count 2/3.
            bool proposer = voters[0] == currentPlayerId;
            bool voted = System.Array.Exists(voters, id => id == currentPlayerId);
            if (proposer)
            {
                endProposalPanel.SetActive(false);
                endMatchButton.gameObject.SetActive(true);
                SetButtonText(endMatchButton,
                    "ÖNERİYİ GERİ AL (" + voters.Length + "/3)");
                yield break;
            }
            endMatchButton.gameObject.SetActive(false);
            endProposalPanel.SetActive(true);
            string playerName = GetPlayerName(state.participants, voters[0]);
            endProposalText.text = playerName + " oyuncusu maçı bitirmeyi öneriyor";
            // Once this player is in the voter list, the accept button is disabled and shows the
            // accepted caption.
            acceptEndButton.interactable = !voted;
            SetButtonText(acceptEndButton, voted ? "KABUL EDİLDİ" : "TAMAM");
        }

        /// <summary>
        /// Both the propose button and the accept button use this. The same action also serves to
        /// withdraw, as the proposer's button caption shows.
        /// </summary>
        public void ToggleEndProposalVote()
        {
            StartCoroutine(SendEndProposalRequest("end-vote"));
        }

        public void RejectEndProposal()
        {
            StartCoroutine(SendEndProposalRequest("reject-end-vote"));
        }

        /// <summary>
        /// Posts JSON that carries only the player id to the given action of the current match. On
        /// success it reloads the proposal state right away instead of waiting for the next poll. A
        /// failed post changes nothing on screen.
        /// </summary>
        private System.Collections.IEnumerator SendEndProposalRequest(string action)
        {
            var body = new KingEndVoteRequestDto();
            body.playerId = currentPlayerId;
            var bytes = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(body));
            using var request = new UnityEngine.Networking.UnityWebRequest(
                "https://www.cardtable.example/api/king-matches/" + resumableMatchId + "/" + action, "POST");
            request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bytes);
            request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            AddSessionHeader(request);
            ServerConfig.AddSession(request);
            yield return request.SendWebRequest();
            if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                yield return LoadEndProposal();
            }
        }

        /// <summary>
        /// A missing token is sent as an empty header value.
        /// </summary>
        private static void AddSessionHeader(UnityEngine.Networking.UnityWebRequest request)
        {
            request.SetRequestHeader("X-Session-Token", PlayerPrefs.GetString("AccountSessionToken", ""));
        }

        private static void SetButtonText(Button button, string value)
        {
            if (button == null)
            {
                return;
            }
            var text = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (text != null) text.text = value;
        }

        /// <summary>
        /// Stacks the active buttons among the six listed, in that order, at 500 by 90 with a
        /// 20-unit gap, centered on y = 0. For three buttons, startY = (270 + 40 - 90) * 0.5 = 110,
        /// so they sit at 110, 0 and -110.
        /// </summary>
        private void CenterVisibleButtons()
        {
            string[] names = {
                "ContinueButton", "EndMatchButton", "GroupsButton",
                "ComputerButton", "SettingsButton", "BackToGamesButton"
            };
            var visibleButtons = new System.Collections.Generic.List<RectTransform>();
            foreach (string name in names)
            {
                Transform child = transform.Find(name);
                // activeSelf is checked, so a button hidden in Start is skipped and the buttons
                // that remain close up.
                if (child != null && child.gameObject.activeSelf &&
                    child is RectTransform rect)
                {
                    visibleButtons.Add(rect);
                }
            }
            if (visibleButtons.Count == 0) return;
            float startY = (visibleButtons.Count * 90f + (visibleButtons.Count - 1) * 20f -
                            90f) * 0.5f;
            for (int i = 0; i < visibleButtons.Count; i++)
            {
                var rect = visibleButtons[i];
                rect.sizeDelta = new Vector2(500f, 90f);
                rect.anchoredPosition = new Vector2(-460f, startY - i * 110f);
            }
        }

        /// <summary>
        /// Falls back to a generic caption when the list is missing or no participant matches the
        /// id.
        /// </summary>
        private static string GetPlayerName(OnlineMatchParticipantDto[] participants,
            string playerId)
        {
            if (participants != null)
            {
                foreach (var p in participants)
                {
                    if (p.playerId == playerId) return p.displayName;
                }
            }
            return "Bir oyuncu";
        }

        /// <summary>
        /// Does nothing until a match has been validated. Otherwise it stores the match as the
        /// current King match, marks it as neither spectated nor random, and removes any watch id.
        /// It saves before loading the scene.
        /// </summary>
        public void ContinueMatch()
        {
            if (string.IsNullOrWhiteSpace(resumableMatchId)) return;
            PlayerPrefs.SetString("CurrentMatchId", resumableMatchId);
            PlayerPrefs.SetString("CurrentGameType", AppGameType.King.ToString());
            PlayerPrefs.SetInt("IsSpectator", 0);
            PlayerPrefs.SetInt("IsRandomMatch", 0);
            PlayerPrefs.DeleteKey("KingWatchMatchId");
            PlayerPrefs.Save();
            KingBotContext.Leave();
            SceneManager.LoadScene("KingGame");
        }

        /// <summary>
        /// Removes only the match and game-type keys; the stored player id is kept.
        /// </summary>
        private static void ClearStoredKingMatch()
        {
            PlayerPrefs.DeleteKey("CurrentMatchId");
            PlayerPrefs.DeleteKey("CurrentGameType");
            PlayerPrefs.Save();
        }

        public void OpenMyGroups()
        {
            GroupNavigationContext.OpenForGame();
            // When the guest check returns true, the groups scene is not loaded here.
            if (GuestAccount.RequireRegisteredAccount(SelectedGameContext.MyGroupsScene)) return;
            SceneManager.LoadScene(SelectedGameContext.MyGroupsScene);
        }

        public void OpenSettings()
        {
            SettingsNavigationContext.Open();
        }

        public void BackToGameSelection()
        {
            SceneManager.LoadScene("GameSelection");
        }
    }
}
