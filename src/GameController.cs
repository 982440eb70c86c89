/*
 * Runs one backgammon game screen: the current turn, the dice and how much of them is used, the
 * turn countdown, the score, and the give-up, resign, winner and leave-confirmation panels. Server
 * events (waiting info, match info, match activation, dice, hand results, resign offers,
 * disconnects) arrive through the public Apply/On methods, which set CurrentTurn and the dice
 * fields, then start the roll animation and the countdown that Update polls. Board code asks
 * IsDieAvailable, GetBestAvailableDie and the usage-rule check before a move, then calls UseDie
 * and EndTurnIfNoDiceLeftOrNoMove. Confirming sends a board snapshot and an end-turn request.
 * Player and match ids are shared through PlayerPrefs keys. Bot matches skip the server and hand
 * turns to TavlaBotMatch.
 */
using TMPro;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;

public class GameController : MonoBehaviour
{
    /// <summary>
    /// Set unconditionally in Awake, so the most recently awakened controller is the one other
    /// scripts reach.
    /// </summary>
    public static GameController Instance { get; private set; }

    /// <summary>
    /// Changed only from a server or bot turn player id, from a loaded snapshot, or from the last
    /// hand's winner at the start of a new hand.
    /// </summary>
    public CheckerColor CurrentTurn { get; private set; }

    [SerializeField] private TMP_Text matchInfoText;
    [SerializeField] private TMP_Text diceResultText;
    [SerializeField] private TMP_Text turnTimerText;
    [SerializeField] private Image dice1Image;
    [SerializeField] private Image dice2Image;
    /// <summary>
    /// Faces are indexed by die value minus one, so at least six sprites are needed; with fewer,
    /// ApplyDiceVisual logs an error and the roll animation leaves the sprites unchanged.
    /// </summary>
    [SerializeField] private Sprite[] diceSprites;
    /// <summary>
    /// Multiplier applied once to the dice image sizes by ApplyDiceVisualScale, not to their
    /// transform scale.
    /// </summary>
    [SerializeField]
    [Range(1f, 3f)]
    private float diceVisualScale = 2.2f;
    [SerializeField] private Button startButton;
    private TMP_Text startButtonText;
    /// <summary>
    /// Stops ReadyForOnlineMatch from sending the ready request twice; cleared by
    /// ApplyOnlineWaitingInfo and ApplyOnlineReadyError so the button can be pressed again.
    /// </summary>
    private bool onlineReadySubmitted;
    [SerializeField] private Transform leftDicePanel;
    [SerializeField] private Transform rightDicePanel;

    [SerializeField] private GameObject winnerPopup;
    [SerializeField] private GameObject matchEndPopup;

    [SerializeField] private GameObject connectionLostPanel;
    [SerializeField] private TMP_Text connectionLostText;
    /// <summary>
    /// Kept so that a new countdown can stop a running one; it is nulled when the countdown ends or
    /// is hidden.
    /// </summary>
    private Coroutine connectionLostRoutine;

    /// <summary>
    /// Set when a score reaches targetScore locally, when the server reports the match finished, or
    /// when the opponent disconnects. StartNewHand refuses while it is set, and BackToLobby leaves
    /// without asking.
    /// </summary>
    private bool matchFinished;

    /// <summary>
    /// While true, the give-up panel's one-point button exits the match and its two-point button
    /// cancels, instead of offering a resignation.
    /// </summary>
    private bool leaveConfirmationMode;
    /// <summary>
    /// True only while the abandon request is awaited; BackToLobby and ConfirmLeaveMatch return
    /// early while it is set.
    /// </summary>
    private bool leaveRequestPending;
    private bool wasBackgrounded;
    /// <summary>
    /// Parent and sibling index recorded before the give-up panel is lifted onto the root canvas,
    /// so RestoreGiveUpPanelHierarchy can put it back; -1 means nothing is recorded.
    /// </summary>
    private Transform giveUpPanelOriginalParent;
    private int giveUpPanelOriginalSiblingIndex = -1;
    private GameObject leaveConfirmationBlocker;

    public int CurrentDie1 { get { return currentDie1; } }
    /// <summary>
    /// Incremented once each time a roll animation actually starts, so repeated rolls with equal
    /// values can still be told apart.
    /// </summary>
    public int DiceRollSerial { get; private set; }

    public int CurrentDie2 { get { return currentDie2; } }

    private int currentDie1;
    private int currentDie2;
    /// <summary>
    /// With the default 0.6 s total and 0.06 s per frame, the roll animation swaps random faces
    /// roughly ten times after a 0.15 s appear delay.
    /// </summary>
    [SerializeField] private float diceAppearTime = 0.15f;
    [SerializeField] private float diceRollAnimationTime = 0.6f;
    [SerializeField] private float diceRollFrameTime = 0.06f;

    [SerializeField] private GameObject giveUpPanel;

    [SerializeField] private TMP_Text giveUpQuestionText;
    [SerializeField] private TMP_Text giveOnePointButtonText;
    [SerializeField] private TMP_Text giveTwoPointsButtonText;
    [SerializeField] private TMP_Text giveUpCancelButtonText;
    [SerializeField] private TMP_Text matchEndQuestionText;
    [SerializeField] private TMP_Text matchEndYesButtonText;
    [SerializeField] private TMP_Text matchEndNoButtonText;
    [SerializeField] private TMP_Text winnerPopupQuestionText;
    [SerializeField] private TMP_Text winnerPopupYesButtonText;
    [SerializeField] private TMP_Text winnerPopupNoButtonText;

    [SerializeField] private GameObject resignOfferPanel;
    [SerializeField] private TMP_Text resignOfferText;

    private bool diceRolling;
    private Coroutine diceAnimationRoutine;
    [SerializeField] private AudioClip diceRollClip;
    [SerializeField] private AudioClip newHandClip;
    /// <summary>
    /// Remembered from the incoming offer until this player accepts or rejects it, so the answer
    /// carries the same player id and score.
    /// </summary>
    private string pendingResigningPlayerId;
    private int pendingResignScore;

    /// <summary>
    /// For a non-double roll each flag marks one die as spent. For a double these flags are ignored
    /// and doubleMovesLeft counts down from four instead.
    /// </summary>
    private bool die1Used;
    private bool die2Used;
    private bool isDouble;
    private int doubleMovesLeft;

    /// <summary>
    /// Ends the current hand; matchFinished ends the whole match. Most turn actions return early
    /// while gameOver is true.
    /// </summary>
    private bool gameOver;
    /// <summary>
    /// True when the dice are spent or no move remains but undo is possible; ConfirmTurn only
    /// submits the turn while it is set.
    /// </summary>
    private bool waitingForConfirm;
    /// <summary>
    /// False until the first dice of a turn arrive; while false IsLocalPlayersTurn returns false
    /// and no duplicate-turn check can match.
    /// </summary>
    private bool matchStarted;

    /// <summary>
    /// Server time the turn began and its length in seconds; Update derives the remaining time from
    /// these rather than counting down locally.
    /// </summary>
    private System.DateTime turnStartedAt;
    private int turnDurationSeconds;
    private bool turnTimerActive;

    [SerializeField] private TMP_Text winnerText;
    [SerializeField] private TMP_Text scoreText;

    private int whiteScore;
    private int blackScore;
    private int whiteHeadToHeadWins;
    private int blackHeadToHeadWins;
    private int headToHeadTotalMatches;
    /// <summary>
    /// A match ends when either side's score reaches 5 or more.
    /// </summary>
    private const int targetScore = 5;
    private string playerAName;
    private string playerBName;
    private CheckerColor lastHandWinner;

    /// <summary>
    /// Dice that arrive while a hand is over are parked here; only the latest arrival is kept, and
    /// StartNewHand applies it through ApplyPendingOnlineDiceIfAny.
    /// </summary>
    private bool hasPendingOnlineDice;
    private int pendingDie1;
    private int pendingDie2;
    private string pendingTurnPlayerId;
    private System.DateTime pendingTurnStartedAt;
    private int pendingTurnDurationSeconds;

    private bool spectatorControlsHidden;
    /// <summary>
    /// Prevents a second end-turn submission while the asynchronous snapshot and end-turn requests
    /// are still awaited.
    /// </summary>
    private bool endTurnSubmitting;
    /// <summary>
    /// ApplyDiceVisualScale multiplies the current sizes, so without this flag every panel move
    /// would enlarge the dice again.
    /// </summary>
    private bool diceVisualScaleApplied;
    /// <summary>
    /// Delayed pass for a player whose checkers cannot enter from the bar; stopped and replaced
    /// each time a new shut-out turn arrives.
    /// </summary>
    private Coroutine shutOutPassRoutine;

    // Oyun içi mesaj/sticker barı.
    private MatchReactions reactions;

    // "Sonucu Paylaş" butonu — yalnız maç sonunda açılır.
    private GameObject resultShareButton;

    void Awake()
    {
        // No duplicate check: a second controller in a later scene simply replaces the reference.
        Instance = this;
    }

    void Start()
    {
        if (startButton != null)
        {
            // Includes inactive children so the label is found even when the button starts hidden.
            startButtonText = startButton.GetComponentInChildren<TMP_Text>(true);
            // Clearing first makes ReadyForOnlineMatch the only click handler, dropping any
            // listener assigned in the inspector.
            startButton.onClick.RemoveAllListeners();
            startButton.onClick.AddListener(ReadyForOnlineMatch);
            startButton.gameObject.SetActive(false);
        }

        // Only the children of each dice panel are hidden; the panels themselves stay active.
        SetDicePanelVisible(leftDicePanel, false);
        SetDicePanelVisible(rightDicePanel, false);
        if (matchInfoText != null) matchInfoText.gameObject.SetActive(false);

        // ClearDice marks both dice used, so before the first roll HasAvailableMoveDie is false
        // and IsDieAvailable rejects every value.
        ClearDice();

        if (dice1Image != null) dice1Image.gameObject.SetActive(false);
        if (dice2Image != null) dice2Image.gameObject.SetActive(false);

        if (diceResultText != null)
            diceResultText.text = GameTexts.Start;

        // Names saved by ApplyOnlineMatchInfo or an earlier screen; the defaults apply when no
        // value was saved.
        playerAName = PlayerPrefs.GetString("MatchPlayerA", "Oyuncu 1");
        playerBName = PlayerPrefs.GetString("MatchPlayerB", "Oyuncu 2");

        UpdateScoreText();
        UpdateGiveUpTexts();
        UpdateWinnerPopupTexts();
        UpdateMatchEndPopupTexts();
        // In a bot match the added TavlaBotMatch drives turns and dice, and the method returns
        // before the reaction bar is attached.
        if (TavlaBotContext.Active)
        {
            gameObject.AddComponent<TavlaBotMatch>();
            return;
        }
        // Online maçsa mesaj/sticker barını ekle.
        if (System.Guid.TryParse(PlayerPrefs.GetString("CurrentMatchId", ""), out _)) AttachReactions();
    }

    public bool IsMatchFinished { get { return matchFinished; } }

    /// <summary>
    /// Resets both scores and the finished flag so a bot match starts at 0-0, and shows the player
    /// controls regardless of any spectator flag.
    /// </summary>
    public void ConfigureBotMatch(string whiteName, string blackName)
    {
        playerAName = whiteName;
        playerBName = blackName;
        whiteScore = 0;
        blackScore = 0;
        matchFinished = false;
        UpdateScoreText();
        ApplySpectatorControls(false);
        if (startButton != null) startButton.gameObject.SetActive(false);
        if (diceResultText != null) diceResultText.text = "";
    }

