using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A checker on the board or the bar that the local player can tap or drag, following the dice,
/// hitting and bearing-off rules, and that sends the live board state after each finished move.
/// </summary>
public class Checker : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public string currentPointName;
    public CheckerColor checkerColor;

    private RectTransform rectTransform;
    private Canvas rootCanvas;
    private Transform originalParent;
    private Vector2 originalAnchoredPosition;
    private int originalSiblingIndex;
    private bool wasDragged = false;
    private bool dragAllowed = false;
    public string checkerId;
    private Image checkerImage;

    /// <summary>
    /// Both overloads must run before any drag, since the drag handlers use rectTransform and
    /// rootCanvas without a null check.
    /// </summary>
    public void Init(string pointName, CheckerColor color)
    {
        currentPointName = pointName;
        checkerColor = color;

        checkerImage = GetComponent<Image>();

        rectTransform = GetComponent<RectTransform>();
        rootCanvas = GetComponentInParent<Canvas>();

    }
    public void Init(string pointName, CheckerColor color, string id)
    {
        currentPointName = pointName;
        checkerColor = color;
        checkerId = id;
        checkerImage = GetComponent<Image>();
        rectTransform = GetComponent<RectTransform>();
        rootCanvas = GetComponentInParent<Canvas>();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Reset first so that a refused drag also turns OnDrag and OnEndDrag into no-ops for this
        // gesture.
        dragAllowed = false;

        if (GameController.Instance.IsGameOver())
            return;

        if (GameController.Instance.IsSpectator())
            return;

        // Her cihaz/oyuncu sadece kendi renkli taşını açısından hareket ettirebilir.
        if (!GameController.Instance.IsLocalPlayersTurn())
            return;

        // A checker may move only when its colour has the turn, and in an online match only when
        // it is also the colour this device was given.
        if (checkerColor != GameController.Instance.CurrentTurn)
            return;

        if (ServerConnection.Instance != null &&
            ServerConnection.Instance.HasColor &&
            checkerColor != ServerConnection.Instance.MyColor)
            return;

        // Only the top checker of a point can move, and a checker on the bar counts as a top
        // checker.
        if (!IsTopChecker())
            return;

        // While a checker of this colour is on the bar, only bar checkers may move.
        if (BoardSetup.Instance.HasCheckerOnBar(checkerColor) &&
            currentPointName != "BAR")
            return;

        dragAllowed = true;
        // Set here so that the click Unity sends after the drag is ignored once by OnPointerClick.
        wasDragged = true;

        originalParent = transform.parent;
        originalSiblingIndex = transform.GetSiblingIndex();
        originalAnchoredPosition = rectTransform.anchoredPosition;

        // Raycasts are turned off so the dragged checker does not block hits on what lies under
        // the pointer, and every exit path of OnEndDrag turns them back on.
        if (checkerImage != null)
            checkerImage.raycastTarget = false;

        // Moving under the root canvas with worldPositionStays keeps the checker on screen and
        // draws it above the board while it is dragged.
        transform.SetParent(rootCanvas.transform, true);
        transform.SetAsLastSibling();
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!dragAllowed)
            return;

        // The pointer delta is in screen pixels, so it is divided by the canvas scale, e.g. 20px
        // at scaleFactor 2 moves 10 anchored units.
        rectTransform.anchoredPosition += eventData.delta / rootCanvas.scaleFactor;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        wasDragged = false;

        if (!dragAllowed)
        {
            if (checkerImage != null)
                checkerImage.raycastTarget = true;

            return;
        }

        if (checkerImage != null)
            checkerImage.raycastTarget = true;

        Vector3 worldPos;

        RectTransformUtility.ScreenPointToWorldPointInRectangle(
            rootCanvas.transform as RectTransform,
            eventData.position,
            eventData.pressEventCamera,
            out worldPos
        );

        string closestPoint =
