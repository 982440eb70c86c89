/*
 * Runs the King card table scene. It either plays a local match against bots or follows a server
 * match by polling, and it redraws the whole table from each state snapshot. Start styles the
 * scene objects, builds the popups at runtime and then starts one of two loops: LocalMatchLoop
 * ticks the bots and rebuilds the state every quarter second, while RefreshStateLoop fetches the
 * match state half a second after each request finishes. Every snapshot goes through ApplyState,
 * which stores LatestState, handles finished, cancelled and invalid states first, then calls the
 * Render methods in order and decides which contract panels are visible. Player actions (contract,
 * card, rematch vote, end vote, leaving) are either POSTed as JSON with a session header or
 * applied to the local match, and each is followed by an immediate state refresh. Seat numbers
 * from the state are absolute; RelativeSeat turns them into panel indexes 0 to 3 for bottom (the
 * viewer), right, top and left.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace BradaRo.King
{
    /// <summary>
    /// The component lives on the game canvas root. Nearly every lookup uses transform.Find with
    /// fixed child names such as PlayerBottom, CardTable, LocalHand, ContractPanel and DealSummary,
    /// so renaming a scene object quietly disables the code that depends on it rather than
    /// throwing.
    /// </summary>
    public class KingGameController : MonoBehaviour
    {
        private void Awake()
        {
            // Keeping the player loop running in the background lets the polling coroutines, the
            // toast timers and the disconnect countdown continue while the window is unfocused.
            Application.runInBackground = true;
        }

        /// <summary>
        /// Base route for every server call. Each action appends the match id and an action segment
        /// (initial-state, contract, play-card, end-vote, rematch-vote, leave).
        /// </summary>
        private const string KingMatchesUrl = "https://api.cardtable.example/api/king-matches";
        /// <summary>
        /// Contract codes 0 to 6 double as indexes into the server's availableContracts array and
        /// into the button-name and label arrays in RenderContractAvailability and
        /// RenderContractSummary, so their order has to stay in step with those arrays. NoTrumpSuit
        /// is the suit value sent with every non-trump contract.
        /// </summary>
        private const int NoTricksContract = 0, NoHeartsContract = 1, NoQueensContract = 2, NoMenContract = 3,
            LastTwoContract = 4, RifkiContract = 5, TrumpContract = 6, NoTrumpSuit = -1;
        /// <summary>
        /// Suit codes as they arrive in card DTOs. They index the symbol array in CardText and are
        /// reordered for display by SuitSortOrder.
        /// </summary>
        private const int Clubs = 0, Diamonds = 1, Hearts = 2, Spades = 3;

        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text contractText;
        [SerializeField] private TMP_Text dealText;
        /// <summary>
        /// Destroyed and set to null by RemoveLegacyScoreUi during Start, so every score-panel
        /// method guards against null.
        /// </summary>
        [SerializeField] private GameObject scorePanel;
        [SerializeField] private GameObject contractPanel;
        [SerializeField] private GameObject trumpSuitPanel;
        [SerializeField] private Button endVoteButton;
        /// <summary>
        /// Ids read from PlayerPrefs for online play. In bot mode they hold a fixed non-GUID match
        /// id and the local seat id, and the GUID checks elsewhere use that to tell the two modes
        /// apart.
        /// </summary>
        private string currentMatchId;
        private string currentPlayerId;
        /// <summary>
        /// Tracks which table cards have already had their fly-in animation. Keys have the form
        /// seat:suit:rank and the set is cleared when the deal number changes, so each played card
        /// animates once per deal.
        /// </summary>
        private int observedTrickDealNumber = -1;
        private readonly System.Collections.Generic.HashSet<string> observedTableCards =
            new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Suit and rank of the card the local player has just played, or -1 when there is none.
        /// RenderCurrentTrick clears them when the card appears on the table and skips its own
        /// fly-in, because AnimateCardFromHandAndSend has already moved the card from the hand.
        /// </summary>
        private int pendingLocalSuit = -1;
        private int pendingLocalRank = -1;
        /// <summary>
        /// True while AnimateTrickToWinner moves cloned cards. RenderCurrentTrick does nothing
        /// while it is set, and card plays are refused.
        /// </summary>
        private bool trickAnimationRunning;
        /// <summary>
        /// Key of the last completed trick that was animated, so repeated polls during the show
        /// window do not restart the animation.
        /// </summary>
        private string lastAnimatedTrickKey = string.Empty;
        /// <summary>
        /// True from the moment a card leaves the hand until its submission returns. It blocks
        /// further plays and makes RenderHand treat every card as unplayable.
        /// </summary>
        private bool cardSubmissionRunning;
        /// <summary>
        /// Set by the first valid in-progress state. RefreshImmediatelyAfterResume waits for it so
        /// it does not race the first load.
        /// </summary>
        private bool initialStateReady;
        /// <summary>
        /// Unscaled time before which SubmitContract rejects clicks. It is set 0.8 s ahead each
        /// time the contract panel goes from hidden to shown.
        /// </summary>
        private float contractInputEnabledAt;
        /// <summary>
        /// True while the trump suit panel is open. ApplyState keeps that panel up and the contract
        /// panel hidden as long as it is set.
        /// </summary>
        private bool choosingTrumpSuit;
        private GameObject contractConfirmationPanel;
        private TMP_Text contractConfirmationText;
        /// <summary>
        /// Contract and suit waiting for confirmation, -1 when nothing is pending.
        /// ConfirmContractSelection sends them, and a successful send or a cancel resets them.
        /// </summary>
        private int pendingContract = -1;
        private int pendingTrumpSuit = -1;
        /// <summary>
        /// Guards against sending the same contract twice while a request is in flight. While it is
        /// set, ApplyState also keeps the contract panel hidden.
        /// </summary>
        private bool contractSubmissionInProgress;
        /// <summary>
        /// Text and unscaled expiry time of the last end-vote result written onto the end-vote
        /// button.
        /// </summary>
        private string endVoteFeedback = string.Empty;
        private float endVoteFeedbackUntil;
        /// <summary>
        /// Shared by all instances and built lazily, so the 64×64 circle texture is created once
        /// per run.
        /// </summary>
        static Sprite circleButtonSprite;
        /// <summary>
        /// Index i is the relative seat (0 bottom, 1 right, 2 top, 3 left). The colour array keeps
        /// each frame's resting colour so Update can restore it when the turn highlight moves away.
        /// </summary>
        private readonly Image[] playerFrames = new Image[4];
        private readonly Color[] playerFrameColors = new Color[4];
        /// <summary>
        /// Relative seat whose frame pulses in Update; -1 means no frame pulses.
        /// </summary>
        private int highlightedRelativeSeat = -1;
        private static Sprite triangleMarkerSprite;
        private static Sprite leadCardGlowSprite;
        Image leadCardGlow;
        /// <summary>
        /// Set once a leave request has been sent, so the request goes out at most once until the
        /// app resumes from pause.
        /// </summary>
        private bool presenceExitSent;
        private GameObject matchClosedPanel;
        private GameObject disconnectWarningPanel;
        private TMP_Text disconnectWarningText;
        /// <summary>
        /// The disconnect popup keeps the name, the countdown start time and whether the player
        /// exited for good. UpdateDisconnectWarningCountdown rebuilds the text from these fields
        /// every frame.
        /// </summary>
        private string disconnectWarningPlayerName = string.Empty;
        private System.DateTime disconnectWarningStartedAt;
        private bool disconnectWarningIsExit;
        private GameObject toastPanel;
        private TMP_Text toastText;
        private Coroutine toastRoutine;
        /// <summary>
        /// Holds dealNumber:redealCount of the last redeal toast, so each redeal is announced once.
        /// </summary>
        private string lastRedealNoticeKey = string.Empty;
        private GameObject rematchPanel;
        private TMP_Text rematchText;
        private Button rematchYesButton;
        private Button rematchNoButton;
        /// <summary>
        /// rematchVoteSubmitting disables the vote buttons while a vote request is pending.
        /// rematchTransitionStarted makes sure only one of SendRematchVote and ApplyState switches
        /// to the rematch scene.
        /// </summary>
        private bool rematchVoteSubmitting;
        private bool rematchTransitionStarted;
        /// <summary>
        /// Exact ordinal match against the current player id. It serves as the predicate for
        /// searching the end-vote voter list.
        /// </summary>
        private bool IsLocalPlayerId(string playerId) { return playerId == currentPlayerId; }
        /// <summary>
        /// PlayerPrefs key holding the id of a match the user chose to watch. Start treats the
        /// session as spectating when it equals the current match id.
        /// </summary>
        private const string WatchMatchKey = "KingWatchMatchId";
        /// <summary>
        /// Starts from the PlayerPrefs guess and is then overwritten by every snapshot's
        /// isSpectator flag.
        /// </summary>
        private bool spectating;
        private bool spectatorNoticeShown;
        private MatchReactions reactions;
        /// <summary>
        /// shownTrickKey identifies the completed trick currently displayed.
        /// shownTrickUntilRealtime is the local realtime deadline computed for it in
        /// IsCompletedTrickVisible.
        /// </summary>
        private string shownTrickKey = "";
        private float shownTrickUntilRealtime;
        /// <summary>
        /// Both are non-null only in bot mode. Many methods branch on localMatch != null to choose
        /// between local calls and HTTP.
        /// </summary>
        KingLocalMatch localMatch;
        KingBotDriver localBots;

        /// <summary>
        /// Call order matters. ApplyLookPalette runs first because the panel and corner-table
        /// builders read its colour fields. EnsureRuntimeReferences runs before
        /// ApplyCompactContractLayout, which needs contractPanel. EnsureContractConfirmationPanel
        /// must run before any state is applied, since ApplyState reads the confirmation panel
        /// without a null check. CachePlayerFrames runs last so it records the colours
        /// EnsurePlayerPanelStyles has just set.
        /// </summary>
        private void Start()
        {
            SelectedGameContext.Select(AppGameType.King);
            ApplyLookPalette();
            KingBurgundyTheme.Apply(transform, "SceneThemes/KingGame");

            ApplyKingTableStyle();
            EnsureRuntimeReferences();
            ApplyGameHeaderLayout();
            EnsurePlayerPanelStyles();
            ApplyAdaptivePlayerPanelLayout();
            EnsureContractConfirmationPanel();
            EnsureRematchPanel();
            PositionMenuButton();
            RemoveLegacyScoreUi();
            ApplyCompactContractLayout();
            CachePlayerFrames();

            // Placeholder header text shown until the first state arrives.
            SetText(contractText, "BEKLENİYOR");
            SetText(dealText, "BEKLENİYOR");
            // Every choice panel starts hidden; ApplyState reopens whichever one the state calls
            // for.
            if (scorePanel != null) scorePanel.SetActive(false);
            if (contractPanel != null) contractPanel.SetActive(false);
            if (trumpSuitPanel != null) trumpSuitPanel.SetActive(false);

            // Play vs bots never touches the backend: the whole match runs locally.
            if (KingBotContext.Active) { StartLocalMatch(); return; }

            // Both ids come from the menu scenes through PlayerPrefs, and missing keys read as
            // empty strings.
            currentMatchId = PlayerPrefs.GetString("CurrentMatchId", "");
            currentPlayerId = PlayerPrefs.GetString("PlayerId", "");

            // Unless both ids parse as GUIDs the scene is only a preview: it shows a static status
            // and never starts polling. Opening the scene with no stored match, for example, stops
            // here.
            if (!System.Guid.TryParse(currentMatchId, out _) ||
                !System.Guid.TryParse(currentPlayerId, out _))
            {
                SetText(statusText, "King sahne önizlemesi");
                return;
            }

            // An early guess used for the first status line. The first snapshot's isSpectator
            // value replaces it.
            spectating = PlayerPrefs.GetString(WatchMatchKey, "") == currentMatchId;
            SetText(statusText, spectating ? "Masaya bağlanılıyor..." : "Kartlar dağıtılıyor...");
            AttachReactions();
            // Polling runs for the scene's lifetime. Only StopAllCoroutines in the exit paths ends
            // it.
            StartCoroutine(RefreshStateLoop());
        }

        void AttachReactions()
        {
            // Idempotent, so the reaction bar is created once per controller.
            if (reactions != null) return;
            reactions = MatchReactions.Create(transform, currentMatchId, currentPlayerId);
            var back = transform.Find("BackButton") as RectTransform;
            var r = reactions.ButtonRect;
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);
            // The button sits just right of the back button: x = 18 (the back button's margin set
            // in PositionMenuButton) + back width + 6. A 190-pixel width and a 60-pixel height are
            // assumed when there is no BackButton.
            r.anchoredPosition = new Vector2(18f + (back != null ? back.rect.width : 190f) + 6f, -18f);
            r.sizeDelta = new Vector2(170f, back != null ? back.rect.height : 60f);
            if (back != null) reactions.StyleButtonLike(back.gameObject);
            // Spectators see reactions but cannot send them. ApplyState refreshes this on every
            // snapshot.
            reactions.SetCanSend(!spectating);
            // Table order: bottom player is the local seat, then clockwise.
            reactions.SeatAnchor = (seat, senderId) =>
            {
                // Reads LatestState when a reaction arrives, so the seat mapping always follows
                // the newest snapshot.
                var st = LatestState;
                if (st == null) return null;
                // A negative seat means the sender's seat is unknown. It is looked up by player id
                // in the participants list, ignoring case.
                if (seat < 0 && st.participants != null)
                {
                    foreach (var p in st.participants)
                        if (string.Equals(p.playerId, senderId, System.StringComparison.OrdinalIgnoreCase)) seat = p.seatIndex;
                }
                // Seats outside 0 to 3, including an unresolved -1, give no anchor.
                if (seat < 0 || seat > 3) return null;
                string[] panels = { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" };
                // Converts the absolute seat into the viewer's panel. For example, with the viewer
                // at seat 2 and the sender at seat 0, RelativeSeat gives (0−2+4)%4 = 2, which is
                // PlayerTop.
                return transform.Find(panels[RelativeSeat(st.playerSeat, seat)]) as RectTransform;
            };
        }

        void StartLocalMatch()
        {
            localMatch = KingBotContext.Match;
            // A stored match is reused unless it is null or already complete, so returning to the
            // scene continues an unfinished bot game. Otherwise a new match starts with the
            // player's display name, or a fallback, plus three bot names, seeded from the system
            // tick count.
            if (localMatch == null || localMatch.IsMatchComplete(System.DateTime.UtcNow))
            {
                var name = PlayerPrefs.GetString("PlayerDisplayName", "");
                localMatch = new KingLocalMatch(new[] {
                    string.IsNullOrWhiteSpace(name) ? "Sen" : name, "Ali", "Ayşe", "Can" },
                    System.Environment.TickCount);
                KingBotContext.Match = localMatch;
            }
            localBots = new KingBotDriver();
            // A non-GUID match id, so the GUID-guarded paths (resume refresh, presence exit, the
            // leave request in BackToKingMenu) skip themselves in bot mode.
            currentMatchId = "yerel";
            // The human is seat 0 of the local match, matching the BuildState(0, …) call in
            // RefreshLocalState.
            currentPlayerId = KingLocalMatch.SeatId(0);
            spectating = false;
            SetText(statusText, "Kartlar dağıtılıyor...");
            StartCoroutine(LocalMatchLoop());
        }

        IEnumerator LocalMatchLoop()
        {
            // Scaled-time waits, so a higher Time.timeScale also speeds up the bot loop itself.
            yield return new WaitForSeconds(0.5f);
            while (true)
            {
                // Each tick lets the bots act and then renders the resulting state.
                RefreshLocalState(letBotsPlay: true);
                yield return new WaitForSeconds(0.25f);
            }
        }

        void RefreshLocalState(bool letBotsPlay)
        {
            // The speed factor never goes below 1, so slowing time never lengthens the pauses. At
            // timeScale 2 the trick stays visible for 1 s, the deal summary for 2.5 s and the
            // redeal notice for 2 s.
            double speed = System.Math.Max(1.0, Time.timeScale);
            localMatch.TrickShowSeconds = 2.0 / speed;
            localMatch.DealSummarySeconds = 5.0 / speed;
            localMatch.RedealNoticeSeconds = 4.0 / speed;
            var now = System.DateTime.UtcNow;
            // Called with letBotsPlay false right after the human acts, so their move shows at
            // once before any bot replies.
            if (letBotsPlay) localBots.Tick(localMatch, now, speed);
            // Builds the snapshot as seen from seat 0 and sends it through the same ApplyState
            // path as a server response.
            ApplyState(localMatch.BuildState(0, now));
        }

        private void PositionMenuButton()
        {
            // Nothing happens if the scene has no BackButton rect.
            if (!(transform.Find("BackButton") is RectTransform button)) return;

            button.anchorMin = button.anchorMax = new Vector2(0, 1);
            button.pivot = new Vector2(0, 1);
            button.anchoredPosition = new Vector2(18f, -18f);
        }

        private void Update()
        {
            // Runs every frame but returns at once unless the disconnect popup is visible.
            UpdateDisconnectWarningCountdown();
            // Oscillates between 0 and 1 at 5 radians per second of unscaled time (about a 1.26 s
            // period), so the pulse continues when the game is paused or sped up.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            Color accent = new Color(1f, 0.78f, 0.24f, 1f);
            Color highlighted = Color.Lerp(turnBaseColor, accent, pulse);
            // Only the highlighted seat's frame is blended toward gold. Every other frame is reset
            // to its cached colour, which removes the highlight once the turn moves on.
            for (int i = 0; i < playerFrames.Length; i++)
                if (playerFrames[i] != null) playerFrames[i].color = i == highlightedRelativeSeat
                    ? highlighted : playerFrameColors[i];
        }

        private void CachePlayerFrames()
        {
            string[] names = { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" };
            for (int i = 0; i < names.Length; i++)
            {
                // Missing panels leave a null entry, which Update skips.
                Transform t = transform.Find(names[i]);
                playerFrames[i] = t != null ? t.GetComponent<Image>() : null;
                if (playerFrames[i] != null) playerFrameColors[i] = playerFrames[i].color;
            }
        }

        /// <summary>Finds optional panels by their stable hierarchy names when used as a scene component.</summary>
        private void EnsureRuntimeReferences()
        {
            // Only fields left unassigned in the inspector are filled in, from children with these
            // exact names.
            if (contractPanel == null)
            {
                Transform found = transform.Find("ContractPanel");
                if (found != null) contractPanel = found.gameObject;
            }
            if (trumpSuitPanel == null)
            {
                Transform found = transform.Find("TrumpSuitPanel");
                if (found != null) trumpSuitPanel = found.gameObject;
            }
        }

        /// <summary>Removes the obsolete score button and score panel.</summary>
        private void RemoveLegacyScoreUi()
        {
            // Destroy only takes effect at the end of the frame, so the field is set to null at
            // once. The score-panel null checks then skip it even later in this same Start call.
            Transform legacyButton = transform.Find("ScoreButton");
            if (legacyButton != null) Destroy(legacyButton.gameObject);
            if (scorePanel != null)
            {
                Destroy(scorePanel);
                scorePanel = null;
            }
        }

        /// <summary>Creates a generic two-choice confirmation before an irreversible contract is submitted.</summary>
        private void EnsureContractConfirmationPanel()
        {
            // Built unconditionally and only once, from Start. The Confirm and Cancel buttons sit
            // 140 pixels either side of centre, below the message.
            contractConfirmationPanel = new GameObject("ContractConfirmationPanel",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            contractConfirmationPanel.transform.SetParent(transform, false);
            RectTransform panel = (RectTransform)contractConfirmationPanel.transform;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(660f, 300f);
            contractConfirmationPanel.GetComponent<Image>().color = new Color(0.16f, 0.025f, 0.045f, 0.98f);
            AddPopupFrame(contractConfirmationPanel);

            contractConfirmationText = CreateConfirmationText(contractConfirmationPanel.transform, "Message",
                new Vector2(0f, 55f), new Vector2(580f, 120f), 29f);
            CreateConfirmationButton("Confirm", "EVET", new Vector2(-140f, -75f), ConfirmContractSelection);
            CreateConfirmationButton("Cancel", "İPTAL", new Vector2(140f, -75f), CancelContractSelection);
            // Hidden until SubmitContract fills in the message and shows it.
            contractConfirmationPanel.SetActive(false);
        }

        /// <summary>Creates the rematch vote panel.</summary>
        private void EnsureRematchPanel()
        {
            // Returns early when the panel exists, so RenderRematchPanel can call it on every
            // finished-match snapshot.
            if (rematchPanel != null) return;

            rematchPanel = new GameObject("RematchPanel",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Outline));
            rematchPanel.transform.SetParent(transform, false);
            RectTransform panel = (RectTransform)rematchPanel.transform;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(620f, 350f);
            rematchPanel.GetComponent<Image>().color = new Color(0.16f, 0.025f, 0.045f, 0.97f);
            Outline panelOutline = rematchPanel.GetComponent<Outline>();
            panelOutline.effectColor = new Color(0.72f, 0.43f, 0.12f, 1f);
            panelOutline.effectDistance = new Vector2(2f, -2f);

            rematchText = CreateConfirmationText(rematchPanel.transform, "Message",
                new Vector2(0f, 95f), new Vector2(560f, 115f), 30f);
            rematchYesButton = CreatePanelButton(rematchPanel.transform, "Yes", "EVET",
                new Vector2(-135f, -20f), () => SubmitRematchVote(true));
            rematchNoButton = CreatePanelButton(rematchPanel.transform, "No", "HAYIR",
                new Vector2(135f, -20f), () => SubmitRematchVote(false));

            Button share = CreatePanelButton(rematchPanel.transform, "Share", "SONUCU PAYLAŞ",
                new Vector2(0f, -112f), ShareResult);
            RectTransform shareRect = (RectTransform)share.transform;
            shareRect.sizeDelta = new Vector2(490f, 64f);
            share.GetComponent<Image>().color = new Color(0.36f, 0.24f, 0.09f, 1f);
            TMP_Text shareText = share.GetComponentInChildren<TMP_Text>(true);
            shareText.rectTransform.sizeDelta = new Vector2(470f, 64f);
            // The share button is widened to 490 pixels with wrapping off, so its caption stays on
            // one line.
            shareText.textWrappingMode = TextWrappingModes.NoWrap;

            rematchPanel.SetActive(false);
        }

        private void ShareResult()
        {
            var st = LatestState;
            // Needs all four seat scores; anything shorter does nothing.
            if (st == null || st.scores == null || st.scores.Length < 4) return;
            // The highest total; every seat with this score is flagged in the share card, so ties
            // all get the mark.
            int best = Mathf.Max(st.scores);
            var order = new System.Collections.Generic.List<int> { 0, 1, 2, 3 };
            // Sorts by score descending and breaks ties by lower seat index. For example, scores
            // {-20, 150, 150, -280} give the order 1, 2, 0, 3.
            order.Sort((a, b) => st.scores[b] != st.scores[a] ? st.scores[b].CompareTo(st.scores[a]) : a.CompareTo(b));
            var rows = new System.Collections.Generic.List<ResultCard.Row>();
            foreach (var s in order)
                rows.Add(new ResultCard.Row(GetPlayerName(st.participants, s),
                    (st.scores[s] > 0 ? "+" : "") + st.scores[s], st.scores[s] == best));
            // A draw flag or a negative winner seat gives the draw title; otherwise the title uses
            // the winner's upper-cased name.
            string title = st.isDraw || st.winnerSeat < 0
                ? "BERABERE!" : ResultCard.Upper(GetPlayerName(st.participants, st.winnerSeat)) + " KAZANDI!";
            // When Share reports failure, the log line depends on whether a fallback value came
            // back.
            if (!ResultCard.Share(AppGameType.King, title, "20 dağıtım", rows, out string fallback))
                Debug.Log(fallback != null
                    ? "Sonuç kartı hazırlandı (bu cihazda paylaşma penceresi yok): " + fallback
                    : "Sonuç kartı hazırlanamadı.");
        }

        private Button CreatePanelButton(Transform parent, string name, string caption,
            Vector2 position, UnityEngine.Events.UnityAction action)
        {
            // A generic 220×72 panel button with a bold centred caption. Unlike
            // CreateConfirmationButton, it takes any parent and returns the Button so callers can
            // toggle it.
            GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)buttonObject.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(220f, 72f);
            buttonObject.GetComponent<Image>().color = new Color(0.55f, 0.08f, 0.13f, 1f);
            Button button = buttonObject.GetComponent<Button>();
            button.onClick.AddListener(action);
            TMP_Text text = CreateConfirmationText(buttonObject.transform, "Text", Vector2.zero, rect.sizeDelta, 27f);
            text.text = caption;
            text.fontStyle = FontStyles.Bold;
            return button;
        }

        private void RenderRematchPanel(KingInitialStateDto state)
        {
            EnsureRematchPanel();
            string myId = currentPlayerId;
            // The viewer's own vote is found by comparing ids without regard to case, separately
            // for the yes and no lists.
            bool localYes = state.rematchYesPlayerIds != null
                && System.Array.Exists(state.rematchYesPlayerIds, id =>
                string.Equals(id, myId, System.StringComparison.OrdinalIgnoreCase));
            bool localNo = state.rematchNoPlayerIds != null
                && System.Array.Exists(state.rematchNoPlayerIds, id =>
                string.Equals(id, myId, System.StringComparison.OrdinalIgnoreCase));
            // A missing yes list counts as zero.
            int yesCount = state.rematchYesPlayerIds?.Length ?? 0;

            if (localMatch != null)
            {
                // Bot match: seat 0 is the human, so winnerSeat 0 shows the congratulation line.
                // Both buttons are always enabled because a local vote simply reloads a scene.
                rematchText.text = (state.isDraw ? "MAÇ BERABERE BİTTİ"
                    : state.winnerSeat == 0 ? "TEBRİKLER, KAZANDIN!"
                    : "KAZANAN: " + GetPlayerName(state.participants, state.winnerSeat).ToUpperInvariant())
                    + "\nYENİDEN OYNAMAK İSTER MİSİN?";
                rematchYesButton.gameObject.SetActive(true);
                rematchNoButton.gameObject.SetActive(true);
                rematchYesButton.interactable = true;
                rematchNoButton.interactable = true;
                rematchPanel.SetActive(true);
                rematchPanel.transform.SetAsLastSibling();
                return;
            }

            // Spectators only see the live yes count out of four players; the vote buttons are
            // hidden.
            if (spectating)
            {
                rematchText.text = "MAÇ BİTTİ\nOyuncular yeni oyunu oyluyor\nEVET: " + yesCount + " / 4";
                rematchYesButton.gameObject.SetActive(false);
                rematchNoButton.gameObject.SetActive(false);
                rematchPanel.SetActive(true);
                rematchPanel.transform.SetAsLastSibling();
                return;
            }

            // Players see the running count plus their own choice, if they have made one. The
            // buttons stay disabled while a vote request is in flight.
            string choice = localYes ? "\nSeçiminiz: EVET" : localNo ? "\nSeçiminiz: HAYIR" : string.Empty;
            rematchText.text = "YENİ OYUN?\nEVET: " + yesCount + " / 4" + choice;
            rematchYesButton.interactable = !rematchVoteSubmitting;
            rematchNoButton.interactable = !rematchVoteSubmitting;
            rematchPanel.SetActive(true);
            rematchPanel.transform.SetAsLastSibling();
        }

        private void SubmitRematchVote(bool accept)
        {
            if (localMatch != null)
            {
                // Bot match: stopping every coroutine and clearing the stored match makes the
                // reloaded scene start a fresh local game. A No vote also leaves the bot context
                // before returning to the main menu.
                StopAllCoroutines();
                KingBotContext.Match = null;
                if (!accept) KingBotContext.Leave();
                SceneManager.LoadScene(accept ? "KingGame" : "KingMainMenu");
                return;
            }
            // Ignores extra clicks while the previous vote is still in flight.
            if (rematchVoteSubmitting) return;
            rematchVoteSubmitting = true;
            rematchYesButton.interactable = false;
            rematchNoButton.interactable = false;
            StartCoroutine(SendRematchVote(accept));
        }

        private IEnumerator SendRematchVote(bool accept)
        {
            var request = new KingRematchVoteRequestDto { playerId = currentPlayerId, accept = accept };
            string endpoint = $"{KingMatchesUrl}/{currentMatchId}/rematch-vote";
            // The body is the JSON of {playerId, accept}, with the session token header attached.
            using (UnityWebRequest webRequest = new UnityWebRequest(endpoint, "POST"))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
                webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.SetRequestHeader("Content-Type", "application/json");
                AddSessionHeader(webRequest);

                yield return webRequest.SendWebRequest();
                // Cleared before the result is checked, so even after a failure the next
                // RenderRematchPanel re-enables the buttons.
                rematchVoteSubmitting = false;
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    ShowToast("Yeni oyun seçimi gönderilemedi.", 2f);
                    yield break;
                }

                var response = JsonUtility.FromJson<KingRematchVoteResponseDto>(webRequest.downloadHandler.text);
                // A valid rematch id in the response means the new match is ready. The id is
                // stored, the spectator and random-match flags are cleared and the scene reloads.
                // Checking rematchTransitionStarted stops ApplyState from loading the scene a
                // second time.
                if (response != null && !rematchTransitionStarted &&
                    System.Guid.TryParse(response.rematchMatchId, out System.Guid rematchId))
                {
                    rematchTransitionStarted = true;
                    PlayerPrefs.SetString("CurrentMatchId", rematchId.ToString());
                    PlayerPrefs.SetInt("IsSpectator", 0);
                    PlayerPrefs.SetInt("IsRandomMatch", 0);
                    PlayerPrefs.Save();
                    SceneManager.LoadScene("KingGame");
                    yield break;
                }
                // Without a rematch id, the state is reloaded so the panel shows the updated vote
                // counts.
                yield return LoadInitialState();
            }
        }

        /// <summary>Creates one unobtrusive game-owned toast layer instead of relying on an optional scene asset.</summary>
        private void ShowToast(string message, float durationSeconds = 2f)
        {
            if (toastPanel == null)
            {
                // The toast layer is built on first use and then reused. The CanvasGroup and the
                // Image both ignore raycasts, so a toast never blocks taps on the table beneath
                // it.
                toastPanel = new GameObject("GameToast",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(CanvasGroup));
                toastPanel.transform.SetParent(transform, false);
                RectTransform rect = (RectTransform)toastPanel.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = new Vector2(0f, -35f);
                rect.sizeDelta = new Vector2(720f, 82f);
                Image background = toastPanel.GetComponent<Image>();
                background.color = new Color(0.15f, 0.02f, 0.035f, 0.96f);
                background.raycastTarget = false;
                AddPopupFrame(toastPanel);
                CanvasGroup group = toastPanel.GetComponent<CanvasGroup>();
                group.interactable = false;
                group.blocksRaycasts = false;
                toastText = CreateConfirmationText(toastPanel.transform, "Message", Vector2.zero,
                    new Vector2(670f, 72f), 27f);
                toastText.raycastTarget = false;
            }

            toastText.text = message;
            toastPanel.SetActive(true);
            toastPanel.transform.SetAsLastSibling();
            // A new toast cancels the previous hide timer, so the newest message always gets its
            // full duration.
            if (toastRoutine != null) StopCoroutine(toastRoutine);
            toastRoutine = StartCoroutine(HideToastAfterDelay(durationSeconds));
        }

        private IEnumerator HideToastAfterDelay(float durationSeconds)
        {
            // Uses real time, so the duration is not affected by Time.timeScale.
            yield return new WaitForSecondsRealtime(durationSeconds);
            if (toastPanel != null) toastPanel.SetActive(false);
            toastRoutine = null;
        }

        private void ShowMatchClosedNotice(string reason)
        {
            // After the first call the panel is just shown again; the message fixed at creation is
            // kept, so later reason values are not read.
            if (matchClosedPanel != null)
            {
                matchClosedPanel.transform.SetAsLastSibling();
                matchClosedPanel.SetActive(true);
                return;
            }
            matchClosedPanel = new GameObject("MatchClosedPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            matchClosedPanel.transform.SetParent(transform, false);
            RectTransform panel = (RectTransform)matchClosedPanel.transform;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(720f, 330f);
            matchClosedPanel.GetComponent<Image>().color = new Color(0.15f, 0.02f, 0.035f, 0.98f);
            AddPopupFrame(matchClosedPanel);
            // Only the reason value "players-left" selects the first message; any other value,
            // including null, gets the second one.
            string message = reason == "players-left"
                ? "İKİ OYUNCU OYUNDAN AYRILDI\n\nMaç kapatıldı ve istatistiklere eklenmedi."
                : "MAÇ ORTAK KARARLA SONA ERDİ\n\nMaç istatistiklere eklenmedi.";
            CreateConfirmationText(matchClosedPanel.transform, "Message", new Vector2(0f, 55f),
                new Vector2(640f, 145f), 30f).text = message;
            GameObject buttonObject = new GameObject("ConfirmButton", typeof(RectTransform),
                typeof(CanvasRenderer), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(matchClosedPanel.transform, false);
            RectTransform buttonRect = (RectTransform)buttonObject.transform;
            buttonRect.anchoredPosition = new Vector2(0f, -100f);
            buttonRect.sizeDelta = new Vector2(240f, 70f);
            buttonObject.GetComponent<Image>().color = new Color(0.55f, 0.08f, 0.13f, 1f);
            Button confirm = buttonObject.GetComponent<Button>();
            confirm.onClick.AddListener(ConfirmClosedMatch);
            TMP_Text label = CreateConfirmationText(buttonObject.transform, "Text", Vector2.zero, buttonRect.sizeDelta, 26f);
            label.text = "TAMAM";
            label.fontStyle = FontStyles.Bold;
            matchClosedPanel.transform.SetAsLastSibling();
        }

        private void ConfirmClosedMatch()
        {
            // Spectators leave through ExitSpectator. Players have the stored match id removed
            // before the main menu loads.
            if (spectating) { ExitSpectator(); return; }
            PlayerPrefs.DeleteKey("CurrentMatchId");
            PlayerPrefs.Save();
            SceneManager.LoadScene("KingMainMenu");
        }

        /// <summary>Shows a redeal notice for both redeal cases until the server notice time passes.</summary>
        private bool RenderRedealNotice(KingInitialStateDto state)
        {
            // Returns false (no notice) unless the deal has been redealt, a reason is present and
            // the notice end time parses and is still in the future.
            if (state.redealCount <= 0 || string.IsNullOrWhiteSpace(state.redealReason) ||
                !TryParseServerTime(state.redealNoticeUntil, out System.DateTime noticeUntil) ||
                noticeUntil <= System.DateTime.UtcNow) return false;

            // Keyed by deal number and redeal count, so a second redeal in the same deal shows a
            // fresh toast while repeated polls do not.
            string key = state.dealNumber + ":" + state.redealCount;
            if (key != lastRedealNoticeKey)
            {
                lastRedealNoticeKey = key;
                // The toast lasts as long as the server window has left, but at least 0.5 s. For
                // example, a notice ending 3.2 s from now gives a 3.2 s toast.
                float duration = Mathf.Max(0.5f, (float)(noticeUntil - System.DateTime.UtcNow).TotalSeconds);
                // A reason starting with "Rifki" selects the first message and every other reason
                // selects the second.
                ShowToast(state.redealReason.StartsWith("Rifki")
                    ? "RIFKI ELİ BOZULDU • KARTLAR YENİDEN DAĞITILDI\nAYNI OYUNCU YENİDEN OYUN SEÇECEK"
                    : "HERKES BİR KIZ ALDI • KARTLAR YENİDEN DAĞITILDI\nAYNI OYUNCU YENİDEN OYUN SEÇECEK", duration);
            }
            return true;
        }

        private void RenderDisconnectWarning(KingInitialStateDto state)
        {
            // Server time and elapsed grace time keep every open client consistent without syncing local clocks.
            KingAbsentPlayerDto exited = state.exitedPlayers != null && state.exitedPlayers.Length > 0
                ? state.exitedPlayers[0] : null;
            // Only the first entry of each array is shown. When both arrays have entries, the
            // permanent exit takes precedence over a temporary disconnect.
            KingAbsentPlayerDto player = state.disconnectedPlayers != null && state.disconnectedPlayers.Length > 0
                ? state.disconnectedPlayers[0] : null;
            // With nobody absent the popup is hidden, which also stops the per-frame countdown
            // update.
            if (exited == null && player == null)
            {
                if (disconnectWarningPanel != null) disconnectWarningPanel.SetActive(false);
                return;
            }
            EnsureDisconnectWarningPanel();
            // An exit shows fixed text. A disconnect shows a countdown that starts at the server's
            // warningStartedAt when it parses, otherwise at the local time of this snapshot.
            // Because the start is refreshed from each poll, every client counts down from the
            // same moment.
            disconnectWarningIsExit = exited != null;
            KingAbsentPlayerDto active = exited ?? player;
            disconnectWarningPlayerName = string.IsNullOrWhiteSpace(active.displayName) ? "Bir oyuncunun" : active.displayName;
            if (!disconnectWarningIsExit && TryParseServerTime(active.warningStartedAt, out System.DateTime serverStartedAt))
                disconnectWarningStartedAt = serverStartedAt;
            else disconnectWarningStartedAt = System.DateTime.UtcNow;
            disconnectWarningPanel.SetActive(true);
            disconnectWarningPanel.transform.SetAsLastSibling();
            UpdateDisconnectWarningCountdown();
        }

        private void EnsureDisconnectWarningPanel()
        {
            // Built once. Its exit button sends the player to ExitDisconnectedMatch.
            if (disconnectWarningPanel != null) return;

            disconnectWarningPanel = new GameObject("DisconnectWarningPanel",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            disconnectWarningPanel.transform.SetParent(transform, false);
            RectTransform panel = (RectTransform)disconnectWarningPanel.transform;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(760f, 350f);
            disconnectWarningPanel.GetComponent<Image>().color = new Color(0.15f, 0.02f, 0.035f, 0.97f);
            AddPopupFrame(disconnectWarningPanel);
            disconnectWarningText = CreateConfirmationText(disconnectWarningPanel.transform, "Message",
                new Vector2(0f, 55f), new Vector2(680f, 175f), 29f);
            GameObject exitButton = new GameObject("ExitButton", typeof(RectTransform),
                typeof(CanvasRenderer), typeof(Image), typeof(Button));
            exitButton.transform.SetParent(disconnectWarningPanel.transform, false);
            RectTransform rect = (RectTransform)exitButton.transform;
            rect.anchoredPosition = new Vector2(0f, -108f);
            rect.sizeDelta = new Vector2(310f, 72f);
            exitButton.GetComponent<Image>().color = new Color(0.55f, 0.08f, 0.13f, 1f);
            exitButton.GetComponent<Button>().onClick.AddListener(ExitDisconnectedMatch);
            TMP_Text label = CreateConfirmationText(exitButton.transform, "Text", Vector2.zero, rect.sizeDelta, 25f);
            label.text = "OYUNDAN ÇIK";
            label.fontStyle = FontStyles.Bold;
        }

        private void UpdateDisconnectWarningCountdown()
        {
            // Runs from Update every frame, so it returns immediately unless the popup is visible.
            if (disconnectWarningPanel == null || !disconnectWarningPanel.activeSelf || disconnectWarningText == null) return;
            // The exit message has no countdown, so its text is just rebuilt unchanged.
            if (disconnectWarningIsExit)
            {
                disconnectWarningText.text = disconnectWarningPlayerName.ToUpperInvariant()
                    + " OYUNDAN ÇIKTI\n\nBir oyuncu daha çıkarsa maç kapanacak.";
                return;
            }
            // Seconds left in a 60-second window, floored and clamped at zero. A warning that
            // started 12.7 s ago shows 60 − 12 = 48, and after 60 s it stays at 0.
            int remaining = Mathf.Max(0,
                60 - Mathf.FloorToInt((float)(System.DateTime.UtcNow - disconnectWarningStartedAt).TotalSeconds));
            disconnectWarningText.text = disconnectWarningPlayerName.ToUpperInvariant()
                + " BAĞLANTISI KESİLDİ\n\nOyuncunun dönmesi bekleniyor.\n\n" + remaining;
        }

        private void ExitDisconnectedMatch()
        {
            // Spectators simply leave. A player sends one leave request, after stopping every
            // coroutine (polling included), and the main menu opens once that request completes.
            if (spectating) { ExitSpectator(); return; }
            if (presenceExitSent) return;
            presenceExitSent = true;
            StopAllCoroutines();
            StartCoroutine(SendPresenceExit(true));
        }

        /// <summary>
        /// Text factory shared by every popup and runtime button: white, centred text placed
        /// relative to the parent's centre.
        /// </summary>
        private TMP_Text CreateConfirmationText(Transform parent, string name, Vector2 position, Vector2 size, float fontSize)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)textObject.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            TMP_Text text = textObject.GetComponent<TMP_Text>();
            text.fontSize = fontSize;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;
            return text;
        }

        /// <summary>
        /// Always parents to contractConfirmationPanel, so that panel has to exist before this is
        /// called.
        /// </summary>
        private void CreateConfirmationButton(string name, string caption, Vector2 position, UnityEngine.Events.UnityAction action)
        {
            GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(contractConfirmationPanel.transform, false);
            RectTransform rect = (RectTransform)buttonObject.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(220f, 72f);
            buttonObject.GetComponent<Image>().color = new Color(0.55f, 0.08f, 0.13f, 1f);
            buttonObject.GetComponent<Button>().onClick.AddListener(action);
            TMP_Text text = CreateConfirmationText(buttonObject.transform, "Text", Vector2.zero, rect.sizeDelta, 27f);
            text.text = caption;
            text.fontStyle = FontStyles.Bold;
        }

        /// <summary>Adds a round close button to the score panel.</summary>
        private void EnsureScorePanelCloseButton()
        {
            // Returns early if the score panel is missing or already has a close button, so
            // repeated calls add nothing.
            if (scorePanel == null || scorePanel.transform.Find("CloseButton") != null) return;

            GameObject closeButton = new GameObject("CloseButton", typeof(RectTransform),
                typeof(CanvasRenderer), typeof(Image), typeof(Button));
            closeButton.transform.SetParent(scorePanel.transform, false);
            RectTransform closeRect = closeButton.GetComponent<RectTransform>();
            // Anchored to the panel's top-right corner and inset 22 pixels on both axes.
            closeRect.anchorMin = closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(1f, 1f);
            closeRect.anchoredPosition = new Vector2(-22f, -22f);
            closeRect.sizeDelta = new Vector2(64f, 64f);
            Image closeImage = closeButton.GetComponent<Image>();
            closeImage.sprite = GetCircleButtonSprite();
            closeImage.color = new Color(0.48f, 0.07f, 0.11f, 1f);
            closeButton.GetComponent<Button>().onClick.AddListener(CloseScorePanel);

            GameObject caption = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            caption.transform.SetParent(closeButton.transform, false);
            RectTransform captionRect = caption.GetComponent<RectTransform>();
            captionRect.anchorMin = Vector2.zero;
            captionRect.anchorMax = Vector2.one;
            captionRect.offsetMin = Vector2.zero;
            captionRect.offsetMax = Vector2.zero;
            TMP_Text label = caption.GetComponent<TMP_Text>();
            label.text = "X";
            label.fontSize = 32f;
            label.fontStyle = FontStyles.Bold;
            label.color = Color.white;
            label.alignment = TextAlignmentOptions.Center;
            closeButton.transform.SetAsLastSibling();
        }

        /// <summary>Creates a high-resolution round sprite once to avoid low-resolution mask blur.</summary>
        private static Sprite GetCircleButtonSprite()
        {
            // Built on the first call and cached in a static field, so every circle marker and
            // close button shares one texture.
            if (circleButtonSprite != null) return circleButtonSprite;

            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "RuntimeCircleButton";
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[size * size];
            // Centre and radius are both 31.5 for a 64-pixel texture. The sprite is pure white so
            // each Image's colour tints it.
            float center = (size - 1) * 0.5f;
            float radius = center;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center, dy = y - center;
                    // A pixel is opaque when its squared distance from the centre is within
                    // radius². For example, pixel (0,31) gives 31.5² + 0.5² = 992.5 > 992.25 and
                    // is transparent, while (1,31) gives 930.5 and is opaque.
                    pixels[y * size + x] = dx * dx + dy * dy <= radius * radius
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(255, 255, 255, 0);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            circleButtonSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f), 100f);
            circleButtonSprite.name = "RuntimeCircleButtonSprite";
            return circleButtonSprite;
        }

        private static Sprite GetTriangleMarkerSprite()
        {
            if (triangleMarkerSprite != null) return triangleMarkerSprite;

            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "RuntimeTriangleMarker";
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // Half-width shrinks linearly as y rises, and Unity texture row 0 is the bottom.
                // Row 3 is about 27.6 pixels either side of centre and row 61 about 0.9, so the
                // triangle points upward.
                float half = (size - 1 - y) / 63f * 29f;
                for (int x = 0; x < size; x++)
                {
                    // Rows 0 to 2 and 62 to 63 stay empty, leaving a small transparent margin so
                    // the outline effect is not clipped.
                    bool inside = y >= 3 && y <= 61 && Mathf.Abs(x - 31.5f) <= half;
                    pixels[y * size + x] = inside ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            triangleMarkerSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            triangleMarkerSprite.name = "RuntimeTriangleMarkerSprite";
            return triangleMarkerSprite;
        }

        private static Sprite GetLeadCardGlowSprite()
        {
            if (leadCardGlowSprite != null) return leadCardGlowSprite;
            const int width = 96, height = 128;
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = "RuntimeLeadCardGlow";
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[width * height];
            Vector2 center = new Vector2((width - 1) * 0.5f, (height - 1) * 0.5f);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // A signed-distance rounded rectangle: the inner box has half-extents 27×43
                    // with an 8-pixel corner radius, and qx, qy are the distances outside that box
                    // on each axis.
                    float qx = Mathf.Abs(x - center.x) - 27f;
                    float qy = Mathf.Abs(y - center.y) - 43f;
                    // Positive outside the rounded shape and non-positive inside. For pixel
                    // (6,63), qx = 14.5 and qy = −42.5, giving 14.5 + 0 − 8 = 6.5.
                    float dist = Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f))
                        + Mathf.Min(Mathf.Max(qx, qy), 0f) - 8f;
                    // Fully opaque inside the shape, fading linearly to zero 12 pixels outside it.
                    // The pixel above, at distance 6.5, gets round(255 × 5.5/12) = 117.
                    byte alpha = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(1f - Mathf.Max(0f, dist) / 12f));
                    pixels[y * width + x] = new Color32(255, 255, 255, alpha);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            leadCardGlowSprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f);
            leadCardGlowSprite.name = "RuntimeLeadCardGlowSprite";
            return leadCardGlowSprite;
        }

        private void ShowLeadCardGlow(Transform table, Transform leadSlot)
        {
            // The glow Image is created once and reused for every trick.
            if (leadCardGlow == null)
            {
                GameObject glowObject = new GameObject("LeadCardGlow", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                glowObject.transform.SetParent(table, false);
                // As the first child of the table it renders behind the four card slots.
                glowObject.transform.SetAsFirstSibling();
                leadCardGlow = glowObject.GetComponent<Image>();
                leadCardGlow.sprite = GetLeadCardGlowSprite();
                leadCardGlow.color = new Color(1f, 0.69f, 0.2f, 0.48f);
                leadCardGlow.raycastTarget = false;
            }
            // Copies the lead slot's layout and grows it by 28 pixels, 14 on each side, so the
            // halo shows around the card edges.
            if (leadSlot is RectTransform slot)
            {
                RectTransform glow = leadCardGlow.rectTransform;
                glow.anchorMin = slot.anchorMin;
                glow.anchorMax = slot.anchorMax;
                glow.pivot = slot.pivot;
                glow.anchoredPosition = slot.anchoredPosition;
                glow.sizeDelta = slot.sizeDelta + new Vector2(28f, 28f);
            }
            leadCardGlow.gameObject.SetActive(true);
        }

        private void EnsurePlayerPanelStyles()
        {
            string[] names = { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" };
            foreach (string name in names)
            {
                Transform panel = transform.Find(name);
                if (panel == null) continue;

                Image image = panel.GetComponent<Image>();
                // Panel fill, outline and name colours come from the palette fields set by
                // ApplyLookPalette.
                if (image != null) image.color = nameFillColor;
                Outline outline = panel.GetComponent<Outline>();
                if (outline == null) outline = panel.gameObject.AddComponent<Outline>();
                outline.effectColor = nameFrameColor;
                outline.effectDistance = new Vector2(2f, -2f);

                TMP_Text nameLabel = panel.GetComponentInChildren<TMP_Text>(true);
                if (nameLabel != null)
                {
                    RectTransform rect = nameLabel.rectTransform;
                    rect.anchoredPosition = new Vector2(0f, 18f);
                    rect.sizeDelta = new Vector2(220f, 34f);
                    nameLabel.fontSize = 19f;
                    nameLabel.fontStyle = FontStyles.Bold;
                    nameLabel.color = nameTextColor;
                    // Keeps only the first line of the scene's label text; RenderPlayers replaces
                    // it with the real name later.
                    nameLabel.text = nameLabel.text.Split('\n')[0];
                }

                // The divider doubles as a marker that decorations were already added, so the
                // three round and two triangular markers are created only once per panel.
                if (panel.Find("MarkerDivider") == null)
                {
                    GameObject dividerObject = new GameObject("MarkerDivider", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    dividerObject.transform.SetParent(panel, false);
                    RectTransform divider = (RectTransform)dividerObject.transform;
                    divider.anchoredPosition = new Vector2(0f, 0f);
                    divider.sizeDelta = new Vector2(196f, 2f);
                    dividerObject.GetComponent<Image>().color = new Color(0.72f, 0.43f, 0.13f, 0.75f);

                    // Three round penalty-contract dots, then two triangular trump markers.
                    for (int i = 0; i < 3; i++)
                        CreatePlayerMarker(panel, "Penalty" + i, new Vector2(-48f + i * 24f, -22f), false);
                    for (int i = 0; i < 2; i++)
                        CreatePlayerMarker(panel, "Trump" + i, new Vector2(29f + i * 27f, -22f), true);
                }
            }
        }

        /// <summary>Places the top panel above the table and the bottom panel above the local hand.</summary>
        private void ApplyAdaptivePlayerPanelLayout()
        {
            var table = transform.Find("CardTable") as RectTransform;
            var localHand = transform.Find("LocalHand") as RectTransform;
            var top = transform.Find("PlayerTop") as RectTransform;
            var bottom = transform.Find("PlayerBottom") as RectTransform;

            if (table != null && top != null)
            {
                top.anchorMin = top.anchorMax = new Vector2(0.5f, 0.5f);
                top.pivot = new Vector2(0.5f, 0f);
                // Y of the table's top edge, from its anchoredPosition, pivot and height. For
                // example, y 85, height 400 and pivot 0.5 give 285, so the top panel, whose pivot
                // is its bottom edge, sits at 299.
                float tableCenterToTop = table.anchoredPosition.y + table.rect.height * (1f - table.pivot.y);
                const float topPanelGap = 14f;
                // The panel is also centred horizontally on the table's x.
                top.anchoredPosition = new Vector2(table.anchoredPosition.x, tableCenterToTop + topPanelGap);
            }
            if (localHand != null && bottom != null)
            {
                bottom.anchorMin = bottom.anchorMax = new Vector2(0.5f, 0.5f);
                bottom.pivot = new Vector2(0.5f, 0f);
                // Same calculation for the hand. RenderHand calls this method again after resizing
                // the hand, so the bottom panel follows the new size.
                float handCenterToTop = localHand.anchoredPosition.y
                    + localHand.rect.height * (1f - localHand.pivot.y);
                const float bottomPanelGap = 14f;
                bottom.anchoredPosition = new Vector2(localHand.anchoredPosition.x,
                    handCenterToTop + bottomPanelGap);
            }
        }

        private static void CreatePlayerMarker(Transform parent, string name, Vector2 position, bool triangle)
        {
            GameObject markerObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image), typeof(Outline));
            markerObject.transform.SetParent(parent, false);
            RectTransform marker = (RectTransform)markerObject.transform;
            marker.anchoredPosition = position;
            // Triangles are slightly larger (19×18) than the 16-pixel dots. Every marker starts in
            // the dark unfilled colour that SetPlayerMarker restores for empty slots.
            marker.sizeDelta = triangle ? new Vector2(19f, 18f) : new Vector2(16f, 16f);
            Image image = markerObject.GetComponent<Image>();
            image.sprite = triangle ? GetTriangleMarkerSprite() : GetCircleButtonSprite();
            image.color = new Color(0.16f, 0.025f, 0.045f, 1f);
            image.raycastTarget = false;
            Outline outline = markerObject.GetComponent<Outline>();
            outline.effectColor = new Color(0.95f, 0.72f, 0.3f, 1f);
            outline.effectDistance = new Vector2(1.2f, -1.2f);
        }

        private static void SetPlayerMarker(Transform panel, string name, bool filled)
        {
            // A marker that cannot be found is left alone; the filled state is shown only by
            // colour.
            Transform markerTransform = panel.Find(name);
            Image image = markerTransform != null ? markerTransform.GetComponent<Image>() : null;
            if (image != null)
                image.color = filled ? new Color(0.95f, 0.65f, 0.18f, 1f) : new Color(0.16f, 0.025f, 0.045f, 1f);
        }

        public void CloseScorePanel()
        {
            if (scorePanel != null) scorePanel.SetActive(false);
        }

        /// <summary>Makes the play area a burgundy table.</summary>
        private void ApplyKingTableStyle()
        {
            Transform table = transform.Find("CardTable");
            Image image = table != null ? table.GetComponent<Image>() : null;
            // Only recolours the table's existing Image; a missing table is ignored.
            if (image != null) image.color = new Color(0.26f, 0.055f, 0.075f, 0.97f);
        }

        private void ApplyGameHeaderLayout()
        {
            if (contractText != null)
            {
                RectTransform rect = contractText.rectTransform;
                // Contract and deal labels are pinned to the top-right corner, right-aligned, with
                // the deal label 46 pixels lower so the two lines stack.
                rect.anchorMin = rect.anchorMax = Vector2.one;
                rect.pivot = Vector2.one;
                rect.anchoredPosition = new Vector2(-30f, -22f);
                rect.sizeDelta = new Vector2(560f, 48f);
                contractText.alignment = TextAlignmentOptions.Right;
            }

            if (dealText != null)
            {
                RectTransform rect = dealText.rectTransform;
                rect.anchorMin = rect.anchorMax = Vector2.one;
                rect.pivot = Vector2.one;
                rect.anchoredPosition = new Vector2(-30f, -68f);
                rect.sizeDelta = new Vector2(360f, 38f);
                dealText.alignment = TextAlignmentOptions.Right;
            }

            // Moves the table to y = 85. ApplyAdaptivePlayerPanelLayout reads this position, so it
            // has to run afterwards, as it does in Start.
            var table = transform.Find("CardTable") as RectTransform;
            if (table != null) table.anchoredPosition = new Vector2(table.anchoredPosition.x, 85f);
        }

        /// <summary>Hides the title and packs the contract buttons into a compact grid.</summary>
        private void ApplyCompactContractLayout()
        {
            if (contractPanel == null) return;

            if (contractPanel.transform is RectTransform panel)
                panel.sizeDelta = new Vector2(820f, 400f);

            Transform title = contractPanel.transform.Find("Title");
            if (title != null) title.gameObject.SetActive(false);

            // Button names must match the contract panel's children. Only the Y of each button
            // changes, so columns keep their scene X positions.
            string[][] rows =
            {
                new[] { "NoTricks", "NoHearts" },
                new[] { "NoQueens", "NoMen" },
                new[] { "LastTwo", "Rifki" },
                new[] { "Trump" }
            };
            // One Y value per row, from the top row down to the single trump button.
            float[] rowY = { 115f, 35f, -45f, -130f };
            for (int row = 0; row < rows.Length; row++)
            {
                foreach (string buttonName in rows[row])
                {
                    if (contractPanel.transform.Find(buttonName) is RectTransform button)
                        button.anchoredPosition = new Vector2(button.anchoredPosition.x, rowY[row]);
                }
            }
        }

        private void OnApplicationPause(bool paused)
        {
            if (!paused)
            {
                // On resume the leave flag is cleared, so a later explicit exit can send its
                // request again, and the state is refreshed.
                presenceExitSent = false;
                RefreshImmediatelyAfterResume();
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus) RefreshImmediatelyAfterResume();
        }

        /// <summary>Checks authoritative deadlines on return instead of waiting for the next routine poll.</summary>
        private void RefreshImmediatelyAfterResume()
        {
            // Skipped until the first valid state has loaded, and in bot or preview mode where the
            // ids are not GUIDs. It starts an extra load alongside the polling loop rather than
            // replacing it.
            if (!initialStateReady || !System.Guid.TryParse(currentMatchId, out _) ||
                !System.Guid.TryParse(currentPlayerId, out _)) return;

            SetText(statusText, "King maçı güncelleniyor...");
            StartCoroutine(LoadInitialState());
        }

        private void NotifyPresenceExit()
        {
            // Spectators, repeated calls and non-GUID ids are ignored. Otherwise it sends a leave
            // request that does not open the menu.
            if (spectating || presenceExitSent || !System.Guid.TryParse(currentMatchId, out _) ||
                !System.Guid.TryParse(currentPlayerId, out _)) return;

            presenceExitSent = true;
            StartCoroutine(SendPresenceExit(false));
        }

        private IEnumerator SendPresenceExit(bool openMenu)
        {
            // The leave body reuses the end-vote request DTO, with reason "explicit".
            var request = new KingEndVoteRequestDto { playerId = currentPlayerId, reason = "explicit" };
            byte[] body = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
            string endpoint = KingMatchesUrl + "/" + currentMatchId + "/leave";
            using (UnityWebRequest webRequest = new UnityWebRequest(endpoint, "POST"))
            {
                webRequest.uploadHandler = new UploadHandlerRaw(body);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                // A 3-second timeout keeps the exit from hanging when the server is unreachable.
                webRequest.timeout = 3;
                webRequest.SetRequestHeader("Content-Type", "application/json");
                AddSessionHeader(webRequest);
                yield return webRequest.SendWebRequest();
                // The result is not checked, so when openMenu is set the menu opens whether or not
                // the leave request succeeded.
                if (openMenu) SceneManager.LoadScene("KingMainMenu");
            }
        }

        private IEnumerator RefreshStateLoop()
        {
            while (true)
            {
                // Each request completes before the 0.5 s pause, so requests from this loop never
                // overlap and the real interval is the request time plus half a second.
                yield return LoadInitialState();
                yield return new WaitForSeconds(0.5f);
            }
        }

        private IEnumerator LoadInitialState()
        {
            // The player id goes in the query string; the server returns the state as seen from
            // that player.
            var url = $"{KingMatchesUrl}/{currentMatchId}/initial-state?playerId={currentPlayerId}";

            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                AddSessionHeader(request);
                yield return request.SendWebRequest();

                // On failure the previous snapshot stays on screen. Only the status line changes,
                // and the error and body are logged.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    SetText(statusText, "King maçı yüklenemedi.");
                    Debug.LogError("King başlangıç durumu alınamadı: " + request.error + "\n" + request.downloadHandler.text);
                    yield break;
                }

                // The parsed snapshot, which may be null, is passed on unchecked; ApplyState deals
                // with null.
                var response = JsonUtility.FromJson<KingInitialStateDto>(request.downloadHandler.text);
                ApplyState(response);
            }
        }
        /// <summary>
        /// The most recent snapshot given to ApplyState, from the server or the local match. The
        /// reaction seat lookup and ShareResult read it.
        /// </summary>
        public KingInitialStateDto LatestState { get; private set; }

        /// <summary>
        /// Reports the local card currently in flight; returns true only while both suit and rank
        /// are set.
        /// </summary>
        public bool TryGetPendingLocalCard(out int suit, out int rank)
        {
            suit = pendingLocalSuit;
            rank = pendingLocalRank;
            return pendingLocalSuit >= 0 && pendingLocalRank >= 0;
        }

        private static bool TryParseServerTime(string text, out System.DateTime utc)
        {
            utc = default;
            // Blank text fails. Times without an offset are treated as UTC and all results are
            // converted to UTC, so they compare directly with DateTime.UtcNow.
            return !string.IsNullOrWhiteSpace(text) && System.DateTime.TryParse(text,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out utc);
        }

        private bool IsCompletedTrickVisible(KingInitialStateDto state)
        {
            // A completed trick is only considered when it has exactly four cards and a parseable
            // show-until time.
            if (state == null || state.completedTrick == null || state.completedTrick.Length != 4 ||
                !TryParseServerTime(state.showCompletedTrickUntil, out System.DateTime until)) return false;
            string key = state.dealNumber + ":" + state.showCompletedTrickUntil;
            if (key != shownTrickKey)
            {
                shownTrickKey = key;
                // The local deadline is worked out once per trick key: the remaining server
                // seconds are turned into a realtime deadline clamped to 1.2–2.5 s. For example,
                // 0.4 s left or 1 s overdue both show it for 1.2 s, and 5 s left shows it for 2.5
                // s.
                float seconds = (float)(until - System.DateTime.UtcNow).TotalSeconds;
                // A trick more than 3 s overdue gets a zero deadline and is never shown, which
                // avoids replaying stale tricks after a long pause.
                shownTrickUntilRealtime = seconds > -3f
                    ? Time.realtimeSinceStartup + Mathf.Clamp(seconds, 1.2f, 2.5f) : 0f;
            }
            // Later calls with the same key only compare against the stored deadline, so server
            // clock drift cannot restart the display.
            return Time.realtimeSinceStartup < shownTrickUntilRealtime;
        }

        private void ApplyState(KingInitialStateDto state)
        {
            // Stored before any check, so even a null or invalid snapshot replaces LatestState.
            LatestState = state;
            if (state != null)
            {
                // Spectator status follows the server on every snapshot, which also switches
                // reaction sending on or off.
                spectating = state.isSpectator;
                if (reactions != null) reactions.SetCanSend(!spectating);
                if (spectating && !spectatorNoticeShown)
                {
                    spectatorNoticeShown = true;
                    ShowToast("MAÇI İZLİYORSUN • OYUNCULARIN KARTLARI KAPALI", 3.5f);
                }
            }

            if (state != null && state.isComplete)
            {
                // A finished match that already has a rematch id moves every client, spectators
                // included, to the new match. The spectator flag and the watch key are carried
                // over so a spectator keeps watching.
                if (!rematchTransitionStarted && System.Guid.TryParse(state.rematchMatchId, out System.Guid rematchId))
                {
                    rematchTransitionStarted = true;
                    PlayerPrefs.SetString("CurrentMatchId", rematchId.ToString());
                    PlayerPrefs.SetInt("IsSpectator", spectating ? 1 : 0);
                    if (spectating) PlayerPrefs.SetString(WatchMatchKey, rematchId.ToString());
                    PlayerPrefs.SetInt("IsRandomMatch", 0);
                    PlayerPrefs.Save();
                    SceneManager.LoadScene("KingGame");
                    return;
                }
                // For a finished match, overlays and the deal summary are cleared and the final
                // scores and the rematch panel take their place.
                if (matchClosedPanel != null) matchClosedPanel.SetActive(false);
                if (disconnectWarningPanel != null) disconnectWarningPanel.SetActive(false);
                if (toastPanel != null) toastPanel.SetActive(false);

                Transform summaryPanel = transform.Find("DealSummary");
                if (summaryPanel != null) summaryPanel.gameObject.SetActive(false);

                SetText(dealText, string.Empty);
                SetText(contractText, "KING MAÇI BİTTİ");
                SetText(statusText, string.Empty);
                RenderScores(state);
                RenderRematchPanel(state);

                if (contractPanel != null) contractPanel.SetActive(false);
                return;
            }

            // For a cancelled match, the reason selects the status line and the closed-match
            // popup, and the contract and end-vote controls are hidden.
            if (state != null && state.isCancelled)
            {
                if (rematchPanel != null) rematchPanel.SetActive(false);
                SetText(contractText, "MAÇ İPTAL EDİLDİ");
                SetText(dealText, string.Empty);
                SetText(statusText, state.cancellationReason == "players-left"
                    ? "İki oyuncu oyundan ayrıldığı için maç sona erdi." : "Üç oyuncunun ortak kararıyla maç sona erdi.");
                ShowMatchClosedNotice(state.cancellationReason);
                RenderScores(state);
                if (contractPanel != null) contractPanel.SetActive(false);
                if (endVoteButton != null) endVoteButton.gameObject.SetActive(false);
                return;
            }

            // A null snapshot, a missing hand or more than 13 cards is rejected without touching
            // the table, so the last good render stays visible.
            if (state == null || state.hand == null || state.hand.Length > 13)
            {
                SetText(statusText, "Dağıtım bilgisi geçersiz.");
                return;
            }
            // From here on the state is a normal in-progress deal.
            initialStateReady = true;
            if (rematchPanel != null) rematchPanel.SetActive(false);
            // While a redeal notice is active, nothing else is rendered and the choice panels stay
            // hidden.
            if (RenderRedealNotice(state))
            {
                // Hide contract choices while the redeal notice is shown.
                highlightedRelativeSeat = -1;
                if (contractPanel != null) contractPanel.SetActive(false);
                if (trumpSuitPanel != null) trumpSuitPanel.SetActive(false);
                return;
            }
            // The render order matters: the penalty stacks must exist before RenderCurrentTrick,
            // because the trick animation looks up their cards as flight targets.
            RenderEndVote(state);
            RenderPlayers(state);
            RenderCapturedPenalties(state);
            RenderHand(state);
            RenderCurrentTrick(state);
            RenderScores(state);
            RenderCompactScores(state);
            RenderContractSummary(state);
            RenderDealSummary(state);
            RenderDisconnectWarning(state);

            // The selector's name goes into the header's deal line for the whole deal.
            string selectorName = GetPlayerName(state.participants, state.selectorSeat);
            SetText(dealText, selectorName);

            // Once a contract is chosen the deal is in play. The turn highlight follows the
            // current player, the choice panels close, and the status names the last trick's
            // winner only while that trick is on show.
            if (state.hasContractSelection && state.contractSelection != null)
            {
                choosingTrumpSuit = false;
                highlightedRelativeSeat = RelativeSeat(state.playerSeat, state.currentPlayerSeat);
                if (contractPanel != null) contractPanel.SetActive(false);
                if (trumpSuitPanel != null) trumpSuitPanel.SetActive(false);
                string contractName = ContractName(state.contractSelection.contract, state.contractSelection.trumpSuit);
                SetText(contractText, contractName);
                bool displayedCompletedTrick = IsCompletedTrickVisible(state);
                SetText(statusText, displayedCompletedTrick
                    ? GetPlayerName(state.participants, state.completedTrickWinnerSeat) + " eli aldı." : "");
                return;
            }

            // For deal 1 the client offers the choice to whoever holds the two of diamonds (suit
            // 1, rank 2). For later deals it offers it to the seat the state names as selector.
            // Spectators never get it.
            bool hasTwoOfDiamonds = System.Array.Exists(
                state.hand, card => card.suit == Diamonds && card.rank == 2);
            bool canChooseContract = !spectating && (state.dealNumber == 1
                ? hasTwoOfDiamonds
                : state.playerSeat == state.selectorSeat);
            // While a contract is being chosen, the pulsing frame marks the selector instead of
            // the current player.
            highlightedRelativeSeat = RelativeSeat(state.playerSeat, state.selectorSeat);
            SetText(contractText, "OYUN SEÇİLİYOR");
            SetText(statusText, canChooseContract
                    ? state.dealNumber == 1 ? "KARO 2 SENDE • İlk kontratı seç." : "SIRA SENDE • Oynanacak kontratı seç."
                    : state.dealNumber == 1 ? selectorName + " karo 2 sahibi • Kontrat seçmesi bekleniyor."
                    : selectorName + " kontrat seçiyor • Lütfen bekleyin.");

            if (contractPanel != null)
            {
                // The panel opens only for the chooser, and stays closed while the trump suit
                // panel, the confirmation or a send is in progress.
                bool showContractPanel = canChooseContract && !choosingTrumpSuit &&
                    !contractConfirmationPanel.activeSelf && !contractSubmissionInProgress;
                // On a hidden-to-shown change, input is held back for 0.8 s and the UI selection
                // is cleared, so SubmitContract rejects a tap that lands just as the panel
                // appears.
                if (showContractPanel && !contractPanel.activeSelf)
                {
                    contractInputEnabledAt = Time.unscaledTime + 0.8f;
                    if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                }
                contractPanel.SetActive(showContractPanel);
                if (showContractPanel) contractPanel.transform.SetAsLastSibling();
                // Button availability and progress dots are refreshed on every snapshot, even when
                // the panel is hidden.
                RenderContractAvailability(state);
            }

            // Keeps the suit panel on top across polls while a trump suit is being picked.
            if (trumpSuitPanel != null && choosingTrumpSuit)
            {
                trumpSuitPanel.SetActive(true);
                trumpSuitPanel.transform.SetAsLastSibling();
            }

            // The confirmation is moved to the front again because the panels above may have been
            // re-sorted this frame.
            if (contractConfirmationPanel.activeSelf) contractConfirmationPanel.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Maps an absolute seat to the viewer's panel index. The +4 keeps the result non-negative:
        /// viewer 3 and seat 1 give (1−3+4)%4 = 2, the top panel.
        /// </summary>
        private static int RelativeSeat(int localSeat, int absoluteSeat)
        {
            return (absoluteSeat - localSeat + 4) % 4;
        }

        private void RenderEndVote(KingInitialStateDto state)
        {
            // On every in-progress render the end-vote button is hidden.
            if (endVoteButton == null) return;
            endVoteButton.gameObject.SetActive(false);
        }

        public void ToggleEndVote()
        {
            if (endVoteButton != null)
            {
                // The button is disabled and relabelled right away so a second tap cannot send a
                // duplicate vote.
                endVoteButton.interactable = false;
                SetText(endVoteButton.GetComponentInChildren<TMP_Text>(true), "OY GÖNDERİLİYOR...");
            }
            StartCoroutine(SendEndVote());
        }

        private IEnumerator SendEndVote()
        {
            var request = new KingEndVoteRequestDto { playerId = currentPlayerId };
            string endpoint = $"{KingMatchesUrl}/{currentMatchId}/end-vote";
            using (UnityWebRequest webRequest = new UnityWebRequest(endpoint, "POST"))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
                webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.SetRequestHeader("Content-Type", "application/json");
                AddSessionHeader(webRequest);

                yield return webRequest.SendWebRequest();
                // Re-enabled before the result is checked, so a failed vote can be retried.
                if (endVoteButton != null) endVoteButton.interactable = true;
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    endVoteFeedback = "OY GÖNDERİLEMEDİ • TEKRAR DENE";
                    endVoteFeedbackUntil = Time.unscaledTime + 4f;
                    SetText(endVoteButton != null ? endVoteButton.GetComponentInChildren<TMP_Text>(true) : null, endVoteFeedback);
                    Debug.LogError("Maç bitirme oyu gönderilemedi: " + webRequest.responseCode + " " + webRequest.downloadHandler.text);
                    yield break;
                }

                var vote = JsonUtility.FromJson<KingEndVoteResponseDto>(webRequest.downloadHandler.text);
                // Whether the local id appears in the returned voter list decides which message
                // the button shows: counted or withdrawn. A missing list counts as not voted.
                bool localPlayerVoted = vote != null && System.Array.Exists(
                    vote.voterPlayerIds ?? System.Array.Empty<string>(), IsLocalPlayerId);
                // The count is shown out of 3, the number of votes the cancellation message refers
                // to.
                endVoteFeedback = vote != null && vote.matchCancelled ? "MAÇ ORTAK KARARLA BİTİRİLDİ"
                    : !localPlayerVoted ? "ONAYIN GERİ ALINDI (" + (vote?.voteCount ?? 0) + "/3)"
                    : "ONAYIN ALINDI (" + (vote?.voteCount ?? 0) + "/3) • GERİ AL";
                endVoteFeedbackUntil = Time.unscaledTime + 4f;
                SetText(endVoteButton != null ? endVoteButton.GetComponentInChildren<TMP_Text>(true) : null, endVoteFeedback);
                // The state is reloaded so a cancellation shows up immediately.
                yield return LoadInitialState();
            }
        }

        private void RenderContractAvailability(KingInitialStateDto state)
        {
            if (contractPanel == null) return;
            // The button index equals the contract code, and the availability and history lookups
            // both rely on that.
            string[] contractButtons = { "NoTricks", "NoHearts", "NoQueens", "NoMen", "LastTwo", "Rifki", "Trump" };
            for (int i = 0; i < contractButtons.Length; i++)
            {
                Transform t = contractPanel.transform.Find(contractButtons[i]);
                Button button = t != null ? t.GetComponent<Button>() : null;
                if (button == null) continue;
                // A missing array, or a shorter array, makes that contract unavailable rather than
                // throwing.
                bool available = state.availableContracts != null && i < state.availableContracts.Length && state.availableContracts[i];
                button.interactable = available;
                // Counts finished or running deals of this contract. For trump, only deals chosen
                // by the viewer's own seat are counted.
                int completed = state.dealHistory == null ? 0 : System.Linq.Enumerable.Count(
                    state.dealHistory,
                    deal => deal.contract == i && (i != TrumpContract || deal.selectorSeat == state.playerSeat));
                var label = button.GetComponentInChildren<TMP_Text>(true);
                string[] names = { "EL ALMAZ", "KUPA ALMAZ", "KIZ ALMAZ", "ERKEK ALMAZ",
                    "SON İKİ", "RIFKI", "KOZ" };
                // Two slots, filled first: 1 played gives ●○, and 3 or more still gives ●●.
                SetText(label, names[i] + "  <size=220%>"
                    + new string('●', Mathf.Min(completed, 2)) + new string('○', Mathf.Max(0, 2 - completed)) + "</size>");
                var image = button.GetComponent<Image>();
                if (image != null)
                    image.color = available
                        ? new Color(0.72f, 0.48f, 0.18f, 1f)
                        : new Color(0.25f, 0.22f, 0.18f, 0.65f);
            }
        }
        /// <summary>
        /// The Choose methods are button handlers that only forward a contract code and suit to
        /// SubmitContract.
        /// </summary>
        public void ChooseNoTricks()
        {
            SubmitContract(NoTricksContract, NoTrumpSuit);
        }

        public void ChooseNoHearts()
        {
            SubmitContract(NoHeartsContract, NoTrumpSuit);
        }

        public void ChooseNoQueens()
        {
            SubmitContract(NoQueensContract, NoTrumpSuit);
        }

        public void ChooseNoMen()
        {
            SubmitContract(NoMenContract, NoTrumpSuit);
        }

        public void ChooseLastTwo()
        {
            SubmitContract(LastTwoContract, NoTrumpSuit);
        }

        public void ChooseRifki()
        {
            SubmitContract(RifkiContract, NoTrumpSuit);
        }

        public void ChooseTrump()
        {
            // Opens the suit panel instead of submitting. The contract itself is submitted once a
            // suit button calls SubmitContract.
            choosingTrumpSuit = true;
            if (contractPanel != null) contractPanel.SetActive(false);
            if (trumpSuitPanel != null)
            {
                trumpSuitPanel.SetActive(true);
                trumpSuitPanel.transform.SetAsLastSibling();
            }
            SetText(statusText, "Koz rengini seçin.");
        }

        public void ChooseClubsTrump()
        {
            SubmitContract(TrumpContract, Clubs);
        }

        public void ChooseDiamondsTrump()
        {
            SubmitContract(TrumpContract, Diamonds);
        }

        public void ChooseHeartsTrump()
        {
            SubmitContract(TrumpContract, Hearts);
        }

        public void ChooseSpadesTrump()
        {
            SubmitContract(TrumpContract, Spades);
        }

        private void SubmitContract(int contract, int trumpSuit)
        {
            // Cleared first, so the next poll closes the suit flow whether or not this click is
            // accepted.
            choosingTrumpSuit = false;
            // Clicks inside the 0.8 s hold-off after the panel opened are refused with a hint in
            // the status line.
            if (Time.unscaledTime < contractInputEnabledAt)
            {
                SetText(statusText, "Kontrat seçeneklerinden birini bilinçli olarak seçin.");
                return;
            }
            pendingContract = contract;
            pendingTrumpSuit = trumpSuit;
            if (contractPanel != null) contractPanel.SetActive(false);
            if (trumpSuitPanel != null) trumpSuitPanel.SetActive(false);
            // The chosen contract is held until the player confirms or cancels in the popup.
            contractConfirmationText.text = ContractName(contract, trumpSuit) + " seçtiniz.\n"
                + "Onaylıyor musunuz?";
            contractConfirmationPanel.SetActive(true);
            contractConfirmationPanel.transform.SetAsLastSibling();
        }

        public void ConfirmContractSelection()
        {
            // Requires a pending contract and no send in progress, so double taps on Confirm send
            // once.
            if (pendingContract < 0 || contractSubmissionInProgress) return;
            contractSubmissionInProgress = true;
            contractConfirmationPanel.SetActive(false);
            // The sending message is shown online only; a local selection applies at once.
            if (localMatch == null) SetText(statusText, "Kontrat sunucuya gönderiliyor...");
            StartCoroutine(SendContract(pendingContract, pendingTrumpSuit));
        }

        public void CancelContractSelection()
        {
            contractConfirmationPanel.SetActive(false);
            contractSubmissionInProgress = false;
            choosingTrumpSuit = false;
            // Cancelling clears the pending choice and reopens the contract panel directly,
            // without waiting for the next poll.
            pendingContract = -1;
            pendingTrumpSuit = -1;
            if (contractPanel != null)
            {
                contractPanel.SetActive(true);
                contractPanel.transform.SetAsLastSibling();
            }
            SetText(statusText, "Kontrat seçiminizi yapın.");
        }

        private IEnumerator SendContract(int contract, int trumpSuit)
        {
            if (localMatch != null)
            {
                // Local path: the local match validates the choice. An error is shown as a toast
                // and the matching panel reopens; the trump suit panel reopens for trump, the
                // contract panel otherwise.
                contractSubmissionInProgress = false;
                string localError = localMatch.SelectContract(0, contract, trumpSuit,
                    System.DateTime.UtcNow, out _);
                if (localError != null) { ShowToast(localError, 2f);
                    if (contract == TrumpContract && trumpSuitPanel != null)
                    { choosingTrumpSuit = true; trumpSuitPanel.SetActive(true); trumpSuitPanel.transform.SetAsLastSibling(); }
                    else if (contractPanel != null) contractPanel.SetActive(true);
                    yield break;
                }
                pendingContract = -1; pendingTrumpSuit = -1;
                // On success the state is redrawn at once, without letting the bots act first.
                RefreshLocalState(letBotsPlay: false);
                yield break;
            }
            var request = new SelectKingContractRequestDto { playerId = currentPlayerId, contract = contract, trumpSuit = trumpSuit };
            string endpoint = $"{KingMatchesUrl}/{currentMatchId}/contract";
            using (UnityWebRequest webRequest = new UnityWebRequest(endpoint, "POST"))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
                webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.SetRequestHeader("Content-Type", "application/json");
                AddSessionHeader(webRequest);

                yield return webRequest.SendWebRequest();
                // Cleared before the result is checked so a failed send does not keep the contract
                // panel blocked.
                contractSubmissionInProgress = false;
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    // The server's error body is shown with its surrounding quotes trimmed, as a
                    // JSON string body would have them. An empty body falls back to a generic
                    // message.
                    ShowToast(!string.IsNullOrWhiteSpace(webRequest.downloadHandler.text)
                        ? webRequest.downloadHandler.text.Trim('"') : "Kontrat seçilemedi.",
                        2f);
                    if (contract == TrumpContract && trumpSuitPanel != null)
                    {
                        choosingTrumpSuit = true;
                        trumpSuitPanel.SetActive(true);
                        trumpSuitPanel.transform.SetAsLastSibling();
                    }
                    else if (contractPanel != null) contractPanel.SetActive(true);
                    yield break;
                }
                // On success the pending values are cleared and the state is reloaded so the
                // header shows the contract.
                pendingContract = -1; pendingTrumpSuit = -1;
                yield return LoadInitialState();
            }
        }

        private static string ContractName(int contract, int trumpSuit)
        {
            switch (contract)
            {
                case NoTricksContract: return "EL ALMAZ";
                case NoHeartsContract: return "KUPA ALMAZ";
                case NoQueensContract: return "KIZ ALMAZ";
                case NoMenContract: return "ERKEK ALMAZ";
                case LastTwoContract: return "SON İKİ";
                case RifkiContract: return "RIFKI";
                case TrumpContract:
                    // Trump names include the suit; an unknown suit falls back to the plain trump
                    // name, and an unknown contract code to a generic label.
                    switch (trumpSuit)
                    {
                        case Clubs: return "SİNEK KOZ";
                        case Diamonds: return "KARO KOZ";
                        case Hearts: return "KUPA KOZ";
                        case Spades: return "MAÇA KOZ";
                    }
                    return "KOZ";
                default: return "KONTRAT";
            }
        }

        private void RenderPlayers(KingInitialStateDto state)
        {
            Transform root = transform;
            string[] playerNames = { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" };

            for (int relativeSeat = 0; relativeSeat < 4; relativeSeat++)
            {
                // The inverse of RelativeSeat: panel index plus the viewer's seat, mod 4.
                int absoluteSeat = (state.playerSeat + relativeSeat) % 4;
                Transform panel = root.Find(playerNames[relativeSeat]);
                TMP_Text text = panel != null ? panel.GetComponentInChildren<TMP_Text>(true) : null;
                string playerName = GetPlayerName(state.participants, absoluteSeat);
                // Round markers count the seat's non-trump contract choices and triangles its
                // trump choices. A seat that chose two penalty contracts and one trump shows two
                // filled dots and one filled triangle.
                int selected = state.dealHistory == null ? 0 : System.Linq.Enumerable.Count(state.dealHistory,
                    deal => deal.selectorSeat == absoluteSeat && deal.contract != TrumpContract);
                int trumpsReceived = state.dealHistory == null ? 0 : System.Linq.Enumerable.Count(state.dealHistory,
                    deal => deal.selectorSeat == absoluteSeat && deal.contract == TrumpContract);
                // The bottom panel gets a marker suffix after the name unless the viewer is only
                // spectating.
                string label = relativeSeat == 0 && !spectating ? playerName + " • SEN" : playerName;
                SetText(text, label);

                for (int index = 0; index < 3; index++)
                    SetPlayerMarker(panel, "Penalty" + index, index < selected);
                for (int index = 0; index < 2; index++)
                    SetPlayerMarker(panel, "Trump" + index, index < trumpsReceived);
            }
        }

        private void RenderCapturedPenalties(KingInitialStateDto state)
        {
            string[] names = { "PenaltyBottom", "PenaltyRight", "PenaltyTop", "PenaltyLeft" };
            string[] playerNames = { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" };
            for (int relative = 0; relative < 4; relative++)
            {
                // Stacks are found by name and created on first use, so one stack per relative
                // seat persists across polls.
                Transform existing = transform.Find(names[relative]);
                GameObject stackObject = existing != null
                    ? existing.gameObject : new GameObject(names[relative], typeof(RectTransform));
                stackObject.transform.SetParent(transform, false);
                RectTransform stack = (RectTransform)stackObject.transform;
                stack.anchorMin = stack.anchorMax = new Vector2(0.5f, 0.5f);
                stack.pivot = new Vector2(0f, 0.5f);
                RectTransform source = transform.Find(playerNames[relative]) as RectTransform;
                // Top and bottom stacks are wide (420) because they run horizontally beside the
                // name panel; side stacks are 220 wide.
                float width = relative == 0 || relative == 2 ? 420f : 220f;
                stack.sizeDelta = new Vector2(width, 120f);
                if (source != null)
                {
                    // The name panel's world position converted into this object's space, used as
                    // the stack's centre-anchored position.
                    Vector2 sourcePosition = transform.InverseTransformPoint(source.position);
                    if (relative == 0 || relative == 2)
                    {
                        RectTransform table = transform.Find("CardTable") as RectTransform;
                        float top = sourcePosition.y;
                        if (table != null)
                        {
                            Vector2 tablePosition = transform.InverseTransformPoint(table.position);
                            // Top and bottom stacks sit just outside the table edge: half the
                            // table height plus 58.5, half the 117-pixel penalty card height, plus
                            // a 5-pixel gap.
                            top = relative == 2
                                ? tablePosition.y + table.rect.height * 0.5f + 58.5f + 5f
                                : tablePosition.y - table.rect.height * 0.5f - 58.5f - 5f;
                        }
                        float nameOffset = source.rect.width * 0.5f;
                        // With the 3D view active, the top stack is pushed past the top player's
                        // card fan when that fan is wider than the name panel.
                        if (relative == 2 && King3DView.Instance != null)
                            nameOffset = Mathf.Max(nameOffset, King3DView.TopFanHalfWidth);
                        stack.anchoredPosition = new Vector2(sourcePosition.x + nameOffset + 12f, top);
                    }
                    else stack.anchoredPosition = new Vector2(
                        sourcePosition.x - source.rect.width * 0.5f, sourcePosition.y - source.rect.height * 0.5f - 64f);
                }
                stackObject.transform.SetAsLastSibling();
                int absolute = (state.playerSeat + relative) % 4;
                KingCapturedPenaltyDto[] cards = (state.capturedPenalties ?? System.Array.Empty<KingCapturedPenaltyDto>())
                    .Where(card => card.seatIndex == absolute).ToArray();
                // Cards won under the no-tricks and trump contracts are shown face down.
                bool hiddenContractCards = state.contractSelection != null
                    && (state.contractSelection.contract == NoTricksContract
                        || state.contractSelection.contract == TrumpContract);
                float maxStep = (relative == 0 || relative == 2) ? 60f : 48f;
                // Up to four cards use the full step; beyond that the step shrinks so the last
                // card always starts 3 steps from the first. Seven cards in a bottom stack give 60
                // × 3 / 6 = 30 pixels.
                float step = cards.Length <= 4 ? maxStep : maxStep * 3f / Mathf.Max(1, cards.Length - 1);
                var expectedCards = new System.Collections.Generic.HashSet<string>();
                for (int index = 0; index < cards.Length; index++)
                {
                    string name = "PenaltyCard_" + cards[index].suit + "_" + cards[index].rank;
                    expectedCards.Add(name);
                    Transform child = stackObject.transform.Find(name);
                    // The first card's centre is 37.5 pixels, half the card width, from the
                    // stack's left edge.
                    Vector2 offset = new Vector2(37.5f + index * step, 0f);
                    // An existing card is only moved. Its sprite was set when it was created.
                    if (child != null)
                    {
                        RectTransform existingCard = (RectTransform)child;
                        existingCard.anchorMin = existingCard.anchorMax = new Vector2(0f, 0.5f);
                        existingCard.anchoredPosition = offset;
                        continue;
                    }
                    GameObject card = new GameObject("PenaltyCard", typeof(RectTransform),
                        typeof(CanvasRenderer), typeof(Image));
                    card.name = name;
                    card.transform.SetParent(stackObject.transform, false);
                    RectTransform rect = (RectTransform)card.transform;
                    rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
                    rect.sizeDelta = new Vector2(75f, 117f);
                    rect.anchoredPosition = offset;
                    Image image = card.GetComponent<Image>();
                    image.sprite = hiddenContractCards
                        ? KingCardVisuals.GetBack()
                        : KingCardVisuals.GetFace(cards[index].suit, cards[index].rank);
                    image.preserveAspect = true;
                    CanvasGroup group = card.AddComponent<CanvasGroup>();
                    group.blocksRaycasts = false;
                    group.alpha = 1f;
                }
                // Any child no longer listed for this seat is removed, for example when a new deal
                // empties the stacks.
                for (int index = stackObject.transform.childCount - 1; index >= 0; index--)
                {
                    Transform child = stackObject.transform.GetChild(index);
                    if (!expectedCards.Contains(child.name)) Destroy(child.gameObject);
                }
            }
        }

        private IEnumerator AnimateCapturedCardIntoStack(RectTransform card, Vector2 finalPosition, int relativeSeat)
        {
            string[] playerNames = { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" };
            Transform source = transform.Find(playerNames[relativeSeat]);
            if (source == null || card == null) yield break;
            // The CanvasGroup keeps the moving card from catching taps.
            CanvasGroup group = card.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false; group.alpha = 1f;
            // Let the completed four-card trick remain visible before it enters the collector.
            yield return new WaitForSeconds(2.5f * 0.11f);
            if (card == null) yield break;
            Vector3 start = source.position;
            Vector3 finish = card.transform.position;
            card.transform.position = start;
            float elapsed = 0f;
            const float duration = 0.19f;
            while (elapsed < duration && card != null)
            {
                elapsed += Time.deltaTime;
                // Smoothstep easing: progress 0.25 maps to 0.15625 and 0.5 to 0.5, so the motion
                // starts and ends gently.
                float k = Mathf.Clamp01(elapsed / duration); k = k * k * (3f - 2f * k);
                card.transform.position = Vector3.Lerp(start, finish, k);
                card.transform.localScale = Vector3.Lerp(Vector3.one * 0.72f, Vector3.one, k);
                group.alpha = 1f;
                yield return null;
            }
            if (card != null)
            {
                // Snaps to the exact anchored position after the world-space tween.
                card.anchoredPosition = finalPosition;
                card.transform.localScale = Vector3.one;
                group.alpha = 1f;
            }
        }

        private void RenderCompactScores(KingInitialStateDto state)
        {
            // The corner position argument is not used for this name; EnsureCornerTable pins
            // CompactScores to the bottom-left corner.
            Transform score = EnsureCornerTable("CompactScores", new Vector2(-500f, -145f),
                new Vector2(255f, 155f), "SKOR", 4);
            // Lets the voice panel attach its microphone control to the score table when a voice
            // panel exists.
            if (GameVoicePanel.Instance != null)
                GameVoicePanel.Instance.DockMicrophone((RectTransform)score);
            for (int i = 0; i < 4; i++)
                SetCornerRow(score, i, GetPlayerName(state.participants, i), (state.scores?[i] ?? 0).ToString());
        }

        private void RenderContractSummary(KingInitialStateDto state)
        {
            Transform summary = EnsureCornerTable("ContractSummary", new Vector2(500f, -115f),
                new Vector2(270f, 220f), "KONTRATLAR", 6);
            string[] names = { "EL ALMAZ", "KUPA ALMAZ", "KIZ ALMAZ", "ERKEK ALMAZ", "SON İKİ", "RIFKI" };
            // Lists only the six penalty contracts, counted across all seats, with the same
            // two-dot progress as the contract buttons.
            for (int contract = 0; contract < names.Length; contract++)
            {
                int currentContract = contract;
                int completed = state.dealHistory == null ? 0 : System.Linq.Enumerable.Count(
                    state.dealHistory, deal => deal.contract == currentContract);
                string stars = new string('●', Mathf.Min(completed, 2)) + new string('○', Mathf.Max(0, 2 - completed));
                SetCornerRow(summary, contract, names[contract], stars);
            }
        }

        private Transform EnsureCornerTable(string name, Vector2 position, Vector2 size, string title, int rowCount)
        {
            Transform existing = transform.Find(name);
            // Returns an existing table unchanged, so the size, title and row count only matter on
            // the first call.
            if (existing != null) return existing;

            GameObject panelObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            panelObject.transform.SetParent(transform, false);
            RectTransform panel = (RectTransform)panelObject.transform;
            // The two known tables are pinned to the bottom corners with a 24-pixel inset; any
            // other name is placed at the given centre offset.
            if (name == "CompactScores")
            {
                panel.anchorMin = panel.anchorMax = Vector2.zero;
                panel.pivot = Vector2.zero;
                panel.anchoredPosition = new Vector2(24f, 24f);
            }
            else if (name == "ContractSummary")
            {
                panel.anchorMin = panel.anchorMax = new Vector2(1f, 0f);
                panel.pivot = new Vector2(1f, 0f);
                panel.anchoredPosition = new Vector2(-24f, 24f);
            }
            else
            {
                panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
                panel.anchoredPosition = position;
            }
            panel.sizeDelta = size;
            Image image = panelObject.GetComponent<Image>();
            image.color = CornerFrameColor;
            image.raycastTarget = false;
            // A narrower second rectangle creates a visible metallic gold frame.
            CreateCornerBlock(panelObject.transform, "Fill", CornerFillColor,
                Vector2.zero, new Vector2(size.x - 4f, size.y - 4f));
            // Layout inside the 2-pixel frame: a 38-pixel header, a 1.5-pixel rule under it, and
            // rows sharing the rest.
            float headerHeight = 38f, dividerHeight = 1.5f;
            CreateCornerBlock(panelObject.transform, "Header", CornerHeaderColor,
                new Vector2(0f, size.y * 0.5f - 2f - headerHeight * 0.5f),
                new Vector2(size.x - 4f, headerHeight));
            CreateCornerBlock(panelObject.transform, "HeaderRule", CornerFrameColor,
                new Vector2(0f, size.y * 0.5f - 2f - headerHeight - dividerHeight * 0.5f),
                new Vector2(size.x - 4f, dividerHeight));
            var titleText=CreateCornerText(panelObject.transform, "Title", title,
                new Vector2(0f, size.y * 0.5f - 2f - headerHeight * 0.5f),
                new Vector2(size.x - 30f, headerHeight), 20f, TextAlignmentOptions.Center,
                new Color(1f, 0.8f, 0.38f));
            titleText.fontStyle=FontStyles.Bold; titleText.characterSpacing=6f;

            // For CompactScores (255×155, 4 rows), top = 77.5 − 2 − 38 − 4 = 33.5 and bottom =
            // −71.5, so each row is 105 / 4 = 26.25 high and the first row is centred at 20.375.
            float top = size.y * 0.5f - 2f - headerHeight - 4f;
            float bottom = -size.y * 0.5f + 2f + 4f;
            float usableHeight = top - bottom;
            float rowHeight = usableHeight / rowCount;
            float firstY = top - rowHeight * 0.5f;
            // The value column takes 26% of the width and the label gets the rest after 32 pixels
            // of padding and a 6-pixel gap; for width 255 that is about 66.3 and 150.7.
            float valueWidth = size.x * 0.26f;
            float labelWidth = size.x - 32f - valueWidth - 6f;
            for (int row = 0; row < rowCount; row++)
            {
                if (row > 0)
                    CreateCornerBlock(panelObject.transform, "RowRule" + row, CornerRuleColor,
                        new Vector2(0f, top - row * rowHeight),
                        new Vector2(size.x - 32f + 8f, 1f));
                Transform rowObject = new GameObject("Row" + row, typeof(RectTransform)).transform;
                rowObject.SetParent(panelObject.transform, false);
                ((RectTransform)rowObject).anchoredPosition = new Vector2(0f, firstY - row * rowHeight);
                TMP_Text label = CreateCornerText(rowObject, "Label", "",
                    new Vector2(-size.x * 0.5f + 16f + labelWidth * 0.5f, 0f),
                    new Vector2(labelWidth, rowHeight), 16f, TextAlignmentOptions.Left,
                    new Color(1f, 0.94f, 0.84f));
                // Labels do not wrap and end in an ellipsis, so long player names stay on one row.
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                TMP_Text value = CreateCornerText(rowObject, "Value", "",
                    new Vector2(size.x * 0.5f - 16f - valueWidth * 0.5f, 0f),
                    new Vector2(valueWidth, rowHeight), 18f, TextAlignmentOptions.Right,
                    new Color(1f, 0.82f, 0.45f));
                value.fontStyle = FontStyles.Bold;
                value.textWrappingMode = TextWrappingModes.NoWrap;
            }
            return panelObject.transform;
        }

        private static void AddPopupFrame(GameObject panel)
        {
            // Returns early when the panel is null or already has an Outline, so a frame is added
            // only once.
            if (panel == null || panel.GetComponent<Outline>() != null) return;
            // Keep game dialogs solid, then draw the game border once.
            if (panel.TryGetComponent<Image>(out Image image))
            {
                // The background's alpha is forced to 1, so semi-transparent colours chosen by
                // callers become solid.
                Color borderlessBackground = image.color;
                borderlessBackground.a = 1f;
                image.color = borderlessBackground;
            }
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = new Color(0.72f, 0.43f, 0.12f, 1f);
            outline.effectDistance = new Vector2(2f, -2f);
        }

        // King-only maroon/gold look. ApplyLookPalette replaces these defaults with the current look's palette.
        private Color CornerFrameColor = new Color(0.72f, 0.48f, 0.18f, 1f);
        private Color CornerFillColor  = new Color(0.275f, 0.052f, 0.082f, 1f);
        private Color CornerHeaderColor= new Color(0.40f, 0.085f, 0.115f, 1f);
        private Color CornerRuleColor  = new Color(0.44f, 0.20f, 0.14f, 1f);
        private Color nameFillColor    = new Color(0.26f, 0.055f, 0.075f, 0.97f);
        private Color nameFrameColor   = new Color(0.72f, 0.43f, 0.13f, 1f);
        private Color nameTextColor    = new Color(1f, 0.91f, 0.72f, 1f);
        private Color turnBaseColor    = new Color(0.55f, 0.1f, 0.14f, 1f);

        void ApplyLookPalette()
        {
            var pal = GameLooks.CurrentKing.palette;
            // With no palette the defaults stay. This has to run before the panels and corner
            // tables are built, because they copy these values when created.
            if (pal == null) return;
            CornerFrameColor = pal.tableFrame; CornerFillColor = pal.tableFill;
            CornerHeaderColor = pal.tableHeader; CornerRuleColor = pal.tableRule;
            nameFillColor = pal.nameFill; nameFrameColor = pal.nameFrame;
            nameTextColor = pal.nameText; turnBaseColor = pal.turnBase;
        }

        private static void CreateCornerBlock(Transform parent, string name, Color color, Vector2 position, Vector2 size)
        {
            GameObject block = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            block.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)block.transform;
            rect.anchoredPosition = position; rect.sizeDelta = size;
            Image image = block.GetComponent<Image>(); image.color = color; image.raycastTarget = false;
        }

        private static TMP_Text CreateCornerText(Transform parent, string name, string value,
            Vector2 position, Vector2 size, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            GameObject text = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            text.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)text.transform;
            rect.anchoredPosition = position; rect.sizeDelta = size;
            TMP_Text tmp = text.GetComponent<TMP_Text>();
            tmp.text = value; tmp.fontSize = fontSize; tmp.color = color; tmp.alignment = alignment;
            return tmp;
        }

        private static void SetCornerRow(Transform panel, int row, string label, string value)
        {
            Transform rowTransform = panel.Find("Row" + row);
            if (rowTransform == null) return;
            // Rows are found by the Row{n} names EnsureCornerTable creates; an unknown row index
            // is ignored.
            SetText(rowTransform.Find("Label")?.GetComponent<TMP_Text>(), label);
            SetText(rowTransform.Find("Value")?.GetComponent<TMP_Text>(), value);
        }

        private void RenderDealSummary(KingInitialStateDto state)
        {
            Transform panel = transform.Find("DealSummary");
            // The summary popup is built on first need and its text child is found again by type
            // below.
            if (panel == null)
            {
                GameObject panelObject = new GameObject("DealSummary",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                panelObject.transform.SetParent(transform, false);
                RectTransform rect = (RectTransform)panelObject.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(700f, 330f);
                panelObject.GetComponent<Image>().color = new Color(0.12f, 0.02f, 0.04f, 0.96f);
                AddPopupFrame(panelObject);

                GameObject textObject = new GameObject("Text",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
                textObject.transform.SetParent(panelObject.transform, false);
                ((RectTransform)textObject.transform).sizeDelta = new Vector2(640f, 280f);
                TMP_Text summaryText = textObject.GetComponent<TMP_Text>();
                summaryText.alignment = TextAlignmentOptions.Center;
                summaryText.fontSize = 30f;
                summaryText.color = Color.white;
            }

            // The panel is looked up again because a new GameObject only exists under the local
            // variable inside the branch.
            panel = transform.Find("DealSummary");
            TMP_Text textComponent = panel.GetComponentInChildren<TMP_Text>(true);
            // Visibility follows isDealSummary on every snapshot, so the popup closes when the
            // server ends the summary.
            panel.gameObject.SetActive(state.isDealSummary);
            if (!state.isDealSummary) return;

            System.Text.StringBuilder text = new System.Text.StringBuilder("DAĞITIM SONUCU\n\n");
            for (int seat = 0; seat < 4; seat++)
            {
                // One line per seat with the count taken and the deal points; missing arrays show
                // 0.
                text.Append(GetPlayerName(state.participants, seat)).Append(": ")
                    .Append(state.dealTakenCounts?[seat] ?? 0).Append(" adet  •  ")
                    .Append(state.dealScores?[seat] ?? 0).Append(" puan\n");
            }

            textComponent.text = text.ToString();
            panel.SetAsLastSibling();
        }

        private void RenderHand(KingInitialStateDto state)
        {
            Transform hand = transform.Find("LocalHand");
            if (hand == null) return;

            HorizontalLayoutGroup layout = hand.GetComponent<HorizontalLayoutGroup>();
            // The layout group is turned off so the manual overlap positions below are not
            // overwritten.
            if (layout != null) layout.enabled = false;
            // Keep the complete 13-card hand visible with its own placement instead of the layout group.
            if (hand is RectTransform handPanel)
            {
                handPanel.sizeDelta = new Vector2(1120f, 220f);
                handPanel.anchoredPosition = new Vector2(0f, -355f);
            }
            // The bottom player panel is repositioned after the hand size changes.
            ApplyAdaptivePlayerPanelLayout();

            // Sorted by SuitSortOrder, then by rank from high to low within each suit.
            KingCardDto[] orderedHand = state.hand
                .OrderBy(card => SuitSortOrder(card.suit))
                .ThenByDescending(card => card.rank)
                .ToArray();
            // Reuses the card objects already under LocalHand. Children beyond the hand size are
            // hidden, and a hand larger than the child count shows only as many cards as there are
            // children.
            for (int index = 0; index < hand.childCount; index++)
            {
                Transform cardObject = hand.GetChild(index);
                bool exists = index < orderedHand.Length;
                cardObject.gameObject.SetActive(exists);
                if (!exists) continue;

                cardObject.SetSiblingIndex(index);
                if (cardObject is RectTransform rect)
                {
                    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                    rect.pivot = new Vector2(0.5f, 0.5f);
                    rect.sizeDelta = new Vector2(132f, 208f);
                    // Cards are 132 wide and step 66 apart, so they overlap by half. For 13 cards
                    // the span is 132 + 12 × 66 = 924 and the centres run from −396 to 396.
                    rect.anchoredPosition = new Vector2(
                        -(132f + Mathf.Max(0, orderedHand.Length - 1) * 66f) * 0.5f + 66f + index * 66f, 0f);
                    rect.localScale = Vector3.one;
                    if (King3DView.Instance != null) King3DView.ApplyHandFan(rect, index, orderedHand.Length, 66f);
                }
                KingCardDto card = orderedHand[index];
                SetText(cardObject.GetComponentInChildren<TMP_Text>(true), string.Empty);
                Button button = cardObject.GetComponent<Button>();
                if (button == null) button = cardObject.gameObject.AddComponent<Button>();
                Image cardImage = cardObject.GetComponent<Image>();
                button.targetGraphic = cardImage;
                // The card objects are reused on every poll, so old listeners are cleared before
                // new ones are added.
                button.onClick.RemoveAllListeners();
                // Spectators see card backs with no interaction or hover transition.
                if (spectating)
                {
                    button.transition = Selectable.Transition.None;
                    button.interactable = false;
                    if (cardImage != null)
                    {
                        cardImage.sprite = KingCardVisuals.GetBack();
                        cardImage.preserveAspect = true;
                        cardImage.color = Color.white;
                    }
                    continue;
                }
                // Legality comes only from the server's legalCards list; the client does not apply
                // the suit rules itself.
                bool cardIsLegal = ContainsCard(state.legalCards, card);
                bool canPlay = cardIsLegal && !trickAnimationRunning && !cardSubmissionRunning;
                // Illegal cards stay clickable so a tap can explain why the card cannot be played.
                button.interactable = true;
                if (cardImage != null)
                {
                    cardImage.sprite = KingCardVisuals.GetFace(card.suit, card.rank);
                    cardImage.preserveAspect = true;
                    cardImage.color = Color.white;
                }
                // The closure captures this render's card, its legality and the state, so a tap
                // between polls uses the snapshot that drew it.
                button.onClick.AddListener(() => {
                    if (cardIsLegal && canPlay) PlayCard(card, cardObject as RectTransform);
                    else ExplainUnavailableCard(state);
                });
            }
        }

        private static int SuitSortOrder(int suit)
        {
            // Display order is clubs, diamonds, spades, hearts, with any unknown suit last.
            switch (suit)
            {
                case Clubs: return 0;
                case Diamonds: return 1;
                case Spades: return 2;
                case Hearts: return 3;
                default: return 4;
            }
        }

        private void ExplainUnavailableCard(KingInitialStateDto state)
        {
            // The reason is chosen in this order: no contract yet, not this player's turn,
            // otherwise the suit-following hint.
            if (!state.hasContractSelection)
                ShowToast("ÖNCE OYUN SEÇİLMELİ", 2f);
            else if (state.playerSeat != state.currentPlayerSeat)
                ShowToast("SIRA SENDE DEĞİL", 2f);
            else ShowToast("BU KARTI OYNAYAMAZSIN • AÇILAN RENGE UYMALISIN", 2f);
        }

        private static bool ContainsCard(KingCardDto[] cards, KingCardDto target)
        {
            // A null list means nothing is legal.
            if (cards == null) return false;
            foreach (KingCardDto card in cards)
                if (card.suit == target.suit && card.rank == target.rank) return true;
            return false;
        }

        private void RenderCurrentTrick(KingInitialStateDto state)
        {
            // Skipped while captured cards are being animated so the slots under the clones stay
            // untouched.
            if (trickAnimationRunning) return;

            Transform table = transform.Find("CardTable");
            if (table == null) return;
            // The lead glow is hidden first and shown again only when a trick has cards.
            if (leadCardGlow != null) leadCardGlow.gameObject.SetActive(false);
            string[] slots = { "BottomCard", "RightCard", "TopCard", "LeftCard" };
            Vector2[] positions =
            {
                new Vector2(0, -105), new Vector2(170, 0),
                new Vector2(0, 105), new Vector2(-170, 0)
            };

            // Every slot is reset to an empty translucent placeholder at fixed offsets (±105
            // vertically, ±170 horizontally) before the trick's cards are drawn.
            for (int slot = 0; slot < slots.Length; slot++)
            {
                string name = slots[slot];
                Transform card = table.Find(name);
                if (card == null) continue;

                if (card is RectTransform rect)
                {
                    rect.sizeDelta = new Vector2(117f, 168f);
                    rect.anchoredPosition = positions[slot];
                }

                TMP_Text text = card.GetComponentInChildren<TMP_Text>(true);
                if (text == null)
                {
                    GameObject textObject = new GameObject("CardText", typeof(RectTransform), typeof(TextMeshProUGUI));
                    textObject.transform.SetParent(card, false);
                    RectTransform textRect = textObject.GetComponent<RectTransform>();
                    textRect.anchorMin = Vector2.zero;
                    textRect.anchorMax = Vector2.one;
                    textRect.offsetMin = Vector2.zero;
                    textRect.offsetMax = Vector2.zero;
                    text = textObject.GetComponent<TextMeshProUGUI>();
                    text.alignment = TextAlignmentOptions.Center;
                    text.fontSize = 30f;
                }

                SetText(text, string.Empty);
                Image background = card.GetComponent<Image>();
                if (background != null)
                {
                    background.sprite = null;
                    background.preserveAspect = true;
                    background.color = new Color(0.92f, 0.86f, 0.7f, 0.16f);
                }
            }

            // Shows the trick in progress, or, when it is empty, the completed trick for as long
            // as its display window lasts.
            var trick = state.currentTrick;
            if (trick == null || trick.Length == 0)
            {
                if (IsCompletedTrickVisible(state)) trick = state.completedTrick;
            }
            if (trick == null) return;
            // A new deal number clears the animated-card set so the same card keys can animate
            // again.
            if (observedTrickDealNumber != state.dealNumber)
            {
                observedTrickDealNumber = state.dealNumber;
                observedTableCards.Clear();
            }
            if (trick.Length > 0)
            {
                // The first card in the trick is the lead; its slot gets the glow.
                int leadRelativeSeat = (trick[0].seatIndex - state.playerSeat + 4) % 4;
                Transform leadSlot = table.Find(slots[leadRelativeSeat]);
                if (leadSlot != null) ShowLeadCardGlow(table, leadSlot);
            }
            foreach (KingTableCardDto trickCard in trick)
            {
                int relativeSeat = (trickCard.seatIndex - state.playerSeat + 4) % 4;
                Transform slot = table.Find(slots[relativeSeat]);
                TMP_Text text = slot != null ? slot.GetComponentInChildren<TMP_Text>(true) : null;
                var card = new KingCardDto { suit = trickCard.suit, rank = trickCard.rank };
                SetText(text, string.Empty);
                Image slotImage = slot != null ? slot.GetComponent<Image>() : null;
                if (slotImage != null)
                {
                    slotImage.sprite = KingCardVisuals.GetFace(card.suit, card.rank);
                    slotImage.preserveAspect = true;
                    slotImage.color = Color.white;
                }
                // A newly seen table card arrives from the player who played it.
                bool isCurrentTableCard = state.currentTrick != null && System.Array.Exists(
                    state.currentTrick, current => current.seatIndex == trickCard.seatIndex
                        && current.suit == trickCard.suit && current.rank == trickCard.rank);
                // Only cards in the live trick animate. The completed trick shown during its
                // window is drawn without a fly-in.
                if (isCurrentTableCard)
                {
                    string observedKey = trickCard.seatIndex + ":" + trickCard.suit + ":" + trickCard.rank;
                    if (observedTableCards.Add(observedKey))
                    {
                        // The viewer's own pending card already flew in from the hand, so it only
                        // clears the pending values; any other new card flies in from its player's
                        // panel.
                        if (relativeSeat == 0 && pendingLocalSuit == trickCard.suit
                                              && pendingLocalRank == trickCard.rank)
                        {
                            pendingLocalSuit = -1;
                            pendingLocalRank = -1;
                        }
                        else if (slot != null)
                        {
                            StartCoroutine(AnimateObservedCardToTable(card, relativeSeat, slot));
                        }
                    }
                }
            }

            // After drawing, the completed trick may start its collection animation.
            TryStartTrickAnimation(state, table, slots);
        }

        private void TryStartTrickAnimation(KingInitialStateDto state, Transform table, string[] slots)
        {
            if (state.completedTrick == null || state.completedTrick.Length != 4 ||
                !IsCompletedTrickVisible(state)) return;

            // Keyed by show time and winner seat, so each completed trick is collected once even
            // though many polls see it.
            string animationKey = state.showCompletedTrickUntil + ":" + state.completedTrickWinnerSeat;
            if (animationKey == lastAnimatedTrickKey) return;
            lastAnimatedTrickKey = animationKey;
            StartCoroutine(AnimateTrickToWinner(state, table, slots));
        }

        private IEnumerator AnimateTrickToWinner(KingInitialStateDto state, Transform table, string[] slots)
        {
            trickAnimationRunning = true;
            // A 0.15 s pause before the cards move.
            yield return new WaitForSeconds(2.5f * 0.06f);

            int winnerRelativeSeat = (state.completedTrickWinnerSeat - state.playerSeat + 4) % 4;
            string[] panelNames = { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" };
            Transform winnerPanel = transform.Find(panelNames[winnerRelativeSeat]);
            // Clears the running flag when the winner panel is missing, so RenderCurrentTrick is
            // not left blocked.
            if (winnerPanel == null) { trickAnimationRunning = false; yield break; }
            Vector3 localTarget = transform.InverseTransformPoint(winnerPanel.position);

            GameObject[] movingCards = new GameObject[4];
            Vector3[] startingPositions = new Vector3[4];
            Vector3[] endingPositions = new Vector3[4];
            GameObject[] capturedTargets = new GameObject[4];

            for (int i = 0; i < state.completedTrick.Length; i++)
            {
                KingTableCardDto card = state.completedTrick[i];
                int relativeSeat = (card.seatIndex - state.playerSeat + 4) % 4;
                Transform sourceSlot = table.Find(slots[relativeSeat]);
                if (sourceSlot == null) continue;

                // The server already advanced to the next trick; keep the displayed four cards on top.
                GameObject movingCard = Instantiate(sourceSlot.gameObject, transform);
                movingCard.name = "CollectedCard";
                RectTransform movingRect = movingCard.GetComponent<RectTransform>();
                movingRect.localPosition = transform.InverseTransformPoint(sourceSlot.position);
                movingRect.localRotation = Quaternion.identity;
                movingRect.localScale = Vector3.one;
                startingPositions[i] = movingRect.localPosition;

                CanvasGroup movingGroup = movingCard.AddComponent<CanvasGroup>();
                movingGroup.blocksRaycasts = false;
                movingCards[i] = movingCard;

                // Chooses the winner's penalty stack by relative seat; a captured penalty card
                // there becomes the flight target.
                string hierarchyName = winnerRelativeSeat == 0 ? "PenaltyBottom"
                    : winnerRelativeSeat == 1 ? "PenaltyRight"
                    : winnerRelativeSeat == 2 ? "PenaltyTop" : "PenaltyLeft";
                Transform penaltyTarget = transform.Find(hierarchyName + "/PenaltyCard_" + card.suit + "_" + card.rank);
                if (penaltyTarget != null)
                {
                    capturedTargets[i] = penaltyTarget.gameObject;
                    // Under the no-tricks and trump contracts the travelling clone turns face
                    // down, matching the hidden stack.
                    if (state.contractSelection != null && (state.contractSelection.contract == NoTricksContract
                        || state.contractSelection.contract == TrumpContract))
                    {
                        Image movingImage = movingCard.GetComponent<Image>();
                        if (movingImage != null) movingImage.sprite = KingCardVisuals.GetBack();
                    }
                    endingPositions[i] = transform.InverseTransformPoint(penaltyTarget.position);
                    // The target card stays hidden during the flight and reappears when its clone
                    // arrives, so it is never seen twice.
                    penaltyTarget.gameObject.SetActive(false);
                }
                else endingPositions[i] = localTarget + new Vector3((i - 1.5f) * 8f, 0f, 0f);

                SetText(sourceSlot.GetComponentInChildren<TMP_Text>(true), string.Empty);
            }

            const float duration = 2.5f * 0.15f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float normalized = Mathf.Clamp01(elapsed / duration);
                // Ease-out cubic over 0.375 s: halfway through time, the cards have covered 87.5%
                // of the distance.
                float eased = 1f - Mathf.Pow(1f - normalized, 3f);
                for (int i = 0; i < movingCards.Length; i++)
                {
                    if (movingCards[i] == null) continue;
                    Transform movingTransform = movingCards[i].GetComponent<RectTransform>();
                    movingTransform.localPosition = Vector3.Lerp(startingPositions[i], endingPositions[i], eased);
                    // A penalty card keeps the original face-up card scale while travelling.
                    Vector3 endScale = capturedTargets[i] != null ? Vector3.one : Vector3.one * 0.35f;
                    movingTransform.localScale = Vector3.Lerp(Vector3.one, endScale, eased);
                    movingCards[i].GetComponent<CanvasGroup>().alpha = 1f;
                }
                yield return null;
            }

            for (int i = 0; i < movingCards.Length; i++)
            {
                // Reveals each target penalty card, removes the clones and clears the running flag
                // so trick rendering can resume.
                if (capturedTargets[i] != null) capturedTargets[i].SetActive(true);
                if (movingCards[i] != null) Destroy(movingCards[i]);
            }
            trickAnimationRunning = false;
        }

        private void RenderScores(KingInitialStateDto state)
        {
            // Needs the score panel and its ScoreRows text; either being missing skips the table.
            if (scorePanel == null) return;

            Transform rowsObject = scorePanel.transform.Find("ScoreRows");
            TMP_Text rows = rowsObject != null ? rowsObject.GetComponent<TMP_Text>() : null;
            if (rows == null) return;

            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append("#   KONTRAT          1      2      3      4");
            if (state.dealHistory != null)
            {
                foreach (KingDealHistoryDto deal in state.dealHistory)
                {
                    text.Append('\n');
                    // Row format: deal number with two digits, the contract name padded to 14
                    // characters, then each seat's score right-aligned in 6 characters. A missing
                    // score prints as 0 and an unfinished deal gets a trailing dot.
                    text.Append(deal.dealNumber.ToString("00")).Append("  ");
                    text.Append(ContractName(deal.contract, deal.trumpSuit).PadRight(14));
                    for (int seat = 0; seat < 4; seat++)
                        text.Append(deal.scores != null && seat < deal.scores.Length
                            ? deal.scores[seat].ToString().PadLeft(6) : "     0");
                    if (!deal.isComplete) text.Append("  •");
                }
            }
            text.Append("\n\nTOPLAM              ");
            for (int seat = 0; seat < 4; seat++)
                text.Append(state.scores != null && seat < state.scores.Length
                    ? state.scores[seat].ToString().PadLeft(6) : "     0");

            rows.text = text.ToString();
            rows.fontSize = 17f;
            rows.alignment = TextAlignmentOptions.TopLeft;
            RectTransform rowRect = rows.rectTransform;
            rowRect.sizeDelta = new Vector2(700f, 410f);
            rowRect.anchoredPosition = new Vector2(0f, -25f);
        }

        private void PlayCard(KingCardDto card, RectTransform sourceCard)
        {
            // Ignored while a card is being sent or a trick is animating.
            if (cardSubmissionRunning || trickAnimationRunning) return;

            if (localMatch == null) SetText(statusText, "Kart sunucuya gönderiliyor...");
            // Recorded before the animation starts, so a poll arriving mid-flight does not animate
            // the same card again from the panel.
            pendingLocalSuit = card.suit;
            pendingLocalRank = card.rank;
            StartCoroutine(AnimateCardFromHandAndSend(card, sourceCard));
        }

        private IEnumerator AnimateObservedCardToTable(KingCardDto card, int relativeSeat, Transform target)
        {
            string[] panelNames = { "PlayerBottom", "PlayerRight", "PlayerTop", "PlayerLeft" };
            Transform panel = transform.Find(panelNames[relativeSeat]);
            if (panel == null) yield break;

            // A temporary image separate from the slot, which already shows the card face; it is
            // destroyed when the flight ends.
            GameObject movingCard = new GameObject("TableCardAnimation",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(CanvasGroup));
            movingCard.transform.SetParent(transform, false);
            RectTransform rect = movingCard.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(117f, 168f);
            Image image = movingCard.GetComponent<Image>();
            image.sprite = KingCardVisuals.GetFace(card.suit, card.rank);
            image.preserveAspect = true;
            movingCard.GetComponent<CanvasGroup>().blocksRaycasts = false;

            Vector3 start = transform.InverseTransformPoint(panel.position);
            Vector3 finish = transform.InverseTransformPoint(target.position);
            rect.localPosition = start;
            rect.localScale = Vector3.one * 0.72f;
            movingCard.transform.SetAsLastSibling();
            float elapsed = 0f;
            const float duration = 0.19f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float normalized = Mathf.Clamp01(elapsed / duration);
                float smooth = normalized * normalized * (3f - 2f * normalized);
                // Smoothstep travel with an upward arc peaking at 24 pixels halfway, scaling from
                // 0.72 to full size over 0.19 s.
                rect.localPosition = Vector3.Lerp(start, finish, smooth)
                    + Vector3.up * Mathf.Sin(normalized * Mathf.PI) * 24f;
                rect.localScale = Vector3.Lerp(Vector3.one * 0.72f, Vector3.one, smooth);
                yield return null;
            }
            Destroy(movingCard);
        }

        private IEnumerator AnimateCardFromHandAndSend(KingCardDto card, RectTransform sourceCard)
        {
            // Stays set through both the animation and the request, so RenderHand keeps every card
            // unplayable until the play is settled.
            cardSubmissionRunning = true;
            Transform bottomSlot = transform.Find("CardTable/BottomCard");
            if (sourceCard != null && bottomSlot != null)
            {
                // A clone flies so the real hand card can stay in place until the next render
                // removes it.
                GameObject movingCard = Instantiate(sourceCard.gameObject, transform);
                movingCard.name = "PlayedCardAnimation";
                Button movingButton = movingCard.GetComponent<Button>();
                if (movingButton != null) movingButton.interactable = false;
                CanvasGroup movingGroup = movingCard.GetComponent<CanvasGroup>();
                if (movingGroup == null) movingGroup = movingCard.AddComponent<CanvasGroup>();
                movingGroup.blocksRaycasts = false;

                RectTransform movingRect = movingCard.GetComponent<RectTransform>();
                Vector3 start = transform.InverseTransformPoint(sourceCard.position);
                Vector3 finish = transform.InverseTransformPoint(bottomSlot.position);
                Vector2 startSize = movingRect.sizeDelta;
                Vector2 finishSize = ((RectTransform)bottomSlot).sizeDelta;
                movingRect.localPosition = start;
                movingRect.localRotation = Quaternion.identity;
                movingRect.localScale = Vector3.one;
                movingCard.transform.SetAsLastSibling();

                float elapsed = 0f;
                const float duration = 0.21f;
                while (elapsed < duration)
                {
                    elapsed += Time.deltaTime;
                    float normalized = Mathf.Clamp01(elapsed / duration);
                    float smooth = normalized * normalized * (3f - 2f * normalized);
                    // Arc peaks at 38 pixels at the midpoint, while the clone's size blends into
                    // the table slot size over 0.21 s.
                    float arc = Mathf.Sin(normalized * Mathf.PI) * 38f;
                    movingRect.localPosition = Vector3.Lerp(start, finish, smooth)
                        + Vector3.up * arc;
                    movingRect.sizeDelta = Vector2.Lerp(startSize, finishSize, smooth);
                    yield return null;
                }
                Destroy(movingCard);
            }

            // The card is sent only after the animation finishes.
            yield return SendCard(card);
            cardSubmissionRunning = false;
        }

        private IEnumerator SendCard(KingCardDto card)
        {
            if (localMatch != null)
            {
                string localError = localMatch.PlayCard(0, card.suit, card.rank,
                    System.DateTime.UtcNow, out bool redealt);
                // Local play: an error or a redeal clears the pending card because it will not
                // appear in the trick, then the state is redrawn without bot moves.
                if (localError != null || redealt)
                { pendingLocalSuit = -1; pendingLocalRank = -1; }
                if (localError != null) ShowToast(localError, 2f);
                RefreshLocalState(letBotsPlay: false);
                yield break;
            }
            var request = new PlayKingCardRequestDto { playerId = currentPlayerId, suit = card.suit, rank = card.rank };
            string endpoint = $"{KingMatchesUrl}/{currentMatchId}/play-card";
            using (UnityWebRequest webRequest = new UnityWebRequest(endpoint, "POST"))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
                webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.SetRequestHeader("Content-Type", "application/json");
                AddSessionHeader(webRequest);

                yield return webRequest.SendWebRequest();
                // A rejected play clears the pending card and shows the server's message, trimmed
                // of quotes, or a fallback.
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    pendingLocalSuit = -1;
                    pendingLocalRank = -1;
                    ShowToast(!string.IsNullOrWhiteSpace(webRequest.downloadHandler.text)
                        ? webRequest.downloadHandler.text.Trim('"')
                        : "Kart oynanamadı.", 2f);
                    yield break;
                }
                // A response naming QueensSplitEqually means the hand was voided. A toast explains
                // it and the state is reloaded after 4 s; the polling loop keeps running
                // meanwhile.
                if (webRequest.downloadHandler.text.Contains("QueensSplitEqually", System.StringComparison.Ordinal))
                {
                    pendingLocalSuit = -1; pendingLocalRank = -1;
                    ShowToast("HERKES BİR KIZ ALDI • EL BOZULDU\nAYNI OYUNCU YENİDEN OYUN SEÇECEK", 4f);
                    yield return new WaitForSeconds(4f);
                }
                yield return LoadInitialState();
            }
        }

        private static string GetPlayerName(OnlineMatchParticipantDto[] participants, int seat)
        {
            // Returns the first participant with the seat's index; with no match the fallback
            // label uses the seat number plus one.
            if (participants != null)
                foreach (OnlineMatchParticipantDto participant in participants)
                    if (participant.seatIndex == seat) return participant.displayName;
            return "OYUNCU " + (seat + 1);
        }

        private static string CardText(KingCardDto card)
        {
            string[] suits = { "♣", "♦", "♥", "♠" };
            // Ranks 11 to 14 become J, Q, K and A, and other ranks print as numbers. Rank 12 of
            // suit 1 gives "Q", a newline and ♦; a suit outside 0 to 3 shows "?".
            string rank = card.rank == 11 ? "J" : card.rank == 12 ? "Q" : card.rank == 13 ? "K" : card.rank == 14 ? "A" : card.rank.ToString();
            string suit = card.suit >= 0 && card.suit < suits.Length ? suits[card.suit] : "?";
            return rank + "\n" + suit;
        }

        private static void SetText(TMP_Text target, string value)
        {
            // Null-safe so callers can pass text components that might be missing from the scene.
            if (target != null) target.text = value;
        }

        private static void AddSessionHeader(UnityWebRequest request)
        {
            // The token comes from PlayerPrefs and is sent as an empty header when missing.
            request.SetRequestHeader("X-Session-Token", PlayerPrefs.GetString("AccountSessionToken", ""));
        }
        
        public void ToggleScorePanel()
        {
            // Flips the score panel's visibility when one exists.
            if (scorePanel != null)
                scorePanel.SetActive(!scorePanel.activeSelf);
        }

        void ExitSpectator()
        {
            // Stops polling first, then removes the current match id only if it still points to
            // this match, so a newer stored match is kept.
            StopAllCoroutines();
            if (PlayerPrefs.GetString("CurrentMatchId", "") == currentMatchId)
                PlayerPrefs.DeleteKey("CurrentMatchId");
            PlayerPrefs.DeleteKey(WatchMatchKey);
            PlayerPrefs.SetInt("IsSpectator", 0);
            PlayerPrefs.Save();
            SceneManager.LoadScene("KingLobby");
        }

        public void BackToKingMenu()
        {
            // Spectators leave through the lobby path. With non-GUID ids (bot or preview mode) the
            // menu loads directly; KingBotContext.Match is not cleared here, and StartLocalMatch
            // reuses it while it is incomplete.
            if (spectating) { ExitSpectator(); return; }
            if (!System.Guid.TryParse(currentMatchId, out _) || !System.Guid.TryParse(currentPlayerId, out _))
            {
                SceneManager.LoadScene("KingMainMenu");
                return;
            }

            // A real player stops all coroutines, marks the leave as sent and opens the menu once
            // the leave request completes.
            StopAllCoroutines();
            presenceExitSent = true;
            StartCoroutine(SendPresenceExit(true));
        }
    }
}