    // Botun hamlesi — iki zarı tek bir sıra olarak verir (çift zar dahil).
    public void BeginBotTurn(CheckerColor turn, int die1, int die2)
    {
        // The bot's turn reuses the online dice path, so turn state, animation and duplicate
        // checks behave as for a server roll; the player id is chosen by color from the stored
        // white and black ids.
        string playerId = PlayerPrefs.GetString(turn == CheckerColor.White ? "WhitePlayerId" : "BlackPlayerId", "");
        SetOnlineDiceForMatch(die1, die2, playerId, System.DateTime.UtcNow, 3600);
        // Bot maçında sıra süresi sayılmaz.
        turnTimerActive = false;
        if (turnTimerText != null) turnTimerText.text = "";
    }

    /// <summary>
    /// Writes straight to the dice result label, replacing whatever roll or status text was there.
    /// </summary>
    public void ShowBotMessage(string message)
    {
        if (diceResultText != null) diceResultText.text = message;
    }

    void Update()
    {
        // Runs only between a turn's arrival and its timeout, hand end or disconnect.
        if (!turnTimerActive)
        {
            return;
        }

        // Elapsed time is measured against the server's start time converted to UTC, so a turn
        // that began before this device received it shows less time left.
        double elapsed = (System.DateTime.UtcNow - turnStartedAt.ToUniversalTime()).TotalSeconds;
        // Rounded up, so the label reads 1 until the full duration has passed; for example with 30
        // seconds and 29.2 elapsed, ceil(0.8) gives 1, and at 30.5 elapsed, ceil(-0.5) gives 0.
        int remaining = Mathf.CeilToInt(turnDurationSeconds - (float)elapsed);

        if (remaining < 0)
        {
            remaining = 0;
        }

        if (turnTimerText != null)
        {
            turnTimerText.text = remaining.ToString();
        }

        // Turning the timer off here means the timeout is reported at most once per turn; only a
        // new turn turns it back on.
        if (remaining <= 0)
        {
            turnTimerActive = false;

            if (turnTimerText != null)
            {
                turnTimerText.text = "0";
            }

            // Süre aşımını yalnız sırası gelen oyuncunun cihazı sunucuya bildirir.
            string myPlayerId = PlayerPrefs.GetString("PlayerId", "");
            string whitePlayerId = PlayerPrefs.GetString("WhitePlayerId", "");
            string blackPlayerId = PlayerPrefs.GetString("BlackPlayerId", "");
            string currentTurnPlayerId = CurrentTurn == CheckerColor.White ? whitePlayerId : blackPlayerId;

            // Every device's countdown reaches zero, but only the device whose PlayerId matches
            // the current turn's stored id sends the report.
            if (myPlayerId == currentTurnPlayerId && ServerConnection.Instance != null)
            {
                ServerConnection.Instance.ReportTurnTimeoutForMatch();
            }
        }
    }