BoardSetup.Instance.GetClosestPointName(worldPos);

        if (string.IsNullOrEmpty(closestPoint))
        {
            ReturnToOriginalPosition();
            return;
        }

        if (!TryMoveToPointByDrag(closestPoint))
        {
            ReturnToOriginalPosition();
        }
    }

    private void ReturnToOriginalPosition()
    {
        // worldPositionStays is false so the saved anchored position is applied in the original
        // parent's space.
        transform.SetParent(originalParent, false);
        transform.SetSiblingIndex(originalSiblingIndex);
        rectTransform.anchoredPosition = originalAnchoredPosition;
        rectTransform.localScale = Vector3.one;

        if (checkerImage != null)
            checkerImage.raycastTarget = true;
    }

    /// <summary>
    /// Sends nothing outside an online match, that is without a connection, without an assigned
    /// colour or without a stored match id.
    /// </summary>
    private void SendLiveBoardState()
    {
        if (ServerConnection.Instance == null)
            return;

        if (!ServerConnection.Instance.HasColor)
            return;

        if (BoardSetup.Instance == null)
            return;

        if (string.IsNullOrWhiteSpace(PlayerPrefs.GetString("CurrentMatchId", "")))
            return;

        GameSnapshot snapshot = new GameSnapshot();

        // The snapshot is filled from game state and then from board state before it is serialized
        // with JsonUtility.
        GameController.Instance.WriteToSnapshot(snapshot);
        BoardSetup.Instance.WriteToSnapshot(snapshot);

        string json = JsonUtility.ToJson(snapshot);

        ServerConnection.Instance.SendLiveBoardState(json);

    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (GameController.Instance.IsGameOver())
            return;

        if (GameController.Instance.IsSpectator())
            return;

        // Her cihaz/oyuncu sadece kendi renkli taşını açısından hareket ettirebilir.
        if (!GameController.Instance.IsLocalPlayersTurn())
            return;

        // The flag is set only between the start and the end of a drag, so a click from that
        // gesture is ignored here and a later tap is not.
        if (wasDragged)
        {
            wasDragged = false;
            return;
        }

        if (checkerColor != GameController.Instance.CurrentTurn)
            return;

        if (ServerConnection.Instance != null &&
            ServerConnection.Instance.HasColor &&
            checkerColor != ServerConnection.Instance.MyColor)
            return;

        if (!IsTopChecker())
            return;

        if (BoardSetup.Instance.HasCheckerOnBar(checkerColor) &&
            currentPointName != "BAR")
        {
            Debug.Log("Önce kırık pulunu oyuna sokmalısın.");
            return;
        }

        if (currentPointName == "BAR")
        {
            TryEnterFromBar();
            return;
        }

        // A tap tries the best available die first and then the other one, and logs when neither
        // can move this checker.
        int best = GameController.Instance.GetBestAvailableDie();

        if (best == 0)
        {
            Debug.Log("Kullanılacak zar kalmadı.");
            return;
        }

        if (!TryMoveWithDie(best))
        {
            int other = GameController.Instance.GetOtherAvailableDie(best);

            if (other != 0 && TryMoveWithDie(other))
                return;

            Debug.Log("Bu pul için oynanabilir zar yok.");
        }
    }

    /// <summary>
    /// A drag to a point picks its die from the distance, so only a die equal to the distance can
    /// make the move.
    /// </summary>
    private bool TryMoveToPointByDrag(string targetPointName)
    {
        // Bardaki taş direkt olarak boştaki kapı noktasına sürüklenebilir.
        if (currentPointName == "BAR")
            return TryEnterFromBarToPointByDrag(targetPointName);

        if (targetPointName == "BEAR_OFF_WHITE" ||
            targetPointName == "BEAR_OFF_BLACK")
        {
            return TryBearOffByDrag(targetPointName);
        }

        if (!currentPointName.StartsWith("P") ||
            !targetPointName.StartsWith("P"))
            return false;

        // Point names are "P" plus a number, and White moves upward, e.g. White from P03 to P08
        // has distance 5, while Black moves downward.
        int from = int.Parse(currentPointName.Substring(1));
        int to = int.Parse(targetPointName.Substring(1));

        int distance = checkerColor == CheckerColor.White
            ? to - from
            : from - to;

        // A drop on the same point or a backward drop gives zero or less and is refused.
        if (distance <= 0)
            return false;

        if (!GameController.Instance.IsDieAvailable(distance))
        {
            Debug.Log("Bu mesafeye uygun zar yok: " + distance);
            return false;
        }

        // When a rule forces one die, any other distance is refused even if that die is available.
        int forcedDie = GameController.Instance.GetForcedDieByRule();

        if (forcedDie > 0 && distance != forcedDie)
        {
            Debug.Log("Bu durumda " + forcedDie + " zarı oynanmalı.");
            return false;
        }

        return TryMoveToPointWithDie(targetPointName, distance, true);
    }
    private bool TryBearOffByDrag(string targetPointName)
    {
        string targetBearOff = checkerColor == CheckerColor.White
            ? "BEAR_OFF_WHITE"
            : "BEAR_OFF_BLACK";

        if (targetPointName != targetBearOff)
            return false;

        if (!currentPointName.StartsWith("P"))
            return false;

        // Bearing off needs all checkers of this colour in their home area.
        if (!BoardSetup.Instance.AreAllCheckersInHome(checkerColor))
            return false;

        int fromNumber = int.Parse(currentPointName.Substring(1));

        int forcedDie = GameController.Instance.GetForcedDieByRule();
        int die = forcedDie > 0
            ? forcedDie
            : GameController.Instance.GetBestAvailableDie();

        if (!CanBearOffWithDie(fromNumber, die))
        {
            // A forced die that cannot bear off fails the move, and only an unforced choice falls
            // back to the other die.
            if (forcedDie > 0)
                return false;

            int other = GameController.Instance.GetOtherAvailableDie(die);

            if (!CanBearOffWithDie(fromNumber, other))
                return false;

            die = other;
        }

        // The checker is put back under its board parent before the rule checks, so a refused move
        // ends on the normal return path.
        transform.SetParent(originalParent, true);
        transform.SetSiblingIndex(originalSiblingIndex);
        transform.localScale = Vector3.one;

        if (!GameController.Instance.IsMoveAllowedByDiceUsageRule(
                checkerColor,
                currentPointName,
                targetPointName,
                die))
        {
            return false;
        }

        // History is saved before the board changes so an undo restores the position as it was
        // before this move.
        GameHistoryManager.Instance.SaveBeforeMove();

        BoardSetup.Instance.BearOffChecker(this, false);

        // Son taş toplandığında maçı tek bir sunucu merkezli akışla kilitle.
        if (GameController.Instance.IsGameOver())
        {
            SendLiveBoardState();
            return true;
        }

        GameController.Instance.UseDie(die);
        SendLiveBoardState();

        GameController.Instance.EndTurnIfNoDiceLeftOrNoMove();

        return true;
    }

    /// <summary>
    /// Exact distance to bear off is 25 minus the point for White and the point itself for Black,
    /// e.g. White on P22 needs 3. A larger die is allowed only when no checker of this colour
    /// stands behind.
    /// </summary>
    private bool CanBearOffWithDie(int pointNumber, int die)
    {
        if (die <= 0)
            return false;

        if (!GameController.Instance.IsDieAvailable(die))
            return false;

        int exactDistance = checkerColor == CheckerColor.White
            ? 25 - pointNumber
            : pointNumber;

        if (die == exactDistance)
            return true;

        return die > exactDistance &&
               !BoardSetup.Instance.HasCheckerBehind(checkerColor, pointNumber);
    }

    private bool TryMoveWithDie(int die)
    {
        if (die <= 0)
            return false;

        if (GameController.Instance.IsGameOver())
            return false;

        if (!GameController.Instance.IsDieAvailable(die))
            return false;

        int forcedDie = GameController.Instance.GetForcedDieByRule();

        if (forcedDie > 0 && die != forcedDie)
        {
            Debug.Log("Bu durumda " + forcedDie + " zarı oynanmalı.");
            return false;
        }

        if (BoardSetup.Instance.HasCheckerOnBar(checkerColor) &&
            currentPointName != "BAR")
        {
            Debug.Log("Önce kırık pul oynanmalı.");
            return false;
        }

        int targetNumber;

        // Bar entry puts White on the point equal to the die and Black on 25 minus the die, e.g. a
        // 4 gives P04 for White and P21 for Black.
        if (currentPointName == "BAR")
        {
            targetNumber = checkerColor == CheckerColor.White
                ? die
                : 25 - die;
        }
        else
        {
            int fromNumber = int.Parse(currentPointName.Substring(1));

            targetNumber = checkerColor == CheckerColor.White
                ? fromNumber + die
                : fromNumber - die;

            // A target beyond P01 to P24 is treated as a bear-off attempt and never as a board
            // move.
            if (targetNumber < 1 || targetNumber > 24)
            {
                if (!BoardSetup.Instance.AreAllCheckersInHome(checkerColor))
                    return false;

                int exactDistance = checkerColor == CheckerColor.White
                    ? 25 - fromNumber
                    : fromNumber;

                bool canBearOff = die == exactDistance ||
                                  (die > exactDistance &&
                                   !BoardSetup.Instance.HasCheckerBehind(checkerColor, fromNumber));

                if (!canBearOff)
                    return false;

                string targetForBearOff = checkerColor == CheckerColor.White
                    ? "BEAR_OFF_WHITE"
                    : "BEAR_OFF_BLACK";

                if (!GameController.Instance.IsMoveAllowedByDiceUsageRule(
                        checkerColor,
                        currentPointName,
                        targetForBearOff,
                        die))
                {
                    return false;
                }

                GameHistoryManager.Instance.SaveBeforeMove();

                BoardSetup.Instance.BearOffChecker(this, true);

                // Son taş toplandığında maçı tek bir sunucu merkezli akışla kilitle.
                if (GameController.Instance.IsGameOver())
                {
                    SendLiveBoardState();
                    return true;
                }

                GameController.Instance.UseDie(die);
                SendLiveBoardState();

                GameController.Instance.EndTurnIfNoDiceLeftOrNoMove();
                return true;
            }
        }

        // The two-digit format gives names like "P05", matching the names parsed elsewhere.
        string targetPointName = "P" + targetNumber.ToString("00");

        int targetCount = BoardSetup.Instance.GetCheckerCount(targetPointName);
        CheckerColor topColor = BoardSetup.Instance.GetTopCheckerColor(targetPointName);

        // A point held by two or more opposing checkers is blocked, while a single opponent
        // checker can be hit.
        if (targetCount >= 2 && topColor != checkerColor)
            return false;

        if (!GameController.Instance.IsMoveAllowedByDiceUsageRule(
                checkerColor,
                currentPointName,
                targetPointName,
                die))
        {
            return false;
        }

        CompleteMoveToPoint(targetPointName, die, true);

        GameController.Instance.UseDie(die);
        SendLiveBoardState();
        GameController.Instance.EndTurnIfNoDiceLeftOrNoMove();

        return true;
    }

    private bool TryMoveToPointWithDie(string targetPointName, int die, bool fromDrag)
    {
        int targetCount =
            BoardSetup.Instance.GetCheckerCount(targetPointName);

        CheckerColor topColor =
            BoardSetup.Instance.GetTopCheckerColor(targetPointName);

        if (targetCount >= 2 && topColor != checkerColor)
            return false;

        // A dragged checker is put back under its board parent so the board code can place it from
        // a known hierarchy.
        if (fromDrag)
        {
            transform.SetParent(originalParent, true);
            transform.SetSiblingIndex(originalSiblingIndex);
            transform.localScale = Vector3.one;
        }

        if (!GameController.Instance.IsMoveAllowedByDiceUsageRule(
                checkerColor,
                currentPointName,
                targetPointName,
                die))
        {
            return false;
        }

        // A tap animates the move, while a drop places the checker directly where it was dropped.
        CompleteMoveToPoint(targetPointName, die, !fromDrag);

        GameController.Instance.UseDie(die);
        SendLiveBoardState();
        GameController.Instance.EndTurnIfNoDiceLeftOrNoMove();

        return true;
    }
    private void TryEnterFromBar()
    {
        int best =
            GameController.Instance.GetBestAvailableDie();

        if (best == 0)
        {
            Debug.Log("Kullanılacak zar kalmadı.");
            return;
        }

        if (!TryEnterFromBarWithDie(best))
        {
            int other =
                GameController.Instance.GetOtherAvailableDie(best);

            if (other != 0 &&
                TryEnterFromBarWithDie(other))
                return;

            Debug.Log(
                "Bardan girilebilecek uygun kapı yok. Sıra geçiyor."
            );

            // When neither die can bring the checker in from the bar, the turn ends at once.
            GameController.Instance.ForceEndTurn();
        }
    }

    private bool TryEnterFromBarToPointByDrag(string targetPointName)
    {
        if (!targetPointName.StartsWith("P"))
            return false;

        int targetNumber = int.Parse(targetPointName.Substring(1));

        // The needed die is the inverse of the entry rule, e.g. Black dropped on P20 needs a 5.
        int needed = checkerColor == CheckerColor.White
            ? targetNumber
            : 25 - targetNumber;

        if (!GameController.Instance.IsDieAvailable(needed))
        {
            Debug.Log(
                "Bardan giriş için uygun zar yok: " + needed
            );

            return false;
        }

        return TryEnterFromBarToPoint(targetPointName, needed, true);
    }

    private bool TryEnterFromBarWithDie(int die)
    {
        int targetNumber = checkerColor == CheckerColor.White
            ? die
            : 25 - die;

        string targetPointName =
            "P" + targetNumber.ToString("00");

        return TryEnterFromBarToPoint(
            targetPointName,
            die,
            false
        );
    }

    private bool TryEnterFromBarToPoint(
        string targetPointName,
        int die,
        bool fromDrag
    )
    {
        int targetCount =
            BoardSetup.Instance.GetCheckerCount(targetPointName);

        CheckerColor topColor =
            BoardSetup.Instance.GetTopCheckerColor(
                targetPointName
            );

        if (targetCount >= 2 && topColor != checkerColor)
        {
            Debug.Log(
                "Bardan bu noktaya giremezsin. " +
                "Rakibin kapısı var: " +
                targetPointName
            );

            return false;
        }

        if (fromDrag)
        {
            transform.SetParent(originalParent, true);
            transform.SetSiblingIndex(originalSiblingIndex);
            transform.localScale = Vector3.one;
        }

        if (!GameController.Instance.IsMoveAllowedByDiceUsageRule(
                checkerColor,
                currentPointName,
                targetPointName,
                die))
        {
            return false;
        }

        CompleteMoveToPoint(
            targetPointName,
            die,
            !fromDrag
        );

        GameController.Instance.UseDie(die);
        SendLiveBoardState();

        // Bar moves end through FinishBarMove so that a checker still on the bar with no way in
        // passes the turn.
        FinishBarMove();
        return true;
    }

    /// <summary>
    /// Precondition: the target is not blocked, which all callers check first. A lone opposing
    /// checker on the target is hit before this checker arrives.
    /// </summary>
    private void CompleteMoveToPoint(string targetPointName, int die, bool animate = true)
    {
        int targetCount = BoardSetup.Instance.GetCheckerCount(targetPointName);
        CheckerColor topColor = BoardSetup.Instance.GetTopCheckerColor(targetPointName);

        GameHistoryManager.Instance.SaveBeforeMove();

        if (targetCount == 1 && topColor != checkerColor)
        {
            BoardSetup.Instance.HitCheckerAtPoint(targetPointName);
        }

        if (animate)
        {
            BoardSetup.Instance.MoveChecker(this, targetPointName, true);
        }
        else
        {
            BoardSetup.Instance.PlaceDraggedCheckerDirectly(this, targetPointName);
        }
    }

    private void FinishBarMove()
    {
        // Kırık pul hâlâ barda ise ve kalan zarlarla giriş mümkün değilse sıra geçmeli.
        if (BoardSetup.Instance.HasCheckerOnBar(checkerColor) &&
            !GameController.Instance.CanEnterFromBarWithAnyAvailableDie(checkerColor))
        {
            Debug.Log("Kırık pul var ama kalan zarlarla giriş yok. Sıra geçiyor.");
            GameController.Instance.ForceEndTurn();
            return;
        }

        GameController.Instance.EndTurnIfNoDiceLeftOrNoMove();
    }

    /// <summary>
    /// The bar needs no top check, since any checker on the bar may enter.
    /// </summary>
    private bool IsTopChecker()
    {
        if (currentPointName == "BAR")
            return true;

        return BoardSetup.Instance.GetTopChecker(currentPointName) == this;
    }
}