    /// <summary>
    /// Replaces any running countdown rather than stacking a second one.
    /// </summary>
    public void ShowConnectionLost(int seconds)
    {
        if (connectionLostRoutine != null)
            StopCoroutine(connectionLostRoutine);

        if (connectionLostPanel != null)
        {
            // Every graphic in the panel stops receiving raycasts, so the panel shows the
            // countdown without blocking clicks on the UI behind it.
            foreach (Graphic graphic in connectionLostPanel.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = false;
        }

        // Aktif sıra süresi varsa sayaç o süreye kilitlenir.
        System.DateTime deadlineUtc = turnTimerActive
            ? turnStartedAt.ToUniversalTime().AddSeconds(turnDurationSeconds)
            : System.DateTime.UtcNow.AddSeconds(seconds);
        // With an active turn the seconds argument is ignored: for a turn that started at 10:00:00
        // with 60 seconds, the countdown ends at 10:01:00 whatever value was passed.
        connectionLostRoutine = StartCoroutine(ConnectionLostCountdown(deadlineUtc));
    }

    public void HideConnectionLost()
    {
        if (connectionLostRoutine != null)
        {
            StopCoroutine(connectionLostRoutine);
            connectionLostRoutine = null;
        }

        if (connectionLostPanel != null)
            connectionLostPanel.SetActive(false);
    }

    private IEnumerator ConnectionLostCountdown(System.DateTime deadlineUtc)
    {
        if (connectionLostPanel != null)
        {
            // Moving the panel to the last sibling draws it above the other children of its
            // parent.
            connectionLostPanel.SetActive(true);
            connectionLostPanel.transform.SetAsLastSibling();
        }

        while (true)
        {
            // Recomputed from the deadline on every pass instead of decrementing, so the
            // one-second waits cannot add up to drift; Max keeps a past deadline at zero.
            int seconds = Mathf.Max(0, Mathf.CeilToInt((float)(deadlineUtc - System.DateTime.UtcNow).TotalSeconds));

            if (seconds <= 0)
                break;

            if (connectionLostText != null)
                connectionLostText.text = "Rakip bağlantısını kaybetti.\n\n" + seconds + " saniye bekleniyor...";

            // Realtime wait, so the countdown keeps running even if Time.timeScale is changed.
            yield return new WaitForSecondsRealtime(1f);
        }

        // Süre dolunca sonuç sunucudan beklenir.
        if (connectionLostText != null)
            connectionLostText.text = "Maç sonucu bekleniyor...";

        // Only the waiting text stays; the panel remains visible until HideConnectionLost is
        // called.
        connectionLostRoutine = null;
    }



    private IEnumerator PlayServerDiceAnimation(int finalDie1, int finalDie2, bool isMyTurn, string resultPrefix)
    {
        // Callers stop the previous routine and clear diceRolling before starting a new one, so
        // this guard only drops a start that overlaps a running animation.
        if (diceRolling)
            yield break;

        diceRolling = true;
        DiceRollSerial++;
        GameAudio.PlaySfx(diceRollClip);

        // The final faces are set first so the dice appear with real values during the short
        // appear delay before the shuffle begins.
        ApplyDiceVisual(finalDie1, finalDie2);

        if (dice1Image != null)
        {
            dice1Image.enabled = true;
            dice1Image.color = Color.white;
            dice1Image.gameObject.SetActive(true);
        }

        if (dice2Image != null)
        {
            dice2Image.enabled = true;
            dice2Image.color = Color.white;
            dice2Image.gameObject.SetActive(true);
        }

        yield return new WaitForSecondsRealtime(diceAppearTime);

        float elapsed = 0f;

        while (elapsed < diceRollAnimationTime)
        {
            // Shuffle frames use random values from DiceService, which must be 1 to 6 because they
            // index the sprite array without a range check.
            int tempDie1 = DiceService.RollSingle();
            int tempDie2 = DiceService.RollSingle();

            Sprite[] spritesToUse = GetBoneDiceSprites();

            if (dice1Image != null && spritesToUse.Length >= 6)
                dice1Image.sprite = spritesToUse[tempDie1 - 1];

            if (dice2Image != null && spritesToUse.Length >= 6)
                dice2Image.sprite = spritesToUse[tempDie2 - 1];

            // The counter advances by the configured frame time, not by real elapsed time, so slow
            // frames lengthen the animation rather than shorten the frame count.
            yield return new WaitForSecondsRealtime(diceRollFrameTime);
            elapsed += diceRollFrameTime;
        }

        // Restores the server's values after the random frames so the last shown faces are the
        // real roll.
        ApplyDiceVisual(finalDie1, finalDie2);

        if (diceResultText != null)
        {
            // Spectators see the mover's name; players see their own prefix or the opponent label
            // depending on whose turn it is.
            if (IsSpectator())
                diceResultText.text = GetPlayerName(CurrentTurn) + " zarı: " + finalDie1 + " - " + finalDie2;
            else
                diceResultText.text = isMyTurn
                    ? resultPrefix + finalDie1 + " - " + finalDie2
                    : "Rakip zarı: " + finalDie1 + " - " + finalDie2;
        }

        // Animasyon bittiğinde oynanabilir hamle yoksa sıra otomatik geçer.
        if (isMyTurn && BoardSetup.Instance != null && !BoardSetup.Instance.HasAnyLegalMove(CurrentTurn))
        {
            // Only the mover's device reaches this branch, so only one device asks to end the turn
            // when the roll leaves no legal move.
            if (diceResultText != null)
                diceResultText.text = "Hamle yok. Sıra geçiyor...";

            Debug.Log("Zar animasyonu bitti. Oynanacak hamle yok, sıra geçiyor.");

            // Flags are cleared before ForceEndTurn so that any roll arriving during the end-turn
            // request is not dropped by the diceRolling guard.
            diceRolling = false;
            diceAnimationRoutine = null;
            ForceEndTurn();
            yield break;
        }

        diceRolling = false;
        diceAnimationRoutine = null;
    }

    /// <summary>
    /// Values outside 1 to 6, such as the zeros left by ClearDice, leave that die's sprite
    /// unchanged instead of throwing.
    /// </summary>
    private void ApplyDiceVisual(int die1, int die2)
    {
        Sprite[] spritesToUse = GetBoneDiceSprites();

        if (spritesToUse.Length < 6)
        {
            Debug.LogError("Sıradaki oyuncunun zar görselleri eksik: 6 yüz bulunmalı.");
            return;
        }

        if (dice1Image != null && die1 >= 1 && die1 <= 6)
        {
            dice1Image.sprite = spritesToUse[die1 - 1];
            dice1Image.preserveAspect = true;
        }

        if (dice2Image != null && die2 >= 1 && die2 <= 6)
        {
            dice2Image.sprite = spritesToUse[die2 - 1];
            dice2Image.preserveAspect = true;
        }
    }

    /// <summary>
    /// Returns an empty array rather than null, so callers can check Length without a null test.
    /// </summary>
    private Sprite[] GetBoneDiceSprites()
    {
        return diceSprites ?? System.Array.Empty<Sprite>();
    }

    /// <summary>
    /// Stores both player ids before applying the match, because ApplyOnlineMatchInfo's later
    /// helpers and most turn checks read those ids from PlayerPrefs.
    /// </summary>
    private void TryLoadOnlineMatch()
    {
        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");

        if (string.IsNullOrWhiteSpace(matchIdText))
            return;

        // A non-GUID match id is ignored silently, like a blank one.
        if (!System.Guid.TryParse(matchIdText, out System.Guid matchId))
            return;

        if (MatchApi.Instance == null)
        {
            Debug.LogError("Game sahnesinde MatchApi yok.");
            return;
        }

        StartCoroutine(MatchApi.Instance.GetMatch(
            matchId,
            (OnlineMatchDto match) =>
            {
                if (match == null)
                {
                    Debug.LogError("Online match bilgisi NULL geldi.");
                    return;
                }

                PlayerPrefs.SetString("WhitePlayerId", match.whitePlayerId);
                PlayerPrefs.SetString("BlackPlayerId", match.blackPlayerId);
                PlayerPrefs.Save();

                ApplyOnlineMatchInfo(match);
            }
        ));
    }

    public void OnResignOfferReceived(string resigningPlayerId, int score)
    {
        // Kept until AcceptResignOffer or RejectResignOffer sends the answer; a second offer
        // overwrites the first.
        pendingResigningPlayerId = resigningPlayerId;
        pendingResignScore = score;

        ConfigureResignOfferLayout();
        if (resignOfferText != null)
            resignOfferText.text = "Rakip " + score + " puan vererek eli bitirmek istiyor.\nKabul ediyor musunuz?";

        if (resignOfferPanel != null)
        {
            resignOfferPanel.SetActive(true);
            resignOfferPanel.transform.SetAsLastSibling();
        }
    }

    private void ConfigureResignOfferLayout()
    {
        if (resignOfferPanel == null)
            return;

        // Layout is recomputed every time an offer arrives, so a resized screen is picked up.
        RectTransform panelRect = resignOfferPanel.GetComponent<RectTransform>();
        if (panelRect == null)
            return;

        panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.anchoredPosition = Vector2.zero;

        // Panel, üst öğenin genişliği/yüksekliğine göre boyutlandırılır.
        Canvas.ForceUpdateCanvases();
        // Canvases are updated first so the parent's rect reflects the current screen size before
        // it is measured.
        RectTransform parentRect = panelRect.parent as RectTransform;
        float parentWidth = parentRect != null ? parentRect.rect.width : 0f;
        float parentHeight = parentRect != null ? parentRect.rect.height : 0f;

        // Width is 62% of the parent, at least 900, at most 90%; for a 1920 by 1080 parent that
        // gives 1190.4 by 626.4, and a parent of width 1 or less falls back to 900 by 520.
        float panelWidth = parentWidth > 1f
            ? Mathf.Min(Mathf.Max(900f, parentWidth * 0.62f), parentWidth * 0.90f)
            : 900f;
        float panelHeight = parentHeight > 1f
            ? Mathf.Min(Mathf.Max(520f, parentHeight * 0.58f), parentHeight * 0.86f)
            : 520f;

        panelRect.sizeDelta = new Vector2(panelWidth, panelHeight);
        panelRect.localScale = Vector3.one;

        if (resignOfferText != null)
        {
            RectTransform textRect = resignOfferText.rectTransform;
            textRect.anchorMin = textRect.anchorMax = new Vector2(0.5f, 1f);
            textRect.pivot = new Vector2(0.5f, 1f);
            textRect.anchoredPosition = new Vector2(0f, -38f);
            // Text spans the panel width minus 100 and auto-sizes between 24 and 42 points, so
            // long offer text shrinks instead of overflowing.
            textRect.sizeDelta = new Vector2(panelWidth - 100f, 155f);
            resignOfferText.enableAutoSizing = true;
            resignOfferText.fontSizeMin = 24f;
            resignOfferText.fontSizeMax = 42f;
            resignOfferText.alignment = TextAlignmentOptions.Center;
        }

        Button[] buttons = resignOfferPanel.GetComponentsInChildren<Button>(true);
        for (int i = 0; i < buttons.Length; i++)
        {
            RectTransform buttonRect = buttons[i].GetComponent<RectTransform>();
            if (buttonRect == null)
                continue;

            buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
            buttonRect.pivot = new Vector2(0.5f, 0.5f);
            // The first button found is placed 65 units below the panel center and every later one
            // at 185 below.
            buttonRect.anchoredPosition = new Vector2(0f, i == 0 ? -65f : -185f);
            buttonRect.sizeDelta = new Vector2(440f, 88f);
        }
    }

    /// <summary>
    /// Sends the stored player id and score with acceptance; the panel closes even when there is no
    /// connection to send through.
    /// </summary>
    public void AcceptResignOffer()
    {
        if (ServerConnection.Instance != null)
        {
            ServerConnection.Instance.RespondResignOfferForMatch(pendingResigningPlayerId, pendingResignScore, true);
        }

        if (resignOfferPanel != null)
            resignOfferPanel.SetActive(false);
    }

    /// <summary>
    /// Same as accepting but with a false answer; the stored offer values are not cleared.
    /// </summary>
    public void RejectResignOffer()
    {
        if (ServerConnection.Instance != null)
        {
            ServerConnection.Instance.RespondResignOfferForMatch(pendingResigningPlayerId, pendingResignScore, false);
        }

        if (resignOfferPanel != null)
            resignOfferPanel.SetActive(false);
    }

    public void OnResignOfferRejected()
    {
        if (diceResultText != null)
            diceResultText.text = "Rakip 1 puan teklifinizi kabul etmedi.";

        Debug.Log("Pes teklifi reddedildi.");
    }

    private void UpdateWinnerPopupTexts()
    {
        if (winnerPopupQuestionText != null)
            winnerPopupQuestionText.text = GameTexts.NewHandQuestion;

        if (winnerPopupYesButtonText != null)
            winnerPopupYesButtonText.text = GameTexts.Yes;

        if (winnerPopupNoButtonText != null)
            winnerPopupNoButtonText.text = GameTexts.No;
    }

    private void UpdateMatchEndPopupTexts()
    {
        if (matchEndQuestionText != null)
            matchEndQuestionText.text = GameTexts.NewMatchQuestion;

        if (matchEndYesButtonText != null)
            matchEndYesButtonText.text = GameTexts.Yes;

        if (matchEndNoButtonText != null)
            matchEndNoButtonText.text = GameTexts.No;
    }

    /// <summary>
    /// Produces, for example, "A 2 - 3 B", where the left name and score are always white's and the
    /// right ones black's.
    /// </summary>
    private void UpdateScoreText()
    {
        if (scoreText == null)
            return;

        scoreText.text = playerAName + " " + whiteScore + " - " + blackScore + " " + playerBName;

        // Head-to-head history is added only for online matches, shown as a smaller second line
        // with the total match count.
        if (!string.IsNullOrWhiteSpace(PlayerPrefs.GetString("CurrentMatchId", "")))
        {
            scoreText.text += "\n<size=70%>Geçmiş: "
                + playerAName + " "
                + whiteHeadToHeadWins + " - "
                + blackHeadToHeadWins + " "
                + playerBName
                + " (" + headToHeadTotalMatches + " maç)</size>";
        }
    }

    public void OnOpponentDisconnected()
    {
        // Only the first call takes effect, and a hand already over is left as it is.
        if (gameOver)
            return;

        gameOver = true;
        // Marking the match finished lets BackToLobby leave without the loss confirmation and
        // stops StartNewHand.
        matchFinished = true;
        waitingForConfirm = false;
        turnTimerActive = false;

        if (GameHistoryManager.Instance != null) { GameHistoryManager.Instance.ClearHistory(); }
        ClearDice();

        if (diceResultText != null)
            diceResultText.text = "Rakip oyundan ayrıldı.\nKazandınız.";

        if (winnerText != null)
        {
            winnerText.gameObject.SetActive(true);
            winnerText.enabled = true;
            winnerText.text = "RAKİP AYRILDI\nKAZANDINIZ!";
        }

        if (winnerPopup != null)
            winnerPopup.SetActive(false);

        // The disconnect path shows the match-end popup, unlike a normal finished match, where
        // ShowWinnerSequence keeps both popups closed.
        if (matchEndPopup != null)
            matchEndPopup.SetActive(true);

        Debug.Log("Rakip offline oldu. Maç hükmen kazanıldı.");
    }

    public void OnOpponentReconnected()
    {
        // Stops the countdown even if the panel was opened for a different reason.
        HideConnectionLost();

        if (diceResultText != null)
            diceResultText.text = "Rakip yeniden bağlandı.";

        Debug.Log("Rakip yeniden bağlandı.");
    }

    private void SetDicePanelVisible(Transform panel, bool visible)
    {
        if (panel == null)
            return;

        // Toggles each child, not the panel, so the panel object itself keeps its active state.
        int childCount = panel.childCount;

        for (int i = 0; i < childCount; i++)
        {
            Transform child = panel.GetChild(i);
            child.gameObject.SetActive(visible);
        }
    }

    public bool IsSpectator()
    {
        // Reads a stored flag; it is separate from ApplySpectatorControls, which decides spectator
        // status from the match's player ids.
        return PlayerPrefs.GetInt("IsSpectator", 0) == 1;
    }

    private void ApplySpectatorControls(bool isSpectator)
    {
        SetControlVisible("UnDoButton", !isSpectator);
        SetControlVisible("AcceptButton", !isSpectator);
        SetControlVisible("GiveUpButton", !isSpectator);
        spectatorControlsHidden = isSpectator;
    }

    private void SetControlVisible(string objectName, bool visible)
    {
        // Searches every transform in the loaded scenes, including inactive ones, by exact name;
        // every object with that name is toggled, and a warning is logged only when none exists.
        Transform[] allTransforms = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        bool found = false;

        foreach (Transform tr in allTransforms)
        {
            if (tr.name != objectName)
                continue;

            tr.gameObject.SetActive(visible);
            found = true;
        }

        if (!found)
        {
            Debug.LogWarning("Seyirci kontrolü bulunamadı: " + objectName);
        }
    }

    private void WriteOnlineTurnInfo(bool isMyTurn)
    {
        if (OnlineDebugUI.Instance == null)
        {
            return;
        }

        if (IsSpectator())
        {
            OnlineDebugUI.Instance.Write(
                "Sıra: " + GetPlayerName(CurrentTurn)
            );
            return;
        }

        // With no assigned color this stays false, so the label falls to the black side's name.
        bool iAmWhite = ServerConnection.Instance != null &&
                        ServerConnection.Instance.HasColor &&
                        ServerConnection.Instance.MyColor == CheckerColor.White;

        string me = iAmWhite ? "Beyaz" : "Siyah";

        OnlineDebugUI.Instance.Write(
            "Sen: " + me + "\n" +
            (isMyTurn ? "Sıra sende" : "Sıra rakipte")
        );
    }

    public void ApplyOnlineMatchInfo(OnlineMatchDto match)
    {
        if (match == null)
            return;

        // Blank display names fall back to the color names, and the result is stored so a reloaded
        // scene shows the same names.
        playerAName = string.IsNullOrWhiteSpace(match.whiteDisplayName) ? "Beyaz" : match.whiteDisplayName;
        playerBName = string.IsNullOrWhiteSpace(match.blackDisplayName) ? "Siyah" : match.blackDisplayName;
        whiteHeadToHeadWins = match.whiteHeadToHeadWins;
        blackHeadToHeadWins = match.blackHeadToHeadWins;
        headToHeadTotalMatches = match.headToHeadTotalMatches;

        PlayerPrefs.SetString("MatchPlayerA", playerAName);
        PlayerPrefs.SetString("MatchPlayerB", playerBName);
        PlayerPrefs.Save();

        string whitePlayerId = match.whitePlayerId;
        string blackPlayerId = match.blackPlayerId;
        string currentTurnPlayerId = match.currentTurnPlayerId;

        string myPlayerId = PlayerPrefs.GetString("PlayerId", "");

        // Local color comes from comparing the stored PlayerId with the match's ids; a player
        // matching neither is registered as a spectator.
        if (ServerConnection.Instance != null)
        {
            if (myPlayerId == whitePlayerId)
            {
                ServerConnection.Instance.SetMyColorFromMatch(CheckerColor.White);
            }
            else if (myPlayerId == blackPlayerId)
            {
                ServerConnection.Instance.SetMyColorFromMatch(CheckerColor.Black);
            }
            else
            {
                ServerConnection.Instance.ClearMyColorForSpectator();
                Debug.Log("Bu oyuncu seyirci olarak maçı izliyor.");
            }
        }

        // Spectator status is recomputed here from ids, independent of the stored IsSpectator flag
        // read by IsSpectator.
        bool isSpectator =
            myPlayerId != whitePlayerId
            && myPlayerId != blackPlayerId;

        ApplySpectatorControls(isSpectator);

        if (isSpectator && ServerConnection.Instance != null)
        {
            ServerConnection.Instance.JoinCurrentMatchAsSpectatorAsync();
        }

        bool isMyTurn = myPlayerId == currentTurnPlayerId;
        // Checked against the turn already applied, before CurrentTurn and the dice are
        // overwritten, so a repeated delivery of the same roll plays no second animation.
        if (IsSameOnlineTurn(match.currentDice1, match.currentDice2, currentTurnPlayerId))
        {
            WriteOnlineTurnInfo(isMyTurn);
            Debug.Log("Aynı başlangıç zarı REST tarafından tekrar geldi; ikinci animasyon atlandı.");
            return;
        }

        // When the turn id matches neither player, CurrentTurn keeps its previous value while the
        // dice below are still replaced.
        if (currentTurnPlayerId == whitePlayerId)
        {
            CurrentTurn = CheckerColor.White;
        }
        else if (currentTurnPlayerId == blackPlayerId)
        {
            CurrentTurn = CheckerColor.Black;
        }

        currentDie1 = match.currentDice1;
        currentDie2 = match.currentDice2;

        // A double such as 5-5 grants four moves; any other roll uses the two per-die flags.
        isDouble = (currentDie1 == currentDie2);
        doubleMovesLeft = isDouble ? 4 : 0;

        die1Used = false;
        die2Used = false;
        waitingForConfirm = false;
        matchStarted = true;
        // Turn timing is taken from the server, so every device counts down to the same moment.
        turnStartedAt = match.turnStartedAt;
        turnDurationSeconds = match.turnDurationSeconds;
        turnTimerActive = true;

        UpdateScoreText();

        if (startButton != null)
            startButton.gameObject.SetActive(false);

        // When the mover's checkers cannot enter from the bar, no dice are shown and the shut-out
        // handling replaces the animation.
        if (TrySkipDiceForShutOut(isMyTurn))
        {
            WriteOnlineTurnInfo(isMyTurn);
            return;
        }

        MoveDicePanelToCurrentTurnSide();
        Debug.Log("ApplyOnlineMatchInfo currentDie1=" + currentDie1 + " currentDie2=" + currentDie2);

        // The old routine is stopped and diceRolling reset so the new animation is not rejected by
        // its own guard.
        if (diceAnimationRoutine != null)
        {
            StopCoroutine(diceAnimationRoutine);
            diceAnimationRoutine = null;
            diceRolling = false;
        }

        diceAnimationRoutine = StartCoroutine(
            PlayServerDiceAnimation(currentDie1, currentDie2, isMyTurn, "Zar: "));

        WriteOnlineTurnInfo(isMyTurn);

        Debug.Log(
            "Online match bilgisi uygulandı. CurrentTurn: " + CurrentTurn +
            " IsMyTurn: " + isMyTurn +
            " Dice: " + currentDie1 + "-" + currentDie2
        );
    }

    public void ApplyOnlineWaitingInfo(OnlineMatchDto match)
    {
        if (match == null)
            return;

        // Same name and history handling as ApplyOnlineMatchInfo, but the names are not saved to
        // PlayerPrefs here.
        playerAName = string.IsNullOrWhiteSpace(match.whiteDisplayName) ? "Beyaz" : match.whiteDisplayName;
        playerBName = string.IsNullOrWhiteSpace(match.blackDisplayName) ? "Siyah" : match.blackDisplayName;
        whiteHeadToHeadWins = match.whiteHeadToHeadWins;
        blackHeadToHeadWins = match.blackHeadToHeadWins;
        headToHeadTotalMatches = match.headToHeadTotalMatches;

        string myPlayerId = PlayerPrefs.GetString("PlayerId", "");
        if (ServerConnection.Instance != null)
        {
            if (myPlayerId == match.whitePlayerId) ServerConnection.Instance.SetMyColorFromMatch(CheckerColor.White);
            else if (myPlayerId == match.blackPlayerId) ServerConnection.Instance.SetMyColorFromMatch(CheckerColor.Black);
            else ServerConnection.Instance.ClearMyColorForSpectator();
        }

        // Back to the pre-start state: no turn, no timer, and a fresh chance to press ready.
        matchStarted = false;
        turnTimerActive = false;
        onlineReadySubmitted = false;

        ClearDice();
        UpdateScoreText();

        // Only the two seated players get the start button; anyone else has the player controls
        // hidden.
        bool canStart = myPlayerId == match.whitePlayerId || myPlayerId == match.blackPlayerId;
        ApplySpectatorControls(!canStart);

        if (startButton != null)
        {
            startButton.gameObject.SetActive(canStart);
            startButton.interactable = canStart;
        }

        SetStartButtonText("OYUNA BAŞLA");

        if (diceResultText != null)
            diceResultText.text = canStart ? "Başlamak için iki oyuncu da hazır olmalı." : "Oyuncuların hazır olması bekleniyor.";
    }

    public void ReadyForOnlineMatch()
    {
        // Ignored once submitted and for spectators; the button is also disabled so the request
        // goes out only once until an error re-enables it.
        if (onlineReadySubmitted || IsSpectator())
            return;

        onlineReadySubmitted = true;
        if (startButton != null)
            startButton.interactable = false;
        SetStartButtonText("RAKİP BEKLENİYOR");

        if (diceResultText != null)
            diceResultText.text = "Hazırsınız. Rakip bekleniyor...";

        // Without a server connection the error path immediately undoes the ready state so the
        // player can try again.
        if (ServerConnection.Instance != null)
            ServerConnection.Instance.ReadyForCurrentMatch();
        else
            ApplyOnlineReadyError("Sunucu bağlantısı hazırlanamadı. Tekrar deneyin.");
    }

    public void OnMatchPlayerReady(string readyPlayerId)
    {
        string myPlayerId = PlayerPrefs.GetString("PlayerId", "");
        // The echo of this player's own ready event is ignored; only the opponent's readiness
        // changes the prompt.
        if (readyPlayerId == myPlayerId)
            return;

        // The prompt changes only if this player has not yet pressed ready, so an already-waiting
        // player keeps the waiting text.
        if (!onlineReadySubmitted && diceResultText != null)
            diceResultText.text = "Rakip hazır. Oyuna Başla'ya basın.";
    }

    public void ApplyOnlineReadyError(string message = "")
    {
        onlineReadySubmitted = false;
        if (startButton != null)
            startButton.interactable = true;
        SetStartButtonText("OYUNA BAŞLA");
        if (diceResultText != null)
            diceResultText.text = string.IsNullOrWhiteSpace(message) ? "Hazır bilgisi gönderilemedi. Tekrar deneyin." : message;
    }

    public void OnOnlineMatchActivated(int die1, int die2, string turnPlayerId, System.DateTime serverTurnStartedAt, int serverTurnDurationSeconds)
    {
        if (startButton != null)
            startButton.gameObject.SetActive(false);
        // Activation carries the first turn's dice, so it goes through the same path as any later
        // roll.
        SetOnlineDiceForMatch(die1, die2, turnPlayerId, serverTurnStartedAt, serverTurnDurationSeconds);
    }

    private void SetStartButtonText(string text)
    {
        // Fetches the label on demand when Start has not cached it yet.
        if (startButtonText == null && startButton != null)
            startButtonText = startButton.GetComponentInChildren<TMP_Text>(true);

        if (startButtonText != null)
            startButtonText.text = text;
    }

    public void SendCurrentBoardStateToOpponent()
    {
        // Needs an assigned color and a board; spectators and scenes without a board send nothing.
        if (ServerConnection.Instance == null ||
            !ServerConnection.Instance.HasColor ||
            BoardSetup.Instance == null)
            return;

        // Gönderilecek maç yoksa çık.
        if (string.IsNullOrWhiteSpace(PlayerPrefs.GetString("CurrentMatchId", "")))
            return;

        GameSnapshot snapshot = new GameSnapshot();
        // The controller writes turn and dice fields first, then the board adds its own fields to
        // the same snapshot before it is serialized with JsonUtility.
        WriteToSnapshot(snapshot);

        BoardSetup.Instance.WriteToSnapshot(snapshot);

        string stateJson = JsonUtility.ToJson(snapshot);

        ServerConnection.Instance.SendLiveBoardState(stateJson);
    }



    public void SetOnlineDiceForMatch(
        int die1,
        int die2,
        string turnPlayerId,
        System.DateTime serverTurnStartedAt,
        int serverTurnDurationSeconds)
    {
        // Between hands the dice are parked instead of applied; the most recent values overwrite
        // any earlier parked ones.
        if (gameOver)
        {
            hasPendingOnlineDice = true;
            pendingDie1 = die1;
            pendingDie2 = die2;
            pendingTurnPlayerId = turnPlayerId;
            pendingTurnStartedAt = serverTurnStartedAt;
            pendingTurnDurationSeconds = serverTurnDurationSeconds;

            Debug.Log("Yeni el zarı erken geldi, beklemeye alındı.");
            return;
        }

        if (startButton != null)
            startButton.gameObject.SetActive(false);

        string whitePlayerId = PlayerPrefs.GetString("WhitePlayerId", "");
        string blackPlayerId = PlayerPrefs.GetString("BlackPlayerId", "");
        // Turn ownership is decided by comparing ids directly, before the duplicate check, so the
        // turn info can still be refreshed for a repeated event.
        bool isMyTurn = PlayerPrefs.GetString("PlayerId", "") == turnPlayerId;

        if (IsSameOnlineTurn(die1, die2, turnPlayerId))
        {
            WriteOnlineTurnInfo(isMyTurn);
            Debug.Log("Aynı MatchActivated/DiceRolled olayı tekrar geldi; ikinci animasyon atlandı.");
            return;
        }

        // An id that matches neither stored player leaves all turn state untouched and logs a
        // warning.
        if (turnPlayerId == whitePlayerId)
        {
            CurrentTurn = CheckerColor.White;
        }
        else if (turnPlayerId == blackPlayerId)
        {
            CurrentTurn = CheckerColor.Black;
        }
        else
        {
            Debug.LogWarning("TurnPlayerId white/black ile eşleşmedi: " + turnPlayerId);
            return;
        }

        currentDie1 = die1;
        currentDie2 = die2;

        isDouble = currentDie1 == currentDie2;
        doubleMovesLeft = isDouble ? 4 : 0;

        // Each new roll resets usage and confirmation, and clears any wait for confirmation left
        // from the previous turn.
        die1Used = false;
        die2Used = false;
        waitingForConfirm = false;
        matchStarted = true;
        turnStartedAt = serverTurnStartedAt;
        turnDurationSeconds = serverTurnDurationSeconds;
        turnTimerActive = true;

        // The timer stays active during a shut-out turn, so the countdown still runs while the
        // pass is pending.
        if (TrySkipDiceForShutOut(isMyTurn))
        {
            WriteOnlineTurnInfo(isMyTurn);
            return;
        }

        MoveDicePanelToCurrentTurnSide();

        if (diceAnimationRoutine != null)
        {
            StopCoroutine(diceAnimationRoutine);
            diceAnimationRoutine = null;
            diceRolling = false;
        }

        diceAnimationRoutine = StartCoroutine(
            PlayServerDiceAnimation(currentDie1, currentDie2, isMyTurn, "Zar: "));

        WriteOnlineTurnInfo(isMyTurn);

        Debug.Log("Match zarı geldi: " + currentDie1 + " - " + currentDie2);
    }

    private bool TrySkipDiceForShutOut(bool isMyTurn)
    {
        // Returns false unless the board reports that the current mover's bar checkers cannot
        // enter, in which case the roll is neither animated nor played.
        if (BoardSetup.Instance == null || !BoardSetup.Instance.IsShutOutOnBar(CurrentTurn))
            return false;

        // A running roll animation is stopped so it cannot later end the turn a second time.
        if (diceAnimationRoutine != null)
        {
            StopCoroutine(diceAnimationRoutine);
            diceAnimationRoutine = null;
            diceRolling = false;
        }

        if (dice1Image != null)
            dice1Image.gameObject.SetActive(false);
        if (dice2Image != null)
            dice2Image.gameObject.SetActive(false);

        if (diceResultText != null)
            diceResultText.text = isMyTurn ? "Kapılar kapalı. Sıra geçiyor..." : "Rakibin kapıları kapalı.";

        Debug.Log("Bütün kapılar kapalı: zar atılmadı. Sıra: " + CurrentTurn +
            " IsMyTurn: " + isMyTurn);

        // Sırayı yalnız sırası gelen oyuncunun cihazı geçirir.
        if (shutOutPassRoutine != null)
        {
            // Any pending pass from a previous shut-out is stopped before a new one may start.
            StopCoroutine(shutOutPassRoutine);
            shutOutPassRoutine = null;
        }

        if (isMyTurn)
            shutOutPassRoutine = StartCoroutine(PassShutOutTurn());

        return true;
    }

    private IEnumerator PassShutOutTurn()
    {
        // Half a second lets the shut-out message show before the turn is passed.
        yield return new WaitForSecondsRealtime(0.5f);
        shutOutPassRoutine = null;

        // Conditions are rechecked after the wait because a new turn, a hand end or a board change
        // may have arrived meanwhile.
        if (gameOver || !IsLocalPlayersTurn() || BoardSetup.Instance == null ||
            !BoardSetup.Instance.IsShutOutOnBar(CurrentTurn))
            yield break;

        ForceEndTurn();
    }

    private bool IsSameOnlineTurn(int die1, int die2, string turnPlayerId)
    {
        // Before any turn has started, or with a blank id, no incoming roll counts as a repeat.
        if (!matchStarted || string.IsNullOrWhiteSpace(turnPlayerId))
            return false;

        string currentTurnPlayerId = CurrentTurn == CheckerColor.White
            ? PlayerPrefs.GetString("WhitePlayerId", "")
            : PlayerPrefs.GetString("BlackPlayerId", "");

        // Ids compare case-insensitively, dice by position: White 3-5 after White 3-5 is a repeat,
        // but White 5-3 is treated as a new roll.
        return string.Equals(currentTurnPlayerId, turnPlayerId, System.StringComparison.OrdinalIgnoreCase)
            && currentDie1 == die1 && currentDie2 == die2;
    }

    // Sunucudaki tur durumunu yerel zarla karşılaştırır; kaçırılan bir tur varsa uygular.
    public void ReconcileOnlineTurn(OnlineMatchDto match)
    {
        // Ignored once the hand is over, and also when the server state belongs to a match other
        // than the stored CurrentMatchId.
        if (match == null || gameOver)
            return;

        if (!string.Equals(PlayerPrefs.GetString("CurrentMatchId", ""), match.matchId, System.StringComparison.OrdinalIgnoreCase))
            return;

        string currentPlayerId = CurrentTurn == CheckerColor.White ? PlayerPrefs.GetString("WhitePlayerId", "") : PlayerPrefs.GetString("BlackPlayerId", "");
        // The same repeat test as IsSameOnlineTurn, applied to the server's fields, so a turn that
        // was already applied only logs the move number.
        bool sameTurn = matchStarted && string.Equals(currentPlayerId, match.currentTurnPlayerId, System.StringComparison.OrdinalIgnoreCase)
            && currentDie1 == match.currentDice1 && currentDie2 == match.currentDice2;
        if (sameTurn)
        {
            Debug.Log("Sunucu tur kontrolü: aynı zar zaten uygulanmış, ikinci animasyon atlandı. Move: " + match.moveNumber);
            return;
        }

        Debug.Log("Kaçırılmış tur sunucu durumundan toparlandı. Move: " + match.moveNumber);
        // A turn that differs from the local state is applied through the normal dice path, which
        // checks again for repeats and unknown ids.
        SetOnlineDiceForMatch(match.currentDice1, match.currentDice2, match.currentTurnPlayerId, match.turnStartedAt, match.turnDurationSeconds);
    }

    private bool ApplyPendingOnlineDiceIfAny()
    {
        if (!hasPendingOnlineDice)
            return false;

        // The flag is cleared before the call; StartNewHand has already cleared gameOver, so the
        // parked dice are applied rather than parked again.
        hasPendingOnlineDice = false;

        SetOnlineDiceForMatch(
            pendingDie1,
            pendingDie2,
            pendingTurnPlayerId,
            pendingTurnStartedAt,
            pendingTurnDurationSeconds
        );

        Debug.Log("Bekleyen yeni el zarı uygulandı.");
        return true;
    }

    public async void EndOnlineTurnWithSnapshot(bool sendSnapshot)
    {
        // Returns while the hand is over or a previous submission is still awaited.
        if (gameOver || endTurnSubmitting)
            return;

        if (!IsLocalPlayersTurn())
        {
            if (diceResultText != null)
                diceResultText.text = "Sıra rakipte.";

            Debug.LogWarning("Tur bitirme reddedildi: sıra bu oyuncuda değil.");
            return;
        }

        // In a bot match the turn is handed straight to the bot without any server request or
        // snapshot.
        if (TavlaBotContext.Active)
        {
            waitingForConfirm = false;
            if (GameHistoryManager.Instance != null)
                GameHistoryManager.Instance.ClearHistory();

            if (TavlaBotMatch.Instance != null)
                TavlaBotMatch.Instance.OnHumanTurnEnded();
            return;
        }

        // The flag is set before the first await and cleared on every path after it, so repeated
        // taps during the network calls are ignored.
        endTurnSubmitting = true;
        string boardSnapshotJson = null;

        // The snapshot is built before any await, so it records the board at the moment of
        // confirmation.
        if (sendSnapshot && BoardSetup.Instance != null)
        {
            GameSnapshot snapshot = new GameSnapshot();
            WriteToSnapshot(snapshot);
            BoardSetup.Instance.WriteToSnapshot(snapshot);
            boardSnapshotJson = JsonUtility.ToJson(snapshot);
        }

        if (ServerConnection.Instance != null &&
            ServerConnection.Instance.HasColor &&
            !string.IsNullOrWhiteSpace(PlayerPrefs.GetString("CurrentMatchId", "")))
        {
            // Önce tahta durumu gönderilir, ardından tur bitişi istenir.
            bool submitted = !sendSnapshot
                || await ServerConnection.Instance.SendBoardSnapshotAsync(boardSnapshotJson);
            // The end-turn request is sent only when the snapshot step succeeded or was skipped;
            // if either step fails, nothing further is sent.
            submitted = submitted && await ServerConnection.Instance.RequestEndTurnForMatchAsync();
            endTurnSubmitting = false;
            if (!submitted)
            {
                // On failure the turn goes back to waiting for confirmation, so ConfirmTurn can
                // submit it again; undo history is kept.
                waitingForConfirm = true;
                if (diceResultText != null)
                    diceResultText.text = "Onay sunucuya ulaşmadı. Tekrar deneyin.";
                return;
            }

            waitingForConfirm = false;

            // History is cleared only after the server accepted the turn, so moves stay undoable
            // until then.
            if (GameHistoryManager.Instance != null)
                GameHistoryManager.Instance.ClearHistory();

            return;
        }
        // Without a server, a color or a match id, the method only clears the submitting flag and
        // sends nothing.
        endTurnSubmitting = false;
    }



    public bool IsLocalPlayersTurn()
    {
        // Spectators, a finished hand and a match without dice never count as this player's turn.
        if (!matchStarted || gameOver || IsSpectator())
            return false;

        // Without an assigned color, every turn is treated as local.
        if (ServerConnection.Instance == null || !ServerConnection.Instance.HasColor)
            return true;

        return ServerConnection.Instance.MyColor == CurrentTurn;
    }

    public void WriteToSnapshot(GameSnapshot snapshot)
    {
        // Only turn and dice fields are written; the board adds its own state separately.
        snapshot.currentTurn = CurrentTurn;

        snapshot.die1 = currentDie1;
        snapshot.die2 = currentDie2;

        snapshot.die1Used = die1Used;
        snapshot.die2Used = die2Used;

        snapshot.isDouble = isDouble;
        snapshot.doubleMovesLeft = doubleMovesLeft;
        snapshot.waitingForConfirm = waitingForConfirm;
    }

    private void UpdateGiveUpTexts()
    {
        if (giveUpQuestionText != null)
            giveUpQuestionText.text = GameTexts.GiveUpQuestion;

        if (giveOnePointButtonText != null)
            giveOnePointButtonText.text = GameTexts.GiveOnePoint;

        if (giveTwoPointsButtonText != null)
            giveTwoPointsButtonText.text = GameTexts.GiveTwoPoints;

        if (giveUpCancelButtonText != null)
            giveUpCancelButtonText.text = GameTexts.Cancel;
    }

    public void LoadFromSnapshot(GameSnapshot snapshot)
    {
        // Restores turn and dice usage exactly as stored, including a pending confirmation; the
        // timer and matchStarted are left as they were.
        CurrentTurn = snapshot.currentTurn;

        currentDie1 = snapshot.die1;
        currentDie2 = snapshot.die2;

        die1Used = snapshot.die1Used;
        die2Used = snapshot.die2Used;

        isDouble = snapshot.isDouble;
        doubleMovesLeft = snapshot.doubleMovesLeft;
        waitingForConfirm = snapshot.waitingForConfirm;

        // A loaded snapshot always reopens the hand, even if it was marked over.
        gameOver = false;

        if (diceResultText != null)
            diceResultText.text = "Zar: " + currentDie1 + " - " + currentDie2;

        ApplyDiceVisual(currentDie1, currentDie2);
    }

    public bool IsGameOver()
    {
        return gameOver;
    }

    private void MoveDicePanelToCurrentTurnSide()
    {
        bool shouldUseRightPanel;

        // Spectators always see white's roll on the right; players see their own roll on the right
        // and the opponent's on the left.
        if (IsSpectator())
        {
            shouldUseRightPanel = CurrentTurn == CheckerColor.White;
        }
        else if (ServerConnection.Instance != null && ServerConnection.Instance.HasColor)
        {
            shouldUseRightPanel = ServerConnection.Instance.MyColor == CurrentTurn;
        }
        else
        {
            // Without a known color, the panel side comes from comparing the stored PlayerId with
            // the current mover's id; a blank PlayerId always gives the left panel.
            string myPlayerId = PlayerPrefs.GetString("PlayerId", "");

            string currentTurnPlayerId =
                CurrentTurn == CheckerColor.White
                    ? PlayerPrefs.GetString("WhitePlayerId", "")
                    : PlayerPrefs.GetString("BlackPlayerId", "");

            shouldUseRightPanel =
                !string.IsNullOrWhiteSpace(myPlayerId) &&
                myPlayerId == currentTurnPlayerId;
        }

        Transform targetPanel = shouldUseRightPanel ? rightDicePanel : leftDicePanel;
        Transform oldPanel = shouldUseRightPanel ? leftDicePanel : rightDicePanel;

        // Nothing moves if the target panel or either dice image is missing.
        if (targetPanel == null || dice1Image == null || dice2Image == null)
            return;

        SetDicePanelVisible(oldPanel, false);

        targetPanel.gameObject.SetActive(true);

        // The dice are reparented with their local layout kept, so the sizes and positions set by
        // ApplyDiceVisualScale carry over to the new panel.
        dice1Image.transform.SetParent(targetPanel, false);
        dice2Image.transform.SetParent(targetPanel, false);

        dice1Image.transform.SetAsLastSibling();
        dice2Image.transform.SetAsLastSibling();

        ApplyDiceVisualScale(targetPanel);

        dice1Image.gameObject.SetActive(true);
        dice2Image.gameObject.SetActive(true);
    }

    private void ApplyDiceVisualScale(Transform targetPanel)
    {
        // Runs once only; later calls return immediately because the sizes are multiplied from
        // their current values.
        if (diceVisualScaleApplied)
            return;

        if (dice1Image == null || dice2Image == null)
            return;

        RectTransform dice1Rect = dice1Image.rectTransform;
        RectTransform dice2Rect = dice2Image.rectTransform;

        float baseWidth = Mathf.Max(dice1Rect.sizeDelta.x, dice2Rect.sizeDelta.x);
        float baseHeight = Mathf.Max(dice1Rect.sizeDelta.y, dice2Rect.sizeDelta.y);

        // For 100 by 100 dice and a scale of 2.2, each die becomes 220 by 220, the gap is max(12,
        // 35.2) = 35.2, the dice sit at x = -127.6 and x = 127.6, and the panel is sized 495.2 by
        // 240.
        float scaledWidth = baseWidth * diceVisualScale;
        float scaledHeight = baseHeight * diceVisualScale;
        float gap = Mathf.Max(12f, scaledWidth * 0.16f);

        dice1Rect.sizeDelta = new Vector2(scaledWidth, scaledHeight);
        dice2Rect.sizeDelta = new Vector2(scaledWidth, scaledHeight);

        dice1Rect.anchoredPosition = new Vector2(-(scaledWidth + gap) * 0.5f, 0f);
        dice2Rect.anchoredPosition = new Vector2((scaledWidth + gap) * 0.5f, 0f);

        RectTransform panelRect = targetPanel as RectTransform;
        if (panelRect != null)
            panelRect.sizeDelta = new Vector2(scaledWidth * 2f + gap + 20f, scaledHeight + 20f);

        diceVisualScaleApplied = true;
    }

    public bool IsDieAvailable(int die)
    {
        // Zero and negative values are never available, which covers the zeros left by ClearDice.
        if (die <= 0)
            return false;

        // For a double any requested value equal to the rolled value is accepted while moves
        // remain, for example 4 with 4-4 and two moves left.
        if (isDouble)
            return doubleMovesLeft > 0 && currentDie1 == die;

        if (!die1Used && currentDie1 == die)
            return true;

        if (!die2Used && currentDie2 == die)
            return true;

        return false;
    }

    /// <summary>
    /// Returns the die to use when none was chosen, or 0 when no die is left.
    /// </summary>
    public int GetBestAvailableDie()
    {
        Debug.Log($"GetBestAvailableDie  d1={currentDie1} used1={die1Used}  d2={currentDie2} used2={die2Used}  isDouble={isDouble}  doubleLeft={doubleMovesLeft}");
        if (isDouble)
        {
            if (doubleMovesLeft <= 0)
                return 0;

            return currentDie1;
        }

        bool die1Free = !die1Used && currentDie1 > 0;
        bool die2Free = !die2Used && currentDie2 > 0;

        // With both dice free the board's usage rule may force one; otherwise the higher die is
        // chosen, for example 6 from a 2-6 roll.
        if (die1Free && die2Free)
        {
            int forcedDie = GetForcedDieByRule();

            if (forcedDie > 0)
                return forcedDie;

            return Mathf.Max(currentDie1, currentDie2);
        }

        if (die1Free)
            return currentDie1;

        if (die2Free)
            return currentDie2;

        return 0;
    }

    /// <summary>
    /// Returns an unused die whose value differs from the one that failed, for example 2 after
    /// trying 6 on a 2-6 roll; doubles have no other die and always give 0.
    /// </summary>
    public int GetOtherAvailableDie(int triedDie)
    {
        if (isDouble)
            return 0;

        if (!die1Used && currentDie1 > 0 && currentDie1 != triedDie)
            return currentDie1;

        if (!die2Used && currentDie2 > 0 && currentDie2 != triedDie)
            return currentDie2;

        return 0;
    }

    /// <summary>
    /// Only applies before either die of a non-double roll is used; in every other case it returns
    /// 0, meaning no die is forced.
    /// </summary>
    public int GetForcedDieByRule()
    {
        if (isDouble)
            return 0;

        if (die1Used || die2Used)
            return 0;

        if (currentDie1 <= 0 || currentDie2 <= 0)
            return 0;

        if (BoardSetup.Instance == null)
            return 0;

        return BoardSetup.Instance.GetRequiredFirstDieByUsageRule(
            CurrentTurn,
            currentDie1,
            currentDie2
        );
    }

    public bool IsMoveAllowedByDiceUsageRule(
        CheckerColor color,
        string sourceName,
        string targetName,
        int die)
    {
        // Without a board, every move passes this check.
        if (BoardSetup.Instance == null)
            return true;

        // Remaining dice are listed for the board: a 4-4 roll with three moves left gives [4, 4,
        // 4], and a 2-6 roll with the 6 used gives [2].
        List<int> availableDice = new List<int>();

        if (isDouble)
        {
            for (int i = 0; i < doubleMovesLeft; i++)
                availableDice.Add(currentDie1);
        }
        else
        {
            if (!die1Used && currentDie1 > 0)
                availableDice.Add(currentDie1);

            if (!die2Used && currentDie2 > 0)
                availableDice.Add(currentDie2);
        }

        bool allowed = BoardSetup.Instance.IsMoveAllowedByUsageRule(
            color,
            sourceName,
            targetName,
            die,
            availableDice
        );

        // A rejected move explains itself on screen, naming the forced die when the rule picks one
        // and asking otherwise for a move that uses both dice.
        if (!allowed && diceResultText != null)
        {
            int forcedDie = GetForcedDieByRule();
            diceResultText.text = forcedDie > 0
                ? $"{forcedDie} zarı önce oynanmalı."
                : "İki zarı da kullanabileceğiniz bir hamle seçin.";
        }

        return allowed;
    }

    /// <summary>
    /// Spends exactly one use of the given value; values that match no remaining die only log a
    /// warning and change nothing.
    /// </summary>
    public void UseDie(int die)
    {
        if (die <= 0)
            return;

        if (isDouble)
        {
            if (die != currentDie1)
            {
                Debug.LogWarning("Yanlış çift zar kullanılmaya çalışıldı: " + die);
                return;
            }

            if (doubleMovesLeft <= 0)
            {
                Debug.LogWarning("Çift zar hakkı kalmadı.");
                return;
            }

            doubleMovesLeft--;
            Debug.Log("Çift zar kullanıldı: " + die + " | Kalan: " + doubleMovesLeft);
            return;
        }

        // When both dice show the same value only on a double, so for non-doubles the first unused
        // matching die is always the right one.
        if (!die1Used && die == currentDie1)
        {
            die1Used = true;
            Debug.Log("Zar 1 kullanıldı: " + die);
            return;
        }

        if (!die2Used && die == currentDie2)
        {
            die2Used = true;
            Debug.Log("Zar 2 kullanıldı: " + die);
            return;
        }

        Debug.LogWarning("Kullanılacak zar bulunamadı: " + die);
    }

    /// <summary>
    /// For non-doubles this checks only the used flags, not the values; after ClearDice both flags
    /// are set, so it returns false.
    /// </summary>
    public bool HasAvailableMoveDie()
    {
        if (isDouble)
            return doubleMovesLeft > 0;

        return !die1Used || !die2Used;
    }

    public void EndTurnIfNoDiceLeftOrNoMove()
    {
        if (gameOver)
            return;

        // With every die spent the turn waits for the player to confirm or undo instead of ending
        // on its own.
        if (!HasAvailableMoveDie())
        {
            WaitForConfirm();
            return;
        }

        if (!BoardSetup.Instance.HasAnyLegalMove(CurrentTurn))
        {
            // If the player already moved, the turn waits for confirmation so the moves can still
            // be undone; if nothing was played, the turn is ended at once.
            if (GameHistoryManager.Instance != null &&
                GameHistoryManager.Instance.CanUndo())
            {
                Debug.Log("Kalan zarlarla oynanacak hamle yok. Onay bekleniyor.");
                WaitForConfirm();
                return;
            }

            Debug.Log("Atılan zarlarla oynanacak hamle yok. Sıra geçiyor.");
            ForceEndTurn();
        }
    }

    private void WaitForConfirm()
    {
        if (gameOver)
            return;

        // Only sets the flag and the prompt; the turn is actually submitted later by ConfirmTurn.
        waitingForConfirm = true;

        Debug.Log("Hamleler bitti. Onay bekleniyor. Undo hâlâ kullanılabilir.");

        if (diceResultText != null)
            diceResultText.text = "Hamle bitti\nOnayla veya Geri Al";
    }

    public void ConfirmTurn()
    {
        if (gameOver)
            return;

        // Pressing confirm before the dice are finished only shows a prompt, which differs
        // depending on whose turn it is.
        if (!waitingForConfirm)
        {
            if (diceResultText != null)
                diceResultText.text = IsLocalPlayersTurn() ? "Önce oynanabilir zarların hamlelerini tamamlayın." : "Sıra rakipte.";
            Debug.Log("Onaylanacak tamamlanmis hamle yok.");
            return;
        }

        EndOnlineTurnWithSnapshot(true);
    }

    public void ForceEndTurn()
    {
        Debug.Log("Hamle yok. Sıra merkezi sistemden geçiriliyor.");
        // A snapshot is sent even when no move was made, so the server receives the board along
        // with the pass.
        EndOnlineTurnWithSnapshot(true);
    }

    private void ClearDice()
    {
        currentDie1 = 0;
        currentDie2 = 0;

        // Both dice are marked used rather than free, so nothing can be played until new dice
        // arrive.
        die1Used = true;
        die2Used = true;

        doubleMovesLeft = 0;
        isDouble = false;
        waitingForConfirm = false;
    }

    public bool CanEnterFromBarWithAnyAvailableDie(CheckerColor color)
    {
        // For a double the single rolled value is tested once, provided a move remains; for other
        // rolls each unused die is tested separately.
        if (isDouble)
        {
            return doubleMovesLeft > 0 &&
                   BoardSetup.Instance.CanEnterFromBar(color, currentDie1);
        }

        if (!die1Used && BoardSetup.Instance.CanEnterFromBar(color, currentDie1))
            return true;

        if (!die2Used && BoardSetup.Instance.CanEnterFromBar(color, currentDie2))
            return true;

        return false;
    }

    public void GameOver(CheckerColor winner, int score)
    {
        // Only the first call per hand has an effect.
        if (gameOver)
            return;

        gameOver = true;
        waitingForConfirm = false;
        turnTimerActive = false;

        if (GameHistoryManager.Instance != null)
        {
            GameHistoryManager.Instance.ClearHistory();
        }

        ClearDice();

        // In an online match the result goes to the server and the method returns before any local
        // scoring, so the scores here are updated only by ApplyOnlineHandFinished.
        if (ServerConnection.Instance != null &&
            ServerConnection.Instance.HasColor &&
            !string.IsNullOrWhiteSpace(PlayerPrefs.GetString("CurrentMatchId", "")))
        {
            ServerConnection.Instance.SendHandFinished(winner, score);
            return;
        }

        ApplyLocalGameOver(winner, score);
    }

    private void ApplyLocalGameOver(CheckerColor winner, int score)
    {
        Debug.Log("Game Over: " + winner + " +" + score);

        // The winner's side gains the hand's points, for example white at 4 winning 2 reaches 6.
        if (winner == CheckerColor.White)
            whiteScore += score;
        else
            blackScore += score;

        UpdateScoreText();

        // Reaching 5 or more on either side finishes the match, so white at 6 ends it and the
        // winner text names the match winner.
        matchFinished = whiteScore >= targetScore || blackScore >= targetScore;

        if (winnerText != null)
        {
            winnerText.gameObject.SetActive(true);

            winnerText.text = matchFinished
                ? GetPlayerName(winner) + " MAÇI KAZANDI!"
                : GetPlayerName(winner) + " KAZANDI!";
        }

        lastHandWinner = winner;

        if (diceResultText != null)
        {
            diceResultText.text = "+" + score.ToString() + " sayı";
        }

        StartCoroutine(ShowWinnerSequence());
    }

    public void ApplyOnlineHandFinished(
        CheckerColor winner,
        int score,
        int serverWhiteScore,
        int serverBlackScore,
        bool serverMatchFinished)
    {
        // No gameOver guard here: the server's totals are applied even if GameOver already ran for
        // this hand.
        gameOver = true;
        waitingForConfirm = false;
        turnTimerActive = false;

        if (GameHistoryManager.Instance != null)
        {
            GameHistoryManager.Instance.ClearHistory();
        }

        ClearDice();

        // Scores are replaced by the server's totals rather than added to, so local and server
        // scores cannot drift apart.
        whiteScore = serverWhiteScore;
        blackScore = serverBlackScore;
        matchFinished = serverMatchFinished;

        UpdateScoreText();

        if (winnerText != null)
        {
            winnerText.gameObject.SetActive(true);

            winnerText.text = matchFinished
                ? GetPlayerName(winner) + " MAÇI KAZANDI!"
                : GetPlayerName(winner) + " KAZANDI!";
        }

        if (matchFinished)
        {
            if (winnerPopup != null)
                winnerPopup.SetActive(false);

            if (matchEndPopup != null)
                matchEndPopup.SetActive(false);
        }

        lastHandWinner = winner;

        if (diceResultText != null)
        {
            diceResultText.text = "+" + score.ToString() + " sayı";
        }

        StartCoroutine(ShowWinnerSequence());
    }

    public void StartNewHand()
    {
        // A finished match never starts another hand; StartNewMatch or leaving the scene is
        // needed.
        if (matchFinished)
        {
            Debug.Log("Maç bitti. Yeni el başlatılamaz.");
            return;
        }

        gameOver = false;
        waitingForConfirm = false;
        matchStarted = true;
        GameAudio.PlaySfx(newHandClip);

        // The winner of the previous hand opens the next one.
        CurrentTurn = lastHandWinner;

        if (winnerText != null)
            winnerText.gameObject.SetActive(false);

        if (winnerPopup != null)
            winnerPopup.SetActive(false);

        if (matchEndPopup != null)
            matchEndPopup.SetActive(false);

        if (startButton != null)
            startButton.gameObject.SetActive(false);

        SetDicePanelVisible(leftDicePanel, false);
        SetDicePanelVisible(rightDicePanel, false);

        if (GameHistoryManager.Instance != null) { GameHistoryManager.Instance.ClearHistory(); }
        // Undo history is cleared before the board reset, so no undo can reach back into the last
        // hand.
        BoardSetup.Instance.ResetBoard();

        // Bot oyunu: el kazananı başlar, zarı sunucu değil bot verir.
        if (TavlaBotContext.Active)
        {
            if (TavlaBotMatch.Instance != null)
                TavlaBotMatch.Instance.BeginTurn(CurrentTurn);
            return;
        }

        // Dice that arrived while the winner was being shown are applied first, and no new dice
        // are requested.
        if (ApplyPendingOnlineDiceIfAny())
            return;

        string myPlayerId = PlayerPrefs.GetString("PlayerId", "");

        string whitePlayerId = PlayerPrefs.GetString("WhitePlayerId", "");
        string blackPlayerId = PlayerPrefs.GetString("BlackPlayerId", "");

        string currentTurnPlayerId = CurrentTurn == CheckerColor.White
            ? whitePlayerId
            : blackPlayerId;

        // Only the starting player's device asks for new-hand dice, so each hand produces a single
        // request.
        if (myPlayerId == currentTurnPlayerId && ServerConnection.Instance != null)
        {
            ServerConnection.Instance.RequestNewHandDiceForMatch();
        }
    }

    private IEnumerator ShowWinnerSequence()
    {
        if (winnerText == null)
            yield break;

        if (matchFinished)
        {
            // Maç bittiğinde el sonu / maç sonu popup'ları açılmaz.
            winnerText.enabled = true;

            // Both popups are kept closed; the share button appears and the player returns to the
            // lobby after eight seconds.
            if (winnerPopup != null)
                winnerPopup.SetActive(false);

            if (matchEndPopup != null)
                matchEndPopup.SetActive(false);

            ShowResultShareButton();
            yield return new WaitForSecondsRealtime(8f);
            BackToLobby();
            yield break;
        }

        // Six toggles every 0.25 s blink the winner text three times and leave it as it started;
        // these waits use scaled time, unlike the realtime waits elsewhere.
        for (int i = 0; i < 6; i++)
        {
            winnerText.enabled = !winnerText.enabled;
            yield return new WaitForSeconds(0.25f);
        }

        winnerText.enabled = true;

        yield return new WaitForSeconds(1f);

        if (winnerPopup != null)
            winnerPopup.SetActive(false);

        if (matchEndPopup != null)
            matchEndPopup.SetActive(false);

        // A new hand follows automatically about two and a half seconds after the winner is shown.
        StartNewHand();
    }

    // ---- Mesaj / sticker barı ----

    private void AttachReactions()
    {
        // Runs once: an existing bar or a missing winner text, whose canvas is used as the parent,
        // stops it.
        if (reactions != null || winnerText == null)
            return;

        reactions = MatchReactions.Create(
            winnerText.canvas.rootCanvas.transform,
            PlayerPrefs.GetString("CurrentMatchId", ""),
            PlayerPrefs.GetString("PlayerId", ""));

        reactions.PlaceStack(new Vector2(0.36f, 1f), new Vector2(0f, -36f));

        // Mesaj butonu GiveUpButton'un hemen üstüne, onunla aynı görünümde yerleşir.
        GameObject giveUp = GameObject.Find("GiveUpButton");
        // Without a GiveUpButton in the scene the bar can still show reactions but sending is
        // disabled.
        if (giveUp == null)
        {
            reactions.SetCanSend(false);
            return;
        }

        RectTransform buttonRect = reactions.ButtonRect;
        buttonRect.SetParent(giveUp.transform, false);
        // Anchored from the top of the give-up button to one button height above it, with a 4-unit
        // lift, so the message button has the same width and height and sits just over it.
        buttonRect.anchorMin = new Vector2(0f, 1f);
        buttonRect.anchorMax = new Vector2(1f, 2f);
        buttonRect.pivot = new Vector2(0.5f, 0f);
        buttonRect.offsetMin = new Vector2(0f, 4f);
        buttonRect.offsetMax = new Vector2(0f, 4f);
        reactions.StyleButtonLike(giveUp);
    }

    // Maç bittiğinde bir kez gösterilir.
    private void ShowResultShareButton()
    {
        // Created only once; a second finished match in the same scene keeps the existing button.
        if (resultShareButton != null || winnerText == null)
            return;

        RectTransform winnerRect = winnerText.rectTransform;
        resultShareButton = new GameObject("ResultShareButton",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(Outline));
        resultShareButton.transform.SetParent(winnerRect.parent, false);

        RectTransform buttonRect = (RectTransform)resultShareButton.transform;
        buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
        buttonRect.pivot = new Vector2(0.5f, 0.5f);
        buttonRect.sizeDelta = new Vector2(440f, 86f);

        // Kazanan yazısının biraz altına yerleşir.
        buttonRect.position = winnerRect.TransformPoint(winnerRect.rect.center);
        // The button is centered on the winner text first, then moved 175 units down in its
        // parent's coordinates.
        buttonRect.anchoredPosition += new Vector2(0f, -175f);

        Image background = resultShareButton.GetComponent<Image>();
        background.color = new Color(0.36f, 0.24f, 0.09f, 1f);
        Outline outline = resultShareButton.GetComponent<Outline>();
        outline.effectColor = new Color(0.82f, 0.63f, 0.3f, 1f);
        outline.effectDistance = new Vector2(2f, -2f);

        Button button = resultShareButton.GetComponent<Button>();
        button.onClick.AddListener(ShareMatchResult);

        GameObject label = new GameObject("Text",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        label.transform.SetParent(resultShareButton.transform, false);
        RectTransform labelRect = (RectTransform)label.transform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;

        TMP_Text text = label.GetComponent<TMP_Text>();
        // The shared UI font is applied before size, style and alignment are set on the label.
        UiFont.Apply(text);
        text.text = "SONUCU PAYLAŞ";
        text.fontSize = 32f;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(0.96f, 0.9f, 0.76f, 1f);
        text.raycastTarget = false;

        resultShareButton.transform.SetAsLastSibling();
    }

    // Kazanan/kaybeden iki satırlı sonuç kartını paylaşır.
    private void ShareMatchResult()
    {
        // Ties list white as the winner because the comparison includes equality.
        bool whiteWon = whiteScore >= blackScore;
        var rows = new List<ResultCard.Row>
        {
            new ResultCard.Row(GetPlayerName(whiteWon ? CheckerColor.White : CheckerColor.Black),
                (whiteWon ? whiteScore : blackScore).ToString(), true),
            new ResultCard.Row(GetPlayerName(whiteWon ? CheckerColor.Black : CheckerColor.White),
                (whiteWon ? blackScore : whiteScore).ToString(), false)
        };
        string headline = ResultCard.Upper(rows[0].name) + " KAZANDI!";
        string payload;
        // When no share dialog is available the prepared payload is only logged; a null payload
        // means the card could not be built.
        if (!ResultCard.Share(AppGameType.Backgammon, headline,
            targetScore + " sayılık maç", rows, out payload))
            Debug.Log(payload != null
                ? "Sonuç kartı hazırlandı (bu cihazda paylaşma penceresi yok): " + payload
                : "Sonuç kartı hazırlanamadı.");
    }

    private string GetPlayerName(CheckerColor color)
    {
        // White is always player A and black player B; blank names fall back to the color names.
        string playerName = color == CheckerColor.White ? playerAName : playerBName;

        if (!string.IsNullOrWhiteSpace(playerName))
            return playerName;

        return color == CheckerColor.White ? "Beyaz" : "Siyah";
    }

    public void StartNewMatch()
    {
        // Online matches are never restarted here; the player is sent back to the lobby instead.
        if (ServerConnection.Instance != null &&
            ServerConnection.Instance.HasColor &&
            !string.IsNullOrWhiteSpace(PlayerPrefs.GetString("CurrentMatchId", "")))
        {
            BackToLobby();
            return;
        }

        // A local restart clears scores, finished flags, popups, history, board and dice, then
        // shows the start button again.
        matchFinished = false;
        whiteScore = 0;
        blackScore = 0;
        gameOver = false;
        waitingForConfirm = false;
        matchStarted = false;

        UpdateScoreText();

        if (winnerText != null)
            winnerText.gameObject.SetActive(false);

        if (winnerPopup != null)
            winnerPopup.SetActive(false);

        if (matchEndPopup != null)
            matchEndPopup.SetActive(false);

        if (GameHistoryManager.Instance != null)
        {
            GameHistoryManager.Instance.ClearHistory();
        }

        BoardSetup.Instance.ResetBoard();
        ClearDice();

        if (startButton != null)
            startButton.gameObject.SetActive(true);

        if (diceResultText != null)
            diceResultText.text = GameTexts.Start;
    }

    public void PlayAgain()
    {
        // Reloading the active scene rebuilds every object, so all state held by this controller
        // starts fresh.
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    private void OnApplicationPause(bool paused)
    {
    }

    public async void BackToLobby()
    {
        // Returns while an abandon request is still in flight, so repeated back presses cannot
        // start a second exit.
        if (leaveRequestPending)
            return;

        // İzleyici yalnız seyirci kaydını kapatıp ayrılır.
        if (IsSpectator())
        {
            // The spectator registration is closed before the scene changes.
            if (ServerConnection.Instance != null)
                await ServerConnection.Instance.LeaveSpectatorMatchAsync();

            LeaveGameScene();
            return;
        }

        // Maç bitmişse veya canlı maç yoksa onay sormadan ayrıl.
        bool hasLiveMatch =
            ServerConnection.Instance != null &&
            !string.IsNullOrWhiteSpace(PlayerPrefs.GetString("CurrentMatchId", ""));

        // Without a live match or after the match has ended, leaving costs nothing and happens
        // immediately.
        if (matchFinished || !hasLiveMatch)
        {
            LeaveGameScene();
            return;
        }

        // Aktif maçtan ayrılmak kayba sayılır; onay için pes paneli
        // bu akışa özel metinlerle yeniden kullanılır.
        OpenLeaveConfirmation();
    }

    private void OpenLeaveConfirmation()
    {
        // Switches the give-up buttons to their leave and cancel roles until CloseGiveUpPanel
        // resets the mode.
        leaveConfirmationMode = true;

        if (giveUpQuestionText != null)
            giveUpQuestionText.text = "Oyundan ayrılırsanız maçı kaybedeceksiniz.";

        if (giveOnePointButtonText != null)
            giveOnePointButtonText.text = "ÇIK";

        if (giveTwoPointsButtonText != null)
            giveTwoPointsButtonText.text = "İPTAL";

        // Bu akışta yalnız Çık/İptal görünür; vazgeç butonu gizlenir.
        if (giveUpCancelButtonText != null)
            giveUpCancelButtonText.transform.parent.gameObject.SetActive(false);

        // The panel is lifted onto the root canvas before it is shown, so it appears above all
        // other UI.
        if (giveUpPanel != null)
        {
            PromoteLeaveConfirmationToEmergencyOverlay();
            giveUpPanel.SetActive(true);
            giveUpPanel.transform.SetAsLastSibling();
        }
    }

    // Çıkış onayı ayrı bir Canvas ile ekranın en üstüne taşınır;
    // overrideSorting sayesinde diğer UI Canvas'ları etkilenmez.
    private void PromoteLeaveConfirmationToEmergencyOverlay()
    {
        // The panel's nearest parent canvas is resolved to its root; without one the panel stays
        // where it is and an error is logged.
        if (giveUpPanel == null)
            return;

        Canvas root = giveUpPanel.transform.parent != null
            ? giveUpPanel.transform.parent.GetComponentInParent<Canvas>()?.rootCanvas
            : null;
        if (root == null)
        {
            Debug.LogError("Çıkış onayı en üste taşınamadı: ana Canvas bulunamadı.");
            return;
        }

        // The original position is recorded only the first time, so opening the confirmation
        // repeatedly cannot overwrite it with the root canvas.
        if (giveUpPanelOriginalParent == null)
        {
            giveUpPanelOriginalParent = giveUpPanel.transform.parent;
            giveUpPanelOriginalSiblingIndex = giveUpPanel.transform.GetSiblingIndex();
        }

        // The blocker is placed last first, then the panel is placed after it, so the dark blocker
        // sits between the game UI and the panel.
        EnsureLeaveConfirmationBlocker(root.transform);
        leaveConfirmationBlocker.SetActive(true);
        leaveConfirmationBlocker.transform.SetAsLastSibling();
        // Reparented with its world position kept, so the panel stays in the same place on screen
        // after the move.
        giveUpPanel.transform.SetParent(root.transform, true);
        giveUpPanel.transform.SetAsLastSibling();

        Canvas overlay = giveUpPanel.GetComponent<Canvas>();
        if (overlay == null) overlay = giveUpPanel.AddComponent<Canvas>();
        overlay.overrideSorting = true;
        overlay.sortingOrder = 32757;

        // A nested canvas needs its own GraphicRaycaster for its buttons to receive clicks.
        if (giveUpPanel.GetComponent<GraphicRaycaster>() == null)
            giveUpPanel.AddComponent<GraphicRaycaster>();

        // Forces the panel fully visible and clickable in case a CanvasGroup was hidden or made
        // non-interactive elsewhere.
        CanvasGroup group = giveUpPanel.GetComponent<CanvasGroup>();
        if (group == null) group = giveUpPanel.AddComponent<CanvasGroup>();
        group.alpha = 1f;
        group.interactable = true;
        group.blocksRaycasts = true;
    }

    private void EnsureLeaveConfirmationBlocker(Transform canvasRoot)
    {
        // Created once and reused; its layer matches the panel's and its image catches clicks so
        // nothing behind it can be pressed.
        if (leaveConfirmationBlocker == null)
        {
            leaveConfirmationBlocker = new GameObject("LeaveConfirmationBlocker",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            leaveConfirmationBlocker.layer = giveUpPanel.layer;
            Image blocker = leaveConfirmationBlocker.GetComponent<Image>();
            blocker.color = new Color(0f, 0f, 0f, 0.82f);
            blocker.raycastTarget = true;
        }

        // Re-anchored on every call to stretch over the whole root canvas with zero offsets.
        RectTransform rect = (RectTransform)leaveConfirmationBlocker.transform;
        rect.SetParent(canvasRoot, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
        rect.localScale = Vector3.one;
    }

    private void RestoreGiveUpPanelHierarchy()
    {
        // The blocker is only deactivated, not destroyed, so the next confirmation can reuse it.
        if (leaveConfirmationBlocker != null)
            leaveConfirmationBlocker.SetActive(false);

        if (giveUpPanel == null || giveUpPanelOriginalParent == null)
            return;

        giveUpPanel.transform.SetParent(giveUpPanelOriginalParent, true);
        // The saved index is clamped to the parent's current child count; for example index 5
        // under a parent that now holds 3 children becomes 2.
        if (giveUpPanelOriginalSiblingIndex >= 0)
        {
            int maxIndex = Mathf.Max(0, giveUpPanelOriginalParent.childCount - 1);
            giveUpPanel.transform.SetSiblingIndex(Mathf.Min(giveUpPanelOriginalSiblingIndex, maxIndex));
        }
        // Clearing the record lets the next confirmation save a fresh position.
        giveUpPanelOriginalParent = null;
        giveUpPanelOriginalSiblingIndex = -1;
    }

    private async void ConfirmLeaveMatch()
    {
        // Without a server connection the leave button does nothing.
        if (leaveRequestPending || ServerConnection.Instance == null)
            return;

        leaveRequestPending = true;
        if (giveUpQuestionText != null)
            giveUpQuestionText.text = "Sunucuya bildiriliyor...";

        // The scene changes only after the server confirms the abandon request; on failure the
        // panel stays open with an error message and can be pressed again.
        bool completed = await ServerConnection.Instance.AbandonCurrentMatchAsync();
        leaveRequestPending = false;
        if (!completed)
        {
            if (giveUpQuestionText != null)
                giveUpQuestionText.text = "Sunucuya ulaşılamadı. Maçtan çıkış tamamlanmadı.";
            return;
        }
        LeaveGameScene();
    }

    private void LeaveGameScene()
    {
        // Bot maçı ana menüye, diğer maçlar grup lobisine döner.
        bool botMatch = TavlaBotContext.Active;

        // The match context is cleared before the scene loads in both cases.
        if (ServerConnection.Instance != null)
            ServerConnection.Instance.ClearCurrentMatchContext();

        if (botMatch)
        {
            TavlaBotContext.Clear();
            SceneManager.LoadScene("MainMenu");
        }
        else
        {
            SceneManager.LoadScene("GroupLobby");
        }
    }

    public void OpenGiveUpPanel()
    {
        // Giving up is only offered while a hand is in progress.
        if (gameOver)
            return;

        UpdateGiveUpTexts();

        if (giveUpPanel != null)
        {
            giveUpPanel.SetActive(true);
            giveUpPanel.transform.SetAsLastSibling();
        }
    }

    public void CloseGiveUpPanel()
    {
        // Restores every change the leave confirmation made: mode, pending flag, hidden cancel
        // button, texts and the panel's original place in the hierarchy.
        leaveConfirmationMode = false;
        leaveRequestPending = false;
        if (giveUpCancelButtonText != null)
            giveUpCancelButtonText.transform.parent.gameObject.SetActive(true);

        UpdateGiveUpTexts();

        if (giveUpPanel != null)
        {
            giveUpPanel.SetActive(false);
        }

        RestoreGiveUpPanelHierarchy();
    }

    public void GiveUpWithOnePoint()
    {
        // In leave mode this button is the exit button and starts the abandon request.
        if (leaveConfirmationMode)
        {
            ConfirmLeaveMatch();
            return;
        }

        GiveUp(1);
    }

    public void GiveUpWithTwoPoints()
    {
        // In leave mode this button cancels and closes the panel.
        if (leaveConfirmationMode)
        {
            CloseGiveUpPanel();
            return;
        }

        GiveUp(2);
    }

    private void GiveUp(int score)
    {
        Debug.Log("GiveUp çalıştı. score = " + score);

        // A resignation after the hand is over is ignored and the panel stays open.
        if (gameOver)
        {
            Debug.Log("GiveUp iptal: gameOver true");
            return;
        }

        // The panel closes before the offer is sent, so the player is not left on the dialog while
        // waiting.
        CloseGiveUpPanel();

        string matchId = PlayerPrefs.GetString("CurrentMatchId", "");

        Debug.Log("CurrentMatchId = " + matchId);
        Debug.Log("ServerConnection var mı = " + (ServerConnection.Instance != null));
        Debug.Log("HasColor = " + (ServerConnection.Instance != null && ServerConnection.Instance.HasColor));

        // Maç kimliği varsa pes teklifi sunucuya gönderilir.
        if (ServerConnection.Instance != null &&
            !string.IsNullOrWhiteSpace(matchId))
        {
            // Online, only an offer is sent; the hand continues until the opponent answers.
            Debug.Log("Online pes teklifi server'a gönderiliyor. score = " + score);
            ServerConnection.Instance.SendResignOfferForMatch(score);
        }
        else
        {
            Debug.Log("Lokal pes çalıştı.");

            // Bot maçında kazanan her zaman Siyah sayılır.
            CheckerColor winnerColor = CurrentTurn == CheckerColor.White
                ? CheckerColor.Black
                : CheckerColor.White;
            // Locally, the side not holding the turn wins, so a give-up on white's turn scores for
            // black.
            if (TavlaBotContext.Active)
                winnerColor = CheckerColor.Black;

            GameOver(winnerColor, score);
        }
    }
}
