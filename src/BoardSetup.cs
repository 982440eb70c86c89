/*
 * Runs a UI backgammon board. It caches the board's point transforms by name, spawns checker
 * objects under points, bars and bear-off areas, moves them with short world-space tweens, and
 * writes or restores the layout as GameSnapshot records keyed by checker id. Local moves
 * (MoveChecker, HitCheckerAtPoint, BearOffChecker, ExecuteBotPly) reparent a checker and restack
 * the points it touched. Remote snapshots are compared by id, tweened, and then snapped to the
 * exact recorded layout. Rule queries read the live hierarchy, either directly or through a
 * RuleBoardState copy of per-point counts that the dice-usage search clones and changes.
 * PrepareBoard must run before any point lookup, and while remoteBoardRoutine is set, local moves
 * skip their own tweens.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

public class BoardSetup : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake. If several BoardSetup objects exist, the one that awoke last is the one
    /// returned.
    /// </summary>
    public static BoardSetup Instance;
    /// <summary>
    /// Per-colour counters read by GetNextCheckerId. InitializeBoard and ResetBoard set them back
    /// to 1, so a new starting layout again begins at White_01 and Black_01.
    /// </summary>
    private int nextWhiteCheckerId = 1;
    private int nextBlackCheckerId = 1;

    [SerializeField] private AudioClip checkerPlacementClip;
    /// <summary>
    /// Tween length in unscaled seconds. Both the remote-snapshot tween and
    /// AnimateCheckerToPosition use it.
    /// </summary>
    [SerializeField] private float remoteMoveDuration = 0.15f;
    /// <summary>
    /// Starts at negative infinity, so the first placement sound always passes the cooldown test in
    /// PlayCheckerPlacementSound.
    /// </summary>
    private float lastCheckerPlacementSoundTime = float.NegativeInfinity;
    /// <summary>
    /// Minimum unscaled gap between two placement sounds. Checkers that land within 0.25 s of each
    /// other make a single click.
    /// </summary>
    const float checkerPlacementSoundCooldown = 0.25f;

    [Header("Bear Off")]
    public Transform whiteBearOffArea;
    public Transform blackBearOffArea;

    public TMPro.TMP_Text whiteBearOffCountText;
    public TMPro.TMP_Text blackBearOffCountText;

    /// <summary>
    /// Plain counters, not derived from the children of the bear-off areas. BearOffChecker
    /// increments them and snapshots overwrite them. They drive the counter texts, the game-over
    /// test at checkersPerColor and the bear-off stack offsets.
    /// </summary>
    private int whiteBearOffCount = 0;
    private int blackBearOffCount = 0;

    [Header("References")]
    public Transform pointsParent;
    public GameObject whiteCheckerPrefab;
    public GameObject blackCheckerPrefab;
    public Transform whiteBar;
    public Transform blackBar;
    /// <summary>
    /// Checker height used when neither Board3DView nor the prefab's RectTransform gives a positive
    /// size.
    /// </summary>
    const float fallbackCheckerSize = 100f;
    /// <summary>
    /// Snapshot validation requires exactly this many checkers of each colour, and bearing off this
    /// many ends the game for that colour.
    /// </summary>
    const int checkersPerColor = 15;
    /// <summary>
    /// Makes PrepareBoard a one-time step. Rotation and the bear-off swap therefore use the player
    /// colour known at the first preparation and are not reapplied later.
    /// </summary>
    private bool boardPrepared = false;
    /// <summary>
    /// Keyed by the child names of pointsParent. Rule code reads each key as one letter plus a
    /// number through int.Parse(Substring(1)), so every child name must follow that pattern or
    /// those queries throw.
    /// </summary>
    private readonly Dictionary<string, Transform> points = new Dictionary<string, Transform>();

    [SerializeField] private RectTransform boardRoot;

    /// <summary>
    /// Holds one checker's start and end world positions for the remote tween. The end is measured
    /// by placing the checker in its snapshot slot for a moment and then putting it back.
    /// </summary>
    private sealed class RemoteMovePlan
    {
        public Checker checker;
        public CheckerSaveData targetData;
        public Transform targetParent;
        public Vector2 targetAnchoredPosition;
        public Vector3 startWorldPosition;
        public Vector3 targetWorldPosition;
    }

    /// <summary>
    /// Count-only copy of the board used by the rule search. Indices 1 to 24 are points, the bars
    /// are separate counters, and borne-off checkers are not tracked.
    /// </summary>
    private sealed class RuleBoardState
    {
        public int[] white = new int[25];
        public int[] black = new int[25];
        public int whiteBar;
        public int blackBar;

        /// <summary>
        /// Copies both arrays, so ApplyRuleMove never changes the state it was given. The recursive
        /// search relies on this to branch from the same parent state.
        /// </summary>
        public RuleBoardState Clone()
        {
            RuleBoardState copy = new RuleBoardState();
            System.Array.Copy(white, copy.white, white.Length);
            System.Array.Copy(black, copy.black, black.Length);
            copy.whiteBar = whiteBar;
            copy.blackBar = blackBar;
            return copy;
        }
    }

    /// <summary>
    /// A source of -1 means the bar and a target of 0 means bearing off. All other values are point
    /// numbers 1 to 24.
    /// </summary>
    private struct RuleMove
    {
        public int source;
        public int target;
    }

    /// <summary>
    /// Set while a remote snapshot tween runs. MoveChecker, HitCheckerAtPoint and BearOffChecker
    /// skip their own tweens while it is non-null, so two coroutines never drive the same
    /// transform.
    /// </summary>
    private Coroutine remoteBoardRoutine;
    /// <summary>
    /// If the coroutine finishes before its first yield, it clears this flag during StartCoroutine.
    /// ApplyRemoteBoardState then stores null instead of a handle to a finished routine.
    /// </summary>
    private bool remoteBoardRoutineRunning;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Unlike ResetBoard, this does not destroy existing checkers or reset the bear-off counters
    /// before spawning the starting layout.
    /// </summary>
    public void InitializeBoard()
    {
        PrepareBoard();
        nextWhiteCheckerId = 1;
        nextBlackCheckerId = 1;
        SetupStartingPosition();
        UpdateBearOffTexts();
        Debug.Log("Board initialize edildi.");
    }

    /// <summary>
    /// CachePoints must fill the points map before any spawning or lookup. The rotation, marker
    /// hiding and bear-off layout steps run only on the first call.
    /// </summary>
    private void PrepareBoard()
    {
        if (boardPrepared) return;

        ApplyBoardRotationForPlayer();
        CachePoints();
        HidePointMarkers();
        ApplyBearOffFixForWhite();
        ApplyBearOffCounterLayout();
        boardPrepared = true;
    }

    /// <summary>
    /// Pads the counter to two digits: the third white checker gets White_03 and the fifteenth gets
    /// White_15. The counter increments after it is read.
    /// </summary>
    private string GetNextCheckerId(CheckerColor color)
    {
        if (color == CheckerColor.White)
            return "White_" + (nextWhiteCheckerId++).ToString("00");

        return "Black_" + (nextBlackCheckerId++).ToString("00");
    }

    /// <summary>
    /// Scans from the last child backwards because later siblings draw on top. Children of another
    /// colour are skipped, so only this colour's checkers are returned.
    /// </summary>
    private Checker GetTopCheckerOnBar(CheckerColor color)
    {
        Transform bar = color == CheckerColor.White ? whiteBar : blackBar;
        if (bar == null) return null;

        for (int i = bar.childCount - 1; i >= 0; i--)
        {
            Checker checker = bar.GetChild(i).GetComponent<Checker>();
            if (checker != null && checker.checkerColor == color)
                return checker;
        }

        return null;
    }

    /// <summary>
    /// Validates, prepares the board and stops any tween in progress. Checkers stopped mid-tween
    /// stay where they were, and the new run captures those positions as its starting points.
    /// </summary>
    public void ApplyRemoteBoardState(GameSnapshot snapshot)
    {
        if (!IsSnapshotValid(snapshot, "canlı tahta"))
            return;

        PrepareBoard();

        if (remoteBoardRoutine != null)
            StopCoroutine(remoteBoardRoutine);

        remoteBoardRoutineRunning = true;
        Coroutine routine = StartCoroutine(AnimateRemoteBoardState(snapshot));
        // Keeps the handle only if the routine is still running after StartCoroutine returns.
        remoteBoardRoutine = remoteBoardRoutineRunning ? routine : null;
    }

    /// <summary>
    /// Compares each existing checker's currentPointName with its snapshot location by id. Only
    /// checkers whose location changed get a plan. Reordering within the same point is not tweened,
    /// but the final ApplySnapshotLayout corrects it.
    /// </summary>
    private IEnumerator AnimateRemoteBoardState(GameSnapshot snapshot)
    {
        if (snapshot.checkers == null)
            yield break;

        // Includes inactive checkers, such as ones hidden on bear-off when no area exists.
        // Checkers without an id are ignored.
        List<Checker> existingCheckers = FindObjectsByType<Checker>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(x => !string.IsNullOrWhiteSpace(x.checkerId)).ToList();
        List<RemoteMovePlan> plans = new List<RemoteMovePlan>();

        foreach (Checker checker in existingCheckers)
        {
            CheckerSaveData data = snapshot.checkers.FirstOrDefault(x => x.checkerId == checker.checkerId);
            // A checker whose id is missing from the snapshot gets no plan.
            // ReconcileCheckerObjects removes it later, during ApplySnapshotLayout.
            if (data == null || checker.currentPointName == data.location)
                continue;

            Transform parent;
            Vector2 anchoredPosition;
            // This fails for unknown point names or a missing bar or bear-off transform. Such
            // checkers are not tweened.
            if (!TryGetSnapshotTarget(data, snapshot, out parent, out anchoredPosition))
                continue;

            RectTransform rect = checker.GetComponent<RectTransform>();
            if (rect == null)
                continue;

            Transform oldParent = checker.transform.parent;
            int oldSiblingIndex = checker.transform.GetSiblingIndex();
            Vector2 oldPosition = rect.anchoredPosition;
            Vector3 startWorld = checker.transform.position;

            // Hesapla hedef dünya konumunu elde et, sonra bozulmadan geri koy ve animasyon oynat.
            checker.transform.SetParent(parent, false);
            rect.anchoredPosition = anchoredPosition;
            Vector3 targetWorld = checker.transform.position;

            // SetParent appends the checker as the last sibling, so the old sibling index must be
            // restored. GetTopChecker and stack order depend on sibling order.
            checker.transform.SetParent(oldParent, false);
            checker.transform.SetSiblingIndex(oldSiblingIndex);
            rect.anchoredPosition = oldPosition;

            plans.Add(new RemoteMovePlan
            {
                checker = checker,
                targetData = data,
                targetParent = parent,
                targetAnchoredPosition = anchoredPosition,
                startWorldPosition = startWorld,
                targetWorldPosition = targetWorld
            });
        }

        // No plans means either the board already matches (a repeated snapshot) or the differences
        // cannot be tweened, such as missing or extra objects or locations with no target.
        if (plans.Count == 0)
        {
            // A match requires equal counts, every snapshot id present locally, and every local
            // checker at its snapshot location.
            bool positionsMatch = existingCheckers.Count == snapshot.checkers.Count &&
                snapshot.checkers.All(data => existingCheckers.Any(x => x.checkerId == data.checkerId)) &&
                existingCheckers.All(checker =>
            {
                CheckerSaveData data = snapshot.checkers.FirstOrDefault(x => x.checkerId == checker.checkerId);
                return data != null && checker.currentPointName == data.location;
            });

            if (positionsMatch)
            {
                Debug.Log("Canlı tahta durumu zaten uygulanmış; tekrar snapshot animasyonsuz atlandı.");
                remoteBoardRoutine = null;
                remoteBoardRoutineRunning = false;
                yield break;
            }

            string localIds = string.Join(", ", existingCheckers.Select(x => x.checkerId + ":" + x.currentPointName));
            string snapshotIds = string.Join(", ", snapshot.checkers.Select(x => x.checkerId + ":" + x.location));
            Debug.LogWarning("Tahta konumu farklı olmasına rağmen animasyon planı oluşmadı.");
            Debug.LogWarning("Tahtadaki ID'ler: " + localIds);
            Debug.LogWarning("Snapshot ID'leri: " + snapshotIds);

            // Animasyon planı üretilemiyorsa senkronizasyonu eksik bırakmayız.
            ApplySnapshotLayout(snapshot);

            remoteBoardRoutine = null;
            remoteBoardRoutineRunning = false;
            yield break;
        }

        // Uses unscaled time so a timeScale of zero does not freeze the tween. With 0.15 s at
        // about 60 fps it runs for roughly nine frames. Clamp01 keeps t at 1 on the final frame
        // and SmoothStep eases both ends.
        float elapsed = 0f;
        while (elapsed < remoteMoveDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / remoteMoveDuration));

            foreach (RemoteMovePlan plan in plans)
            {
                // A destroyed Unity object compares equal to null, so a checker removed during the
                // tween is skipped.
                if (plan.checker != null)
                    plan.checker.transform.position = Vector3.Lerp(plan.startWorldPosition, plan.targetWorldPosition, t);
            }

            yield return null;
        }

        // Snaps every checker to its exact snapshot slot and reconciles objects. One sound covers
        // the whole batch of moves.
        ApplySnapshotLayout(snapshot);
        PlayCheckerPlacementSound();
        Debug.Log("Kimlikli pul animasyonu tamamlandı. Hareket eden pul: " + plans.Count);

        remoteBoardRoutine = null;
        remoteBoardRoutineRunning = false;
    }

    /// <summary>
    /// A white player sees the board turned 180 degrees. Black, no colour and no connection all
    /// leave it unrotated. This runs only inside the first PrepareBoard.
    /// </summary>
    private void ApplyBoardRotationForPlayer()
    {
        if (boardRoot == null) return;

        bool isWhitePlayer = ServerConnection.Instance != null &&
                             ServerConnection.Instance.HasColor &&
                             ServerConnection.Instance.MyColor == CheckerColor.White;

        boardRoot.localRotation = isWhitePlayer
            ? Quaternion.Euler(0f, 0f, 180f)
            : Quaternion.identity;
    }

    /// <summary>
    /// Reconciles objects first, so each snapshot id has exactly one checker. It then places
    /// checkers in saveOrder, setting parent, sibling slot, anchored position, scale and rotation,
    /// and re-initialises each one with its id before restacking all points.
    /// </summary>
    private void ApplySnapshotLayout(GameSnapshot snapshot)
    {
        if (!IsSnapshotValid(snapshot, "snapshot yerleşimi"))
            return;

        ReconcileCheckerObjects(snapshot);

        List<Checker> checkers = FindObjectsByType<Checker>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(x => !string.IsNullOrWhiteSpace(x.checkerId)).ToList();

        foreach (CheckerSaveData data in snapshot.checkers.OrderBy(x => x.saveOrder))
        {
            Checker checker = checkers.FirstOrDefault(x => x.checkerId == data.checkerId);
            if (checker == null)
            {
                Debug.LogWarning("Snapshot pul kimliği tahtada bulunamadı: " + data.checkerId);
                continue;
            }

            Transform targetParent;
            Vector2 targetAnchoredPosition;
            if (!TryGetSnapshotTarget(data, snapshot, out targetParent, out targetAnchoredPosition))
                continue;

            RectTransform rect = checker.GetComponent<RectTransform>();
            checker.transform.SetParent(targetParent, false);
            // Clamping keeps the index inside the parent's children. For example, stackIndex 3 on
            // a point that now has three children becomes 2. Placing checkers in saveOrder puts
            // lower stack indexes first, which rebuilds the order.
            checker.transform.SetSiblingIndex(Mathf.Clamp(data.stackIndex, 0, targetParent.childCount - 1));
            rect.anchoredPosition = targetAnchoredPosition;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            checker.Init(data.location, data.color, data.checkerId);
        }

        // Bear-off counts come from the snapshot fields, not from the number of checkers under the
        // areas.
        whiteBearOffCount = snapshot.whiteBearOffCount;
        blackBearOffCount = snapshot.blackBearOffCount;
        // Restacking overrides the anchored positions set above with spacing based on each point's
        // current checker count.
        RepositionAllPoints();

        UpdateBearOffTexts();
        RepositionAllCheckers();
    }

    /// <summary>
    /// Rejects a null snapshot or list, null entries, blank or repeated ids, and any colour count
    /// other than checkersPerColor. For example, 14 white and 16 black fails and logs both counts.
    /// </summary>
    public bool IsSnapshotValid(GameSnapshot snapshot, string context)
    {
        if (snapshot == null || snapshot.checkers == null)
        {
            Debug.LogError("Geçersiz " + context + ": snapshot veya pul listesi yok.");
            return false;
        }

        // Marker strings for null and blank entries come first, then each id that appears more
        // than once.
        List<string> duplicateIds = snapshot.checkers
            .Where(x => x == null || string.IsNullOrWhiteSpace(x.checkerId))
            .Select(x => x == null ? "<null>" : "<boş>")
            .Concat(snapshot.checkers
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.checkerId))
                .GroupBy(x => x.checkerId)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key))
            .ToList();

        int blackCount = snapshot.checkers.Count(x => x != null && x.color == CheckerColor.Black);
        int whiteCount = snapshot.checkers.Count(x => x != null && x.color == CheckerColor.White);

        if (duplicateIds.Count > 0 || blackCount != checkersPerColor || whiteCount != checkersPerColor)
        {
            Debug.LogError("Geçersiz " + context +
                $": beyaz={whiteCount}, siyah={blackCount}, " +
                "yinelenen/boş ID=" + string.Join(", ", duplicateIds));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs three passes, each with a fresh scene search, because DestroyImmediate removes objects
    /// at once. The passes drop extra objects that share an id, remove ids absent from the
    /// snapshot, and spawn ids that have no object.
    /// </summary>
    private void ReconcileCheckerObjects(GameSnapshot snapshot)
    {
        HashSet<string> targetIds = snapshot.checkers.Select(x => x.checkerId).ToHashSet();

        foreach (var group in FindObjectsByType<Checker>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(x => !string.IsNullOrWhiteSpace(x.checkerId)).ToList().GroupBy(x => x.checkerId))
        {
            // Ordering by a bool puts true first, so a copy under a bar, bear-off area or cached
            // point is kept. OrderBy is stable, so if no copy qualifies, the first one found is
            // kept.
            Checker keeper = group.OrderByDescending(IsCheckerInTrackedContainer).First();
            foreach (var extra in group.Where(x => x != keeper))
            {
                Debug.LogWarning("Yinelenen pul nesnesi silindi: " + extra.checkerId);
                DestroyImmediate(extra.gameObject);
            }
        }

        foreach (Checker checker in FindObjectsByType<Checker>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(x => !string.IsNullOrWhiteSpace(x.checkerId)).ToList().Where(x => !targetIds.Contains(x.checkerId)))
        {
            Debug.LogWarning("Snapshot'ta olmayan pul nesnesi silindi: " + checker.checkerId);
            DestroyImmediate(checker.gameObject);
        }

        HashSet<string> existingIds = FindObjectsByType<Checker>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(x => !string.IsNullOrWhiteSpace(x.checkerId))
            .Select(x => x.checkerId)
            .ToHashSet();

        // Spawning in saveOrder appends checkers to their containers in the recorded order.
        foreach (CheckerSaveData data in snapshot.checkers.OrderBy(x => x.saveOrder))
        {
            if (existingIds.Contains(data.checkerId))
                continue;

            GameObject prefab = data.color == CheckerColor.White ? whiteCheckerPrefab : blackCheckerPrefab;
            // BAR picks the bar from data.color. Both bear-off locations also choose the area by
            // data.color, not by the location string.
            if (data.location == "BAR")
                SpawnCheckerToBar(prefab, data.color, data.checkerId);
            else if (data.location == "BEAR_OFF_WHITE" || data.location == "BEAR_OFF_BLACK")
                SpawnCheckerToBearOff(prefab, data.color, data.checkerId);
            else
                SpawnSingleCheckerToPoint(data.location, prefab, data.color, data.checkerId);

            existingIds.Add(data.checkerId);
            Debug.LogWarning("Eksik pul snapshot'tan geri oluşturuldu: " + data.checkerId);
        }
    }

    /// <summary>
    /// Checks only the checker's direct parent against the bars, the bear-off areas and the cached
    /// point transforms.
    /// </summary>
    private bool IsCheckerInTrackedContainer(Checker checker)
    {
        if (checker == null || checker.transform.parent == null)
            return false;

        Transform parent = checker.transform.parent;
        return parent == whiteBar || parent == blackBar || parent == whiteBearOffArea || parent == blackBearOffArea || points.Values.Contains(parent);
    }

    /// <summary>
    /// Bar slots are 38 units apart and bear-off slots 4 apart. On a point, spacing depends on how
    /// many snapshot checkers share that location. Example with size 100 and no 3D view: 7 checkers
    /// give spacing 288 / 6 = 48, so index 3 on a top-half point gets y = -144.
    /// </summary>
    private bool TryGetSnapshotTarget(CheckerSaveData data, GameSnapshot snapshot, out Transform targetParent, out Vector2 targetAnchoredPosition)
    {
        targetParent = null;
        targetAnchoredPosition = Vector2.zero;

        if (data.location == "BAR")
        {
            targetParent = data.color == CheckerColor.White ? whiteBar : blackBar;
            targetAnchoredPosition = new Vector2(0f, data.stackIndex * 38f);
            return targetParent != null;
        }

        if (data.location == "BEAR_OFF_WHITE" || data.location == "BEAR_OFF_BLACK")
        {
            targetParent = data.color == CheckerColor.White ? whiteBearOffArea : blackBearOffArea;
            targetAnchoredPosition = new Vector2(0f, data.stackIndex * 4f);
            return targetParent != null;
        }

        // Locations that are not cached point names produce no target.
        if (!points.TryGetValue(data.location, out targetParent))
            return false;

        // Counts every snapshot entry at this location. Entries are non-null because callers
        // validated the snapshot first.
        int checkerCount = snapshot.checkers.Count(x => x.location == data.location);
        float spacing = GetCompressedSpacing(checkerCount, targetParent);
        RectTransform pointRect = targetParent.GetComponent<RectTransform>();
        bool isTopHalf = pointRect != null && pointRect.anchoredPosition.y > 0f;
        float y = GetStackYPosition(data.stackIndex, checkerCount, spacing, targetParent, isTopHalf);
        targetAnchoredPosition = new Vector2(0f, y);
        return true;
    }

    /// <summary>
    /// Only for the white player: swaps the y of the two bear-off areas and keeps their x. It runs
    /// once, from PrepareBoard.
    /// </summary>
    private void ApplyBearOffFixForWhite()
    {
        if (!(ServerConnection.Instance != null && ServerConnection.Instance.HasColor && ServerConnection.Instance.MyColor == CheckerColor.White))
            return;

        RectTransform whiteArea = whiteBearOffArea as RectTransform;
        RectTransform blackArea = blackBearOffArea as RectTransform;
        if (whiteArea == null || blackArea == null) return;

        float whiteY = whiteArea.anchoredPosition.y;
        float blackY = blackArea.anchoredPosition.y;

        Vector2 whitePos = whiteArea.anchoredPosition;
        Vector2 blackPos = blackArea.anchoredPosition;
        whitePos.y = blackY;
        blackPos.y = whiteY;
        whiteArea.anchoredPosition = whitePos;
        blackArea.anchoredPosition = blackPos;
        Debug.Log("BearOff Y swap yapıldı.");
    }

    /// <summary>
    /// If two children share a name, the later one wins, because the indexer overwrites.
    /// pointsParent must be assigned.
    /// </summary>
    private void CachePoints()
    {
        points.Clear();

        for (int i = 0; i < pointsParent.childCount; i++)
        {
            Transform child = pointsParent.GetChild(i);
            points[child.name] = child;
        }
    }

    /// <summary>
    /// Destroys every checker in the scene, including inactive ones, resets counters and ids, and
    /// respawns the start layout. It does not call PrepareBoard, so the points must already be
    /// cached.
    /// </summary>
    public void ResetBoard()
    {
        ClearAllCheckers();

        whiteBearOffCount = 0;
        blackBearOffCount = 0;
        nextWhiteCheckerId = 1;
        nextBlackCheckerId = 1;

        SetupStartingPosition();
        UpdateBearOffTexts();
    }

    /// <summary>
    /// Uses Board3DView's size if it is positive. Otherwise it uses the height of the white
    /// prefab's rect (or the black prefab's if there is no white one), and finally falls back to
    /// 100.
    /// </summary>
    private float GetCheckerSize()
    {
        if (Board3DView.Instance != null)
        {
            float uiSize = Board3DView.Instance.GetCheckerUiSize();
            if (uiSize > 0f) return uiSize;
        }

        GameObject prefab = whiteCheckerPrefab != null ? whiteCheckerPrefab : blackCheckerPrefab;
        RectTransform rect = prefab != null ? prefab.GetComponent<RectTransform>() : null;

        if (rect == null || rect.rect.height <= 0)
            return fallbackCheckerSize;

        return rect.rect.height;
    }

    /// <summary>
    /// A positive spacing from Board3DView overrides everything. Zero or one checker, or no point,
    /// gives one full checker size. Up to five checkers use 0.72 of the size. Above five, four
    /// standard gaps are shared: with size 100 and six checkers, 288 / 5 = 57.6.
    /// </summary>
    private float GetCompressedSpacing(int checkerCount, Transform point)
    {
        if (Board3DView.Instance != null)
        {
            float board3dSpacing = Board3DView.Instance.GetStackSpacingUi(checkerCount);
            if (board3dSpacing > 0f) return board3dSpacing;
        }

        float checkerSize = GetCheckerSize();

        if (checkerCount <= 1 || point == null)
            return checkerSize;

        float availableStackLength = GetAvailableStackLength(point, checkerSize);

        // 6+ pulda tavla yarısından taşmayacak şekilde sabit sıkıştırılmış aralık kullanılır.
        float standardSpacing = checkerSize * 0.72f;
        float maxCompressedStack = standardSpacing * 4f;
        float compressedSpacing = checkerCount <= 5
            ? standardSpacing
            : maxCompressedStack / (checkerCount - 1);

        // Also caps the gap so the stack fits the point's length. Example: size 100 with |y| 250
        // gives 200 available, and five checkers get 200 / 4 = 50 instead of 72.
        return Mathf.Min(compressedSpacing, availableStackLength / (checkerCount - 1));
    }

    /// <summary>
    /// Half a checker is taken from the point's distance to the centre, with a floor of one checker
    /// size. Without a RectTransform it returns three checker sizes.
    /// </summary>
    private float GetAvailableStackLength(Transform point, float checkerSize)
    {
        RectTransform pointRect = point != null ? point.GetComponent<RectTransform>() : null;
        if (pointRect == null)
            return checkerSize * 3f;

        // Sap ucu pulun içine taşmasın diye yarım pul yüksekliği boşluk bırak.
        return Mathf.Max(checkerSize, Mathf.Abs(pointRect.anchoredPosition.y) - checkerSize * 0.5f);
    }

    /// <summary>
    /// Bottom-half stacks grow upward from y 0 and top-half stacks grow downward, at index times
    /// spacing.
    /// </summary>
    private float GetStackYPosition(int index, int checkerCount, float spacing, Transform point, bool isTop)
    {
        if (!isTop)
            return index * spacing;

        return -index * spacing;
    }

    /// <summary>
    /// Walks children in sibling order and counts only checkers, so other children leave no gaps.
    /// Each checker gets its slot, a reset scale and rotation, and is re-initialised with this
    /// point name.
    /// </summary>
    private void RepositionPoint(string pointName)
    {
        if (!points.ContainsKey(pointName)) return;

        Transform point = points[pointName];
        int checkerCount = GetCheckerCountOnTransform(point);
        float spacing = GetCompressedSpacing(checkerCount, point);

        RectTransform pointRect = point.GetComponent<RectTransform>();
        bool isTopHalf = pointRect != null && pointRect.anchoredPosition.y > 0f;

        int index = 0;

        foreach (Transform child in point)
        {
            Checker checker = child.GetComponent<Checker>();
            if (checker == null) continue;

            RectTransform rect = child.GetComponent<RectTransform>();
            float y = GetStackYPosition(index, checkerCount, spacing, point, isTopHalf);

            rect.anchoredPosition = new Vector2(0, y);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;

            checker.Init(pointName, checker.checkerColor);
            index++;
        }
    }
    /// <summary>
    /// Only hides the Image on each point. The transforms still serve as parents and as targets in
    /// the distance fallback.
    /// </summary>
    private void HidePointMarkers()
    {
        foreach (Transform child in pointsParent)
        {
            UnityEngine.UI.Image img = child.GetComponent<UnityEngine.UI.Image>();
            if (img != null)
                img.enabled = false;
        }
    }
    /// <summary>
    /// Each colour gets 2 + 5 + 3 + 5 = 15 checkers, matching checkersPerColor. Black's points
    /// mirror white's as 25 minus n: 1 to 24, 12 to 13, 17 to 8, 19 to 6.
    /// </summary>
    private void SetupStartingPosition()
    {
        SpawnCheckers("P01", whiteCheckerPrefab, 2, CheckerColor.White);
        SpawnCheckers("P12", whiteCheckerPrefab, 5, CheckerColor.White);
        SpawnCheckers("P17", whiteCheckerPrefab, 3, CheckerColor.White);
        SpawnCheckers("P19", whiteCheckerPrefab, 5, CheckerColor.White);

        SpawnCheckers("P24", blackCheckerPrefab, 2, CheckerColor.Black);
        SpawnCheckers("P13", blackCheckerPrefab, 5, CheckerColor.Black);
        SpawnCheckers("P08", blackCheckerPrefab, 3, CheckerColor.Black);
        SpawnCheckers("P06", blackCheckerPrefab, 5, CheckerColor.Black);
    }

    /// <summary>
    /// A missing point logs an error and spawns nothing. Ids follow spawn order, so the two on P01
    /// become White_01 and White_02 and those on P12 become White_03 to White_07. The point is
    /// restacked once after the loop.
    /// </summary>
    private void SpawnCheckers(string pointName, GameObject checkerPrefab, int count, CheckerColor color)
    {
        if (!points.ContainsKey(pointName))
        {
            Debug.LogError(pointName + " bulunamadı.");
            return;
        }

        Transform point = points[pointName];

        for (int i = 0; i < count; i++)
        {
            GameObject checkerObject = Instantiate(checkerPrefab, point);

            Checker checker = checkerObject.GetComponent<Checker>();
            if (checker == null)
            {
                checker = checkerObject.AddComponent<Checker>();
            }
            checker.Init(pointName, color, GetNextCheckerId(color));

            RectTransform rect = checkerObject.GetComponent<RectTransform>();
            rect.anchoredPosition = Vector2.zero;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
        }

        RepositionPoint(pointName);
    }
    /// <summary>
    /// Only point targets are handled here, with no legality or hit check. The checker keeps its
    /// world position when reparented, both points are restacked, the final spot is read, and the
    /// checker is then put back at the start for the tween.
    /// </summary>
    public void MoveChecker(Checker checker, string targetPointName, bool animate = true)
    {
        if (checker == null) return;

        if (!points.ContainsKey(targetPointName))
        {
            Debug.LogWarning("Hedef nokta bulunamadı: " + targetPointName);
            return;
        }

        string oldPointName = checker.currentPointName;
        Vector3 checkerStartWorldPosition = checker.transform.position;

        // worldPositionStays is true, so the checker does not jump before its start position is
        // restored.
        checker.transform.SetParent(points[targetPointName], true);

        checker.Init(targetPointName, checker.checkerColor);

        // Sıkıştırılmış zincirlerde eski nokta ve yeni nokta aynı pul sayısına göre tekrar ölçeklenir.
        if (!string.IsNullOrEmpty(oldPointName) && points.ContainsKey(oldPointName))
        {
            RepositionPoint(oldPointName);
        }

        RepositionPoint(targetPointName);

        // Read after RepositionPoint has set the checker's slot in the new stack.
        Vector3 targetWorldPosition = checker.transform.position;

        // Without a tween (animate false or a remote routine running), the checker stays in its
        // final slot and no sound plays.
        if (animate && remoteBoardRoutine == null)
        {
            checker.transform.position = checkerStartWorldPosition;
            StartCoroutine(AnimateCheckerToPosition(checker.transform, checkerStartWorldPosition, targetWorldPosition, true));
        }
    }

    /// <summary>
    /// The sound plays once the eased progress reaches 0.75, or after the loop if it never did, for
    /// example when the duration is zero. If the transform is destroyed mid-way, the routine exits
    /// with no sound.
    /// </summary>
    private IEnumerator AnimateCheckerToPosition(Transform checkerTransform, Vector3 startWorldPosition, Vector3 targetWorldPosition, bool playPlacementSound)
    {
        float elapsed = 0f;
        bool placementSoundPlayed = false;

        while (elapsed < remoteMoveDuration)
        {
            if (checkerTransform == null)
                yield break;

            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / remoteMoveDuration);
            t = Mathf.SmoothStep(0f, 1f, t);

            checkerTransform.position = Vector3.Lerp(startWorldPosition, targetWorldPosition, t);

            if (playPlacementSound && !placementSoundPlayed && t >= 0.75f)
            {
                placementSoundPlayed = true;
                PlayCheckerPlacementSound();
            }

            yield return null;
        }

        // Sets the exact target and resets local rotation, so the checker ends aligned whatever
        // the last lerp frame produced.
        if (checkerTransform != null)
            checkerTransform.position = targetWorldPosition;

        if (checkerTransform != null)
        {
            RectTransform rect = checkerTransform.GetComponent<RectTransform>();
            if (rect != null)
                rect.localRotation = Quaternion.identity;
        }

        if (playPlacementSound && !placementSoundPlayed)
            PlayCheckerPlacementSound();
    }

    /// <summary>
    /// Sends the point's top checker, of any colour, to the bar for its own colour. It slides
    /// without a sound and the point is then restacked.
    /// </summary>
    public void HitCheckerAtPoint(string pointName)
    {
        if (!points.ContainsKey(pointName)) return;

        Checker topChecker = GetTopChecker(pointName);

        if (topChecker == null)
        {
            return;
        }

        Transform targetBar = topChecker.checkerColor == CheckerColor.White ? whiteBar : blackBar;

        if (targetBar == null)
        {
            return;
        }

        Vector3 checkerStartWorldPosition = topChecker.transform.position;

        topChecker.transform.SetParent(targetBar, false);

        RectTransform rect = topChecker.GetComponent<RectTransform>();
        // The count is taken after reparenting, so it includes this checker. The first checker on
        // a bar sits at y 0 and the second at 38.
        int barIndex = GetCheckerCountOnTransform(targetBar) - 1;

        rect.anchoredPosition = new Vector2(0, barIndex * 38f);
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;

        topChecker.Init("BAR", topChecker.checkerColor);

        Vector3 targetWorldPosition = topChecker.transform.position;

        if (remoteBoardRoutine == null)
        {
            topChecker.transform.position = checkerStartWorldPosition;
            StartCoroutine(AnimateCheckerToPosition(topChecker.transform, checkerStartWorldPosition, targetWorldPosition, false));
        }

        RepositionPoint(pointName);
        Debug.Log("Pul animasyonla kırıldı: " + topChecker.checkerColor);
    }

    /// <summary>
    /// Stacks the checker at the pre-increment count times 4, so the first lands at y 0 and the
    /// second at 4. With no area, the checker is hidden but still counted. It then restacks the old
    /// point, refreshes the texts and tests for game over.
    /// </summary>
    public void BearOffChecker(Checker checker, bool animate = true)
    {
        if (checker == null) return;

        Vector3 checkerStartWorldPosition = checker.transform.position;

        bool isWhite = checker.checkerColor == CheckerColor.White;

        string oldPointName = checker.currentPointName;

        Transform targetArea = isWhite ? whiteBearOffArea : blackBearOffArea;
        int currentCount = isWhite ? whiteBearOffCount : blackBearOffCount;

        if (targetArea != null)
        {
            checker.transform.SetParent(targetArea, false);
            checker.Init(isWhite ? "BEAR_OFF_WHITE" : "BEAR_OFF_BLACK", checker.checkerColor, checker.checkerId);

            RectTransform rect = checker.GetComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(0f, currentCount * 4f);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;

            // Activates the checker in case it was inactive.
            checker.gameObject.SetActive(true);

            if (animate && remoteBoardRoutine == null)
            {
                Vector3 targetWorldPosition = checker.transform.position;
                checker.transform.position = checkerStartWorldPosition;
                StartCoroutine(AnimateCheckerToPosition(checker.transform, checkerStartWorldPosition, targetWorldPosition, true));
            }
            else
            {
                PlayCheckerPlacementSound();
            }
        }
        else
        {
            checker.gameObject.SetActive(false);
            PlayCheckerPlacementSound();
        }

        if (isWhite)
            whiteBearOffCount++;
        else
            blackBearOffCount++;

        if (!string.IsNullOrEmpty(oldPointName) && points.ContainsKey(oldPointName))
        {
            RepositionPoint(oldPointName);
        }

        UpdateBearOffTexts();

        Debug.Log("TOPLANAN | White: " + whiteBearOffCount + " Black: " + blackBearOffCount);

        // White is tested first, so if both counts reached 15 only white's GameOver would be
        // called.
        if (whiteBearOffCount >= checkersPerColor)
        {
            GameController.Instance.GameOver(CheckerColor.White, GetWinnerScore(CheckerColor.White));
            return;
        }

        if (blackBearOffCount >= checkersPerColor)
        {
            GameController.Instance.GameOver(CheckerColor.Black, GetWinnerScore(CheckerColor.Black));
            return;
        }
    }

    /// <summary>
    /// The winner scores 2 if the loser has borne off no checkers, and 1 otherwise.
    /// </summary>
    private int GetWinnerScore(CheckerColor winner)
    {
        if (winner == CheckerColor.White)
        {
            if (blackBearOffCount == 0) return 2;
            return 1;
        }
        else
        {
            if (whiteBearOffCount == 0) return 2;
            return 1;
        }
    }
    /// <summary>
    /// A zero count shows an empty label. SetAsLastSibling draws each counter above its siblings,
    /// and the layout is reapplied each time.
    /// </summary>
    private void UpdateBearOffTexts()
    {
        ApplyBearOffCounterLayout();

        if (whiteBearOffCountText != null)
        {
            whiteBearOffCountText.text = whiteBearOffCount > 0 ? whiteBearOffCount.ToString() : ""
            ;
            whiteBearOffCountText.transform.SetAsLastSibling();
        }

        if (blackBearOffCountText != null)
        {
            blackBearOffCountText.text = blackBearOffCount > 0 ? blackBearOffCount.ToString() : ""
            ;
            blackBearOffCountText.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// True only when this colour has a checker on the bar and entry is blocked for every die value
    /// from 1 to 6.
    /// </summary>
    public bool IsShutOutOnBar(CheckerColor color)
    {
        if (!HasCheckerOnBar(color)) return false;

        for (int i = 1; i <= 6; i++)
        {
            if (CanEnterFromBar(color, i))
                return false;
        }

        return true;
    }
    public bool HasCheckerOnBar(CheckerColor color)
    {
        Transform bar = color == CheckerColor.White ? whiteBar : blackBar;
        if (bar == null) return false;

        foreach (Transform child in bar)
        {
            Checker checker = child.GetComponent<Checker>();
            if (checker != null && checker.checkerColor == color)
                return true;
        }

        return false;
    }

    /// <summary>
    /// White enters on the die's point and black on 25 minus the die: a 3 targets P03 for white and
    /// P22 for black. An empty point has count 0 and is always open.
    /// </summary>
    public bool CanEnterFromBar(CheckerColor color, int die)
    {
        if (die <= 0) return false;

        int targetPoint = color == CheckerColor.White ? die : 25 - die;
        string pointName = "P" + targetPoint.ToString("00");

        int count = GetCheckerCount(pointName);
        CheckerColor topColor = GetTopCheckerColor(pointName);

        // The top checker's colour stands for the whole point. Two or more checkers of another
        // colour block entry, while a single one can be hit.
        if (count >= 2 && topColor != color)
            return false;

        return true;
    }

    /// <summary>
    /// White's home is 19 to 24 and black's is 1 to 6. Only checkers on points are examined, so
    /// borne-off checkers never count against this.
    /// </summary>
    public bool AreAllCheckersInHome(CheckerColor color)
    {
        if (HasCheckerOnBar(color)) return false;

        foreach (KeyValuePair<string, Transform> pair in points)
        {
            // int.Parse throws a FormatException for a key that does not end in digits after its
            // first character.
            int pointNumber = int.Parse(pair.Key.Substring(1));

            foreach (Transform child in pair.Value)
            {
                Checker checker = child.GetComponent<Checker>();
                if (checker == null || checker.checkerColor != color) continue;

                if (color == CheckerColor.White)
                {
                    if (pointNumber < 19 || pointNumber > 24)
                        return false;
                }
                else
                {
                    if (pointNumber < 1 || pointNumber > 6)
                        return false;
                }
            }
        }

        return true;
    }
    /// <summary>
    /// For white, any own checker on a lower point counts as behind; for black, any on a higher
    /// point. Every cached point is scanned, not only the home board.
    /// </summary>
    public bool HasCheckerBehind(CheckerColor color, int pointNumber)
    {
        foreach (KeyValuePair<string, Transform> pair in points)
        {
            int checkerPoint = int.Parse(pair.Key.Substring(1));

            foreach (Transform child in pair.Value)
            {
                Checker checker = child.GetComponent<Checker>();
                if (checker == null || checker.checkerColor != color) continue;

                if (color == CheckerColor.White && checkerPoint < pointNumber)
                    return true;

                if (color == CheckerColor.Black && checkerPoint > pointNumber)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the current dice from GameController and returns false without it. With a checker on
    /// the bar, only entry moves count. Otherwise each point's top checker of this colour is tested
    /// against each available die.
    /// </summary>
    public bool HasAnyLegalMove(CheckerColor color)
    {
        if (GameController.Instance == null) return false;

        if (HasCheckerOnBar(color))
        {
            if (GameController.Instance.IsDieAvailable(GameController.Instance.CurrentDie1) && CanEnterFromBar(color, GameController.Instance.CurrentDie1))
                return true;

            if (GameController.Instance.IsDieAvailable(GameController.Instance.CurrentDie2) && CanEnterFromBar(color, GameController.Instance.CurrentDie2))
                return true;

            return false;
        }

        foreach (KeyValuePair<string, Transform> pair in points)
        {
            Checker top = GetTopChecker(pair.Key);
            if (top == null || top.checkerColor != color) continue;

            if (CanCheckerMoveWithAnyDie(top, pair.Key))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A die is tried only if GameController reports it as still available.
    /// </summary>
    private bool CanCheckerMoveWithAnyDie(Checker checker, string pointName)
    {
        if (GameController.Instance.IsDieAvailable(GameController.Instance.CurrentDie1) && CanCheckerMoveWithDie(checker, pointName, GameController.Instance.CurrentDie1))
            return true;

        if (GameController.Instance.IsDieAvailable(GameController.Instance.CurrentDie2) && CanCheckerMoveWithDie(checker, pointName, GameController.Instance.CurrentDie2))
            return true;
        return false;
    }

    /// <summary>
    /// Bear-off is tested before the normal move. Example: white on P22 with die 3 has exit
    /// distance 3 and may bear off. With die 5 it may bear off only if no white checker sits on a
    /// lower point.
    /// </summary>
    private bool CanCheckerMoveWithDie(Checker checker, string pointName, int die)
    {
        if (checker == null || die <= 0) return false;

        int currentPoint = int.Parse(pointName.Substring(1));

        // Hazır (border-off) oyuncu için özel kurallar:
        if (AreAllCheckersInHome(checker.checkerColor))
        {
            int distanceToExit = (checker.checkerColor == CheckerColor.White)
                ? (25 - currentPoint)   // beyaz: İç Saha'dan dışarı kaç adım
                : currentPoint;          // siyah: İç Saha'dan dışarı kaç adım
            // Normal: zar çıkış mesafesine eşit (p24 beyaz / p1 siyah için full die)
            if (die == distanceToExit) return true;
            // Büyük zar: eşikten büyük, arkada taş yok
            if (die > distanceToExit && !HasCheckerBehind(checker.checkerColor, currentPoint))
                return true;
        }

        // If the bear-off test fails, a normal move is still tried. Targets outside 1 to 24 are
        // rejected.
        int targetPoint = checker.checkerColor == CheckerColor.White
            ? currentPoint + die
            : currentPoint - die;

        if (targetPoint < 1 || targetPoint > 24) return false;

        string targetName = "P" + targetPoint.ToString("00");

        int count = GetCheckerCount(targetName);
        CheckerColor topColor = GetTopCheckerColor(targetName);

        if (count >= 2 && topColor != checker.checkerColor)
            return false;

        return true;
    }
    public bool HasLegalMoveWithDie(CheckerColor color, int die)
    {
        if (die <= 0) return false;

        if (HasCheckerOnBar(color))
        {
            return CanEnterFromBar(color, die);
        }

        foreach (KeyValuePair<string, Transform> pair in points)
        {
            Checker top = GetTopChecker(pair.Key);
            if (top == null || top.checkerColor != color) continue;

            if (CanCheckerMoveWithDie(top, pair.Key, die))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns 0 for doubles or invalid dice, meaning no die is forced. Example with dice 6 and 2:
    /// if only playing the 2 first lets the 6 be played after, it returns 2. If both orders work,
    /// it returns 0.
    /// </summary>
    public int GetRequiredFirstDieByUsageRule(CheckerColor color, int die1, int die2)
    {
        if (die1 <= 0 || die2 <= 0 || die1 == die2) return 0;

        RuleBoardState state = BuildRuleBoardState();
        int higher = Mathf.Max(die1, die2);
        int lower = Mathf.Min(die1, die2);

        List<RuleMove> higherMoves = GenerateRuleMoves(state, color, higher);
        List<RuleMove> lowerMoves = GenerateRuleMoves(state, color, lower);

        bool higherCanUseSecond = CanUseSecondDieAfterAnyMove(state, color, higherMoves, lower);
        bool lowerCanUseSecond = CanUseSecondDieAfterAnyMove(state, color, lowerMoves, higher);

        // Standart doğruluk kuralı: önce hangi zarla başlarsan ikinciyi de tam oynayabilirsin?
        // İki opsiyon da çalışıyorsa pozisyon bir sıra zorlamaz.
        if (higherCanUseSecond || lowerCanUseSecond)
        {
            // Exactly one order that allows both dice forces that order's first die.
            if (higherCanUseSecond && !lowerCanUseSecond) return higher;
            if (!higherCanUseSecond && lowerCanUseSecond) return lower;
            return 0;
        }

        // Hiçbir sırası tam oynanamıyorsa tavla en fazla hareketi yapabilen sırayı zorlar.
        if (higherMoves.Count > 0) return higher;
        // If neither order plays both dice and the higher die has no move, the lower is forced
        // when it has one. With no moves at all it returns 0.
        if (lowerMoves.Count > 0) return lower;
        return 0;
    }

    /// <summary>
    /// Wraps the general check with a list holding exactly the two dice.
    /// </summary>
    public bool IsFirstMoveAllowedByUsageRule(CheckerColor color, string sourceName, string targetName, int selectedDie, int die1, int die2)
    {
        List<int> availableDice = new List<int> { die1, die2 };
        return IsMoveAllowedByUsageRule(color, sourceName, targetName, selectedDie, availableDice);
    }

    /// <summary>
    /// The requested move must be among the moves generated for selectedDie and that die must be
    /// among the positive available dice. It is accepted only if playing it still allows the most
    /// dice this turn. For example, with four 4s and a maximum of 3, a move after which two more
    /// can be played gives 1 + 2 = 3 and passes.
    /// </summary>
    public bool IsMoveAllowedByUsageRule(CheckerColor color, string sourceName, string targetName, int selectedDie, IReadOnlyList<int> availableDice)
    {
        if (availableDice == null || availableDice.Count == 0) return false;

        RuleBoardState state = BuildRuleBoardState();
        List<RuleMove> allMoves = GenerateRuleMoves(state, color, selectedDie);
        // A source of BAR becomes -1 and a target of this colour's bear-off becomes 0, matching
        // the encoding of generated moves.
        if (!TryParseRuleLocation(sourceName, color, true, out int source) ||
            !TryParseRuleLocation(targetName, color, false, out int target))
            return false;

        // Casting to nullable lets FirstOrDefault return null on no match. Otherwise the default
        // struct (source 0, target 0) would be returned.
        RuleMove? requestedMove = allMoves.Cast<RuleMove?>().FirstOrDefault(move => move.HasValue && move.Value.source == source && move.Value.target == target);
        if (!requestedMove.HasValue) return false;

        List<int> afterDice = availableDice.Where(die => die > 0).ToList();
        int removeIndex = afterDice.FindIndex(die => die == selectedDie);
        if (removeIndex < 0) return false;

        // The maximum is computed on the full dice list, before the selected die is removed.
        int maximumDiceThisTurn = GetMaximumPlayableDiceCount(state, color, afterDice);

        if (maximumDiceThisTurn == 1 && afterDice.Distinct().Count() > 1)
        {
            // When only one die can be played at all, the highest distinct die with any move must
            // be the one used. Example: dice 5 and 3 with a maximum of 1, both playable: only 5 is
            // accepted.
            int playableAlternative = afterDice.Distinct().Where(die => GenerateRuleMoves(state, color, die).Count > 0).DefaultIfEmpty(0).Max();
            if (selectedDie != playableAlternative) return false;
        }

        afterDice.RemoveAt(removeIndex);
        RuleBoardState next = ApplyRuleMove(state, color, requestedMove.Value);
        int remainingWithoutThisMove = GetMaximumPlayableDiceCount(next, color, afterDice);

        return 1 + remainingWithoutThisMove == maximumDiceThisTurn;
    }

    /// <summary>
    /// Depth-first search over every die and every move for it, returning the longest chain played.
    /// The tried set expands each die value once per level, so four 4s branch by move rather than
    /// by permutation. Work grows roughly as moves raised to the number of dice.
    /// </summary>
    private int GetMaximumPlayableDiceCount(RuleBoardState state, CheckerColor color, List<int> remainingDice)
    {
        if (remainingDice == null || remainingDice.Count == 0) return 0;

        int best = 0;
        HashSet<int> tried = new HashSet<int>();

        for (int i = 0; i < remainingDice.Count; i++)
        {
            int die = remainingDice[i];
            if (!tried.Add(die)) continue;

            List<RuleMove> moves = GenerateRuleMoves(state, color, die);
            if (moves.Count == 0) continue;

            List<int> rest = new List<int>(remainingDice);
            rest.RemoveAt(i);

            foreach (RuleMove move in moves)
            {
                RuleBoardState next = ApplyRuleMove(state, color, move);
                int total = 1 + GetMaximumPlayableDiceCount(next, color, rest);
                best = Mathf.Max(best, total);
            }
        }

        return best;
    }

    /// <summary>
    /// Counts checkers per point from each point's children, and the bars by colour. It calls
    /// PrepareBoard first, so it works even before InitializeBoard.
    /// </summary>
    private RuleBoardState BuildRuleBoardState()
    {
        PrepareBoard();
        RuleBoardState state = new RuleBoardState();

        foreach (KeyValuePair<string, Transform> pair in points)
        {
            int pointNumber = int.Parse(pair.Key.Substring(1));
            foreach (Transform child in pair.Value)
            {
                Checker checker = child.GetComponent<Checker>();
                if (checker == null) continue;

                if (checker.checkerColor == CheckerColor.White)
                    state.white[pointNumber]++;
                else
                    state.black[pointNumber]++;
            }
        }

        state.whiteBar = CountRuleBarCheckers(whiteBar, CheckerColor.White);
        state.blackBar = CountRuleBarCheckers(blackBar, CheckerColor.Black);
        return state;
    }

    private int CountRuleBarCheckers(Transform bar, CheckerColor color)
    {
        if (bar == null) return 0;

        int count = 0;
        foreach (Transform child in bar)
        {
            Checker checker = child.GetComponent<Checker>();
            if (checker != null && checker.checkerColor == color)
                count++;
        }

        return count;
    }

    /// <summary>
    /// With a checker on the bar, only the single entry move is offered, if open. Otherwise there
    /// is at most one move per occupied point. Example: black on P04 with die 6 targets -2, and
    /// since 6 &gt; 4 it may bear off only if P05 and P06 hold no black checker.
    /// </summary>
    private List<RuleMove> GenerateRuleMoves(RuleBoardState state, CheckerColor color, int die)
    {
        List<RuleMove> moves = new List<RuleMove>();
        if (die <= 0) return moves;

        int bar = color == CheckerColor.White ? state.whiteBar : state.blackBar;
        if (bar > 0)
        {
            int target = color == CheckerColor.White ? die : 25 - die;
            if (!IsRulePointBlocked(state, color, target))
                moves.Add(new RuleMove { source = -1, target = target });
            return moves;
        }

        int[] own = color == CheckerColor.White ? state.white : state.black;
        bool allHome = AreAllRuleCheckersHome(state, color);

        for (int point = 1; point <= 24; point++)
        {
            if (own[point] <= 0) continue;

            int target = color == CheckerColor.White ? point + die : point - die;
            if (target >= 1 && target <= 24)
            {
                if (!IsRulePointBlocked(state, color, target))
                    moves.Add(new RuleMove { source = point, target = target });
                // An in-range target never also produces a bear-off move, even when it is blocked.
                continue;
            }

            if (!allHome) continue;

            int exitDistance = color == CheckerColor.White ? 25 - point : point;
            bool exactEnough = die == exitDistance || (die > exitDistance && !HasRuleCheckerBehind(state, color, point));
            if (exactEnough)
                moves.Add(new RuleMove { source = point, target = 0 });
        }

        return moves;
    }

    /// <summary>
    /// True as soon as any first move leaves at least one move for the second die.
    /// </summary>
    private bool CanUseSecondDieAfterAnyMove(RuleBoardState state, CheckerColor color, List<RuleMove> firstMoves, int secondDie)
    {
        foreach (RuleMove move in firstMoves)
        {
            RuleBoardState next = ApplyRuleMove(state, color, move);
            if (GenerateRuleMoves(next, color, secondDie).Count > 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Works on a clone. The source or bar is decremented, bearing off returns without placing the
    /// checker, and a lone enemy checker on the target is moved to its bar before the mover lands.
    /// </summary>
    private RuleBoardState ApplyRuleMove(RuleBoardState original, CheckerColor color, RuleMove move)
    {
        RuleBoardState next = original.Clone();
        int[] own = color == CheckerColor.White ? next.white : next.black;
        int[] enemy = color == CheckerColor.White ? next.black : next.white;

        if (move.source == -1)
        {
            if (color == CheckerColor.White) next.whiteBar--;
            else next.blackBar--;
        }
        else
        {
            own[move.source]--;
        }

        if (move.target == 0)
            return next;

        if (enemy[move.target] == 1)
        {
            enemy[move.target] = 0;
            if (color == CheckerColor.White) next.blackBar++;
            else next.whiteBar++;
        }

        own[move.target]++;
        return next;
    }

    /// <summary>
    /// A point is blocked by two or more enemy checkers. One enemy checker can be hit.
    /// </summary>
    private bool IsRulePointBlocked(RuleBoardState state, CheckerColor color, int point)
    {
        int[] enemy = color == CheckerColor.White ? state.black : state.white;
        return enemy[point] >= 2;
    }

    /// <summary>
    /// Any checker on the bar, or any checker outside 19 to 24 (white) or 1 to 6 (black), means not
    /// all are home.
    /// </summary>
    private bool AreAllRuleCheckersHome(RuleBoardState state, CheckerColor color)
    {
        int bar = color == CheckerColor.White ? state.whiteBar : state.blackBar;
        if (bar > 0) return false;

        int[] own = color == CheckerColor.White ? state.white : state.black;
        int first = color == CheckerColor.White ? 19 : 1;
        int last = color == CheckerColor.White ? 24 : 6;

        for (int point = 1; point <= 24; point++)
        {
            if (own[point] <= 0) continue;
            if (point < first || point > last) return false;
        }

        return true;
    }

    /// <summary>
    /// Only the home board is scanned. White on 21 checks 19 and 20. Black on 3 checks 6, 5 and 4.
    /// </summary>
    private bool HasRuleCheckerBehind(RuleBoardState state, CheckerColor color, int point)
    {
        int[] own = color == CheckerColor.White ? state.white : state.black;

        if (color == CheckerColor.White)
        {
            for (int behind = 19; behind < point; behind++)
                if (own[behind] > 0) return true;
        }
        else
        {
            for (int behind = 6; behind > point; behind--)
                if (own[behind] > 0) return true;
        }

        return false;
    }

    /// <summary>
    /// P07 parses to 7 and only P01 to P24 pass. A target on the other colour's bear-off, a
    /// bear-off used as a source, or BAR used as a target are all rejected.
    /// </summary>
    private bool TryParseRuleLocation(string location, CheckerColor color, bool isSource, out int value)
    {
        value = 0;

        if (isSource && location == "BAR")
        {
            value = -1;
            return true;
        }

        if (!isSource && (location == "BEAR_OFF_WHITE" || location == "BEAR_OFF_BLACK"))
        {
            bool matchesColor = (color == CheckerColor.White && location == "BEAR_OFF_WHITE") ||
                                (color == CheckerColor.Black && location == "BEAR_OFF_BLACK");
            value = 0;
            return matchesColor;
        }

        return location != null && location.StartsWith("P") && int.TryParse(location.Substring(1), out value) && value >= 1 && value <= 24;
    }

    // -------- AI / bot entegrasyonu --------

    // Mevcut tahta + toplanan pulları TavlaBot.Position'a çevirir.
    public TavlaBot.Position BuildBotPosition()
    {
        // Bar and point counts come from the rule state, and borne-off counts from this
        // component's counters.
        RuleBoardState rules = BuildRuleBoardState();
        TavlaBot.Position pos = new TavlaBot.Position
        {
            whiteBar = rules.whiteBar,
            blackBar = rules.blackBar,
            whiteOff = whiteBearOffCount,
            blackOff = blackBearOffCount
        };
        // Array.Copy requires pos.white and pos.black to hold at least 25 entries.
        System.Array.Copy(rules.white, pos.white, 25);
        System.Array.Copy(rules.black, pos.black, 25);
        return pos;
    }

    // Botun bir ply'ını gerçek tahtaya uygular: source (-1=bar), target (0=toplama).
    // Başarılıysa true; geçersiz hamlede false.
    public bool ExecuteBotPly(CheckerColor color, int source, int target)
    {
        // Takes the top checker of the given colour from the bar, or the top checker of the source
        // point. The move fails if that checker belongs to the other colour.
        PrepareBoard();

        Checker mover = source == -1
            ? GetTopCheckerOnBar(color)
            : GetTopChecker("P" + source.ToString("00"));

        if (mover == null || mover.checkerColor != color)
            return false;

        // Toplama
        if (target == 0)
        {
            // Bearing off here checks only the checker's colour, not distance or home rules.
            BearOffChecker(mover, true);
            return true;
        }

        string targetPointName = "P" + target.ToString("00");
        if (!points.ContainsKey(targetPointName)) return false;

        int targetCount = GetCheckerCount(targetPointName);
        CheckerColor targetTopColor = GetTopCheckerColor(targetPointName);

        // Rakip iki ve üzeri nokta, normal hamlede bloklanır.
        if (targetCount >= 2 && targetTopColor != color)
            return false;

        // Tek rakip pulu kırılıp bara gönderilir.
        if (targetCount == 1 && targetTopColor != color)
        {
            // The hit runs before the move, so GetTopChecker in HitCheckerAtPoint picks the lone
            // enemy checker and not the arriving one.
            HitCheckerAtPoint(targetPointName);
        }

        MoveChecker(mover, targetPointName, true);
        return true;
    }

    /// <summary>
    /// An unknown point name counts as 0.
    /// </summary>
    public int GetCheckerCount(string pointName)
    {
        if (!points.ContainsKey(pointName)) return 0;
        return GetCheckerCountOnTransform(points[pointName]);
    }

    private int GetCheckerCountOnTransform(Transform parent)
    {
        int count = 0;
        foreach (Transform child in parent)
        {
            if (child.GetComponent<Checker>() != null) count++;
        }
        return count;
    }

    /// <summary>
    /// Returns the last checker child of the point, whatever its colour.
    /// </summary>
    public Checker GetTopChecker(string pointName)
    {
        if (!points.ContainsKey(pointName)) return null;

        Transform point = points[pointName];

        for (int i = point.childCount - 1; i >= 0; i--)
        {
            Checker checker = point.GetChild(i).GetComponent<Checker>();
            if (checker != null) return checker;
        }

        return null;
    }

    /// <summary>
    /// An empty or unknown point reports White. Callers check a count of two or more alongside it,
    /// so this default never decides a block.
    /// </summary>
    public CheckerColor GetTopCheckerColor(string pointName)
    {
        Checker checker = GetTopChecker(pointName);
        if (checker == null) return CheckerColor.White;
        return checker.checkerColor;
    }

    /// <summary>
    /// Clears and refills the list, so snapshot.checkers must be non-null. Points are written in
    /// dictionary order. stackIndex restarts for each container while saveOrder runs on across
    /// points, bars and bear-off areas. Both bars share the BAR location and differ only by colour.
    /// </summary>
    public void WriteToSnapshot(GameSnapshot snapshot)
    {
        snapshot.whiteBearOffCount = whiteBearOffCount;
        snapshot.blackBearOffCount = blackBearOffCount;
        snapshot.checkers.Clear();

        int saveOrder = 0;

        foreach (KeyValuePair<string, Transform> pair in points)
        {
            int stackIndex = 0;

            foreach (Transform child in pair.Value)
            {
                Checker checker = child.GetComponent<Checker>();
                if (checker == null) continue;

                snapshot.checkers.Add(new CheckerSaveData
                {
                    checkerId = checker.checkerId,
                    location = pair.Key,
                    color = checker.checkerColor,
                    stackIndex = stackIndex,
                    saveOrder = saveOrder++
                });

                stackIndex++;
            }
        }

        WriteBarToSnapshot(snapshot, whiteBar, "BAR", CheckerColor.White, ref saveOrder);
        WriteBarToSnapshot(snapshot, blackBar, "BAR", CheckerColor.Black, ref saveOrder);

        WriteBearOffToSnapshot(snapshot, whiteBearOffArea, "BEAR_OFF_WHITE", CheckerColor.White, ref saveOrder);
        WriteBearOffToSnapshot(snapshot, blackBearOffArea, "BEAR_OFF_BLACK", CheckerColor.Black, ref saveOrder);
    }
    /// <summary>
    /// Only checkers of the given colour are written, so a bar holding both colours is written
    /// correctly by two calls.
    /// </summary>
    private void WriteBarToSnapshot(GameSnapshot snapshot, Transform bar, string location, CheckerColor color, ref int saveOrder)
    {
        if (bar == null) return;

        int stackIndex = 0;

        foreach (Transform child in bar)
        {
            Checker checker = child.GetComponent<Checker>();
            if (checker == null) continue;
            if (checker.checkerColor != color) continue;

            snapshot.checkers.Add(new CheckerSaveData
            {
                checkerId = checker.checkerId,
                location = location,
                color = color,
                stackIndex = stackIndex,
                saveOrder = saveOrder++
            });

            stackIndex++;
        }
    }
    /// <summary>
    /// Does nothing until the board is prepared, because no points are cached before then.
    /// </summary>
    public void RefreshStackLayout()
    {
        if (!boardPrepared) return;
        RepositionAllCheckers();
    }

    private void RepositionAllCheckers()
    {
        foreach (var pair in points)
            RepositionPoint(pair.Key);
    }

    /// <summary>
    /// Rebuilds the whole board from the snapshot. It stops the remote tween so the tween does not
    /// move destroyed or rebuilt checkers, destroys all checkers, sets counters, spawns by
    /// saveOrder, then restacks points and refreshes the texts.
    /// </summary>
    public void LoadFromSnapshot(GameSnapshot snapshot)
    {
        if (!IsSnapshotValid(snapshot, "tam tahta yüklemesi"))
            return;

        PrepareBoard();

        // Aktif animasyon yeni tahta yüklemesiyle yarışmasın.
        if (remoteBoardRoutine != null)
        {
            StopCoroutine(remoteBoardRoutine);
            remoteBoardRoutine = null;
        }

        ClearAllCheckers();

        whiteBearOffCount = snapshot.whiteBearOffCount;
        blackBearOffCount = snapshot.blackBearOffCount;

        // Each spawn is appended as the last child, so saveOrder restores the recorded stacking
        // order.
        foreach (CheckerSaveData data in snapshot.checkers.OrderBy(c => c.saveOrder))
        {
            GameObject prefab = data.color == CheckerColor.White
                ? whiteCheckerPrefab
                : blackCheckerPrefab;

            if (data.location == "BAR")
            {
                SpawnCheckerToBar(prefab, data.color, data.checkerId);
            }
            else if (data.location == "BEAR_OFF_WHITE" || data.location == "BEAR_OFF_BLACK")
            {
                SpawnCheckerToBearOff(prefab, data.color, data.checkerId);
            }
            else
            {
                SpawnSingleCheckerToPoint(data.location, prefab, data.color, data.checkerId);
            }
        }
        RepositionAllPoints();
        RepositionAllCheckers();

        UpdateBearOffTexts();
    }

    /// <summary>
    /// The slot comes from the count after instantiation, so the third checker on a bar gets y 76.
    /// Without a bar, nothing is spawned.
    /// </summary>
    private void SpawnCheckerToBar(GameObject prefab, CheckerColor color, string checkerId)
    {
        Transform bar = color == CheckerColor.White ? whiteBar : blackBar;

        if (bar == null) return;

        GameObject checkerObject = Instantiate(prefab, bar);

        Checker checker = checkerObject.GetComponent<Checker>();
        if (checker == null)
        {
            checker = checkerObject.AddComponent<Checker>();
        }
        checker.Init("BAR", color, checkerId);

        RectTransform rect = checkerObject.GetComponent<RectTransform>();
        int barIndex = GetCheckerCountOnTransform(bar) - 1;

        rect.anchoredPosition = new Vector2(0, barIndex * 38f);
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
    }
    private void RepositionAllPoints()
    {
        foreach (var pair in points)
            RepositionPoint(pair.Key);
    }
    /// <summary>
    /// The y offset uses the colour's current bear-off counter minus one, never below zero, times
    /// 4, and not the number of children.
    /// </summary>
    private void SpawnCheckerToBearOff(GameObject prefab, CheckerColor color, string checkerId)
    {
        Transform area = color == CheckerColor.White ? whiteBearOffArea : blackBearOffArea;

        if (area == null) return;

        GameObject checkerObject = Instantiate(prefab, area);

        Checker checker = checkerObject.GetComponent<Checker>();
        if (checker == null)
        {
            checker = checkerObject.AddComponent<Checker>();
        }
        checker.Init(color == CheckerColor.White ? "BEAR_OFF_WHITE" : "BEAR_OFF_BLACK", color, checkerId);

        RectTransform rect = checkerObject.GetComponent<RectTransform>();

        int currentCount = color == CheckerColor.White
            ? whiteBearOffCount
            : blackBearOffCount;

        rect.anchoredPosition = new Vector2(0f, Mathf.Max(0, currentCount - 1) * 4f);
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Uses a fixed 38-unit step. Callers restack afterwards with compressed spacing.
    /// </summary>
    private void SpawnSingleCheckerToPoint(string pointName, GameObject prefab, CheckerColor color, string checkerId)
    {
        if (!points.ContainsKey(pointName)) return;

        Transform point = points[pointName];

        GameObject checkerObject = Instantiate(prefab, point);

        Checker checker = checkerObject.GetComponent<Checker>();
        if (checker == null)
        {
            checker = checkerObject.AddComponent<Checker>();
        }
        checker.Init(pointName, color, checkerId);

        RectTransform rect = checkerObject.GetComponent<RectTransform>();

        int stackIndex = GetCheckerCountOnTransform(point) - 1;
        RectTransform pointRect = point.GetComponent<RectTransform>();
        bool isTopHalf = pointRect != null && pointRect.anchoredPosition.y > 0f;
        rect.anchoredPosition = new Vector2(0, isTopHalf ? -stackIndex * 38f : stackIndex * 38f);
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
    }
    /// <summary>
    /// DestroyImmediate removes objects at once, so spawning or scene searches in the same frame no
    /// longer see them. Destroy would leave them until the end of the frame.
    /// </summary>
    private void ClearAllCheckers()
    {
        // inactive dahil tüm checker'ları düzgün temizle
        List<Checker> allCheckers = FindObjectsByType<Checker>(FindObjectsInactive.Include, FindObjectsSortMode.None).ToList();

        foreach (Checker checker in allCheckers)
        {
            if (checker != null)
                DestroyImmediate(checker.gameObject);
        }
    }
    private void ApplyBearOffCounterLayout()
    {
        PositionBearOffCounter(whiteBearOffCountText, whiteBearOffArea);
        PositionBearOffCounter(blackBearOffCountText, blackBearOffArea);
    }

    /// <summary>
    /// Centres anchors and pivot, then offsets the label 137 units up when the area's y is at or
    /// above 0, or 92 units down otherwise. The box is fixed at 70 by 54 with autosize between 26
    /// and 44. raycastTarget is off, so the label does not catch pointer input.
    /// </summary>
    private static void PositionBearOffCounter(TMPro.TMP_Text counter, Transform bearOffArea)
    {
        if (counter == null || bearOffArea == null) return;

        RectTransform counterRect = counter.rectTransform;
        RectTransform areaRect = bearOffArea as RectTransform;
        if (counterRect == null || areaRect == null) return;

        // Üst toplama alanında yazı tam taşlarla çakışmasın; üstteki taşların çok üstüne çıkmasın.
        float aboveArea = areaRect.anchoredPosition.y >= 0f ? 1f : -1f;
        counterRect.anchorMin = new Vector2(0.5f, 0.5f);
        counterRect.anchorMax = new Vector2(0.5f, 0.5f);
        counterRect.pivot = new Vector2(0.5f, 0.5f);
        float counterOffset = aboveArea > 0f ? 137f : 92f;
        counterRect.anchoredPosition = new Vector2(0f, aboveArea * counterOffset);
        counterRect.sizeDelta = new Vector2(70f, 54f);
        counter.alignment = TMPro.TextAlignmentOptions.Center;
        counter.enableAutoSizing = true;
        counter.fontSizeMin = 26f;
        counter.fontSizeMax = 44f;
        counter.raycastTarget = false;
    }

    /// <summary>
    /// No tween: after reparenting without keeping world position and restacking, the checker goes
    /// straight to its stack slot. Both old and new points are restacked, and the sound follows.
    /// </summary>
    public void PlaceDraggedCheckerDirectly(Checker checker, string targetPointName)
    {
        if (checker == null) return;

        if (!points.ContainsKey(targetPointName))
        {
            Debug.LogWarning("Sürükleme hedef noktası bulunamadı: " + targetPointName);
            return;
        }

        string oldPointName = checker.currentPointName;

        checker.transform.SetParent(points[targetPointName], false);
        checker.Init(targetPointName, checker.checkerColor);

        if (!string.IsNullOrEmpty(oldPointName) && points.ContainsKey(oldPointName))
        {
            RepositionPoint(oldPointName);
        }

        RepositionPoint(targetPointName);
        PlayCheckerPlacementSound();

        Debug.Log("Sürüklenen pul animasyonsuz yerleştirildi: " + oldPointName + " -> " + targetPointName);
    }

    /// <summary>
    /// Two calls 0.1 s apart play once, because the second falls within the 0.25 s cooldown.
    /// </summary>
    private void PlayCheckerPlacementSound()
    {
        if (Time.unscaledTime - lastCheckerPlacementSoundTime < checkerPlacementSoundCooldown)
            return;

        lastCheckerPlacementSoundTime = Time.unscaledTime;
        GameAudio.PlaySfx(checkerPlacementClip);
    }
    /// <summary>
    /// Iterates backwards because DestroyImmediate removes each child at once and shifts the
    /// indexes of later children.
    /// </summary>
    private void ClearCheckersInParent(Transform parent)
    {
        if (parent == null) return;

        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);

            Checker checker = child.GetComponent<Checker>();
            if (checker != null)
            {
                DestroyImmediate(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Writes only checkers of the given colour, in sibling order, with stackIndex counting up from
    /// 0.
    /// </summary>
    private void WriteBearOffToSnapshot(GameSnapshot snapshot, Transform area, string location, CheckerColor color, ref int saveOrder)
    {
        if (area == null) return;

        int stackIndex = 0;

        foreach (Transform child in area)
        {
            Checker checker = child.GetComponent<Checker>();
            if (checker == null) continue;
            if (checker.checkerColor != color) continue;

            snapshot.checkers.Add(new CheckerSaveData
            {
                checkerId = checker.checkerId,
                location = location,
                color = color,
                stackIndex = stackIndex,
                saveOrder = saveOrder++
            });

            stackIndex++;
        }
    }
    /// <summary>
    /// Bear-off rects are tested first. Board3DView, when present, resolves everything else from
    /// the same position. Otherwise the nearest cached point wins, and nothing within 180 units
    /// returns an empty name.
    /// </summary>
    public string GetClosestPointName(Vector3 worldPosition)
    {
        if (IsInsideRect(whiteBearOffArea, worldPosition))
            return "BEAR_OFF_WHITE";

        if (IsInsideRect(blackBearOffArea, worldPosition))
            return "BEAR_OFF_BLACK";

        if (Board3DView.Instance != null)
            return Board3DView.Instance.GetPointNameAtScreen(worldPosition);

        string closestName = "";
        float closestDistance = float.MaxValue;

        foreach (KeyValuePair<string, Transform> pair in points)
        {
            float distance = Vector3.Distance(worldPosition, pair.Value.position);

            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestName = pair.Key;
            }
        }

        if (closestDistance > 180f)
            return "";

        return closestName;
    }

    /// <summary>
    /// Converts the world position into the rect's local space, so rotation and scale of the board
    /// are taken into account.
    /// </summary>
    private static bool IsInsideRect(Transform target, Vector3 worldPosition)
    {
        RectTransform rect = target as RectTransform;
        if (rect == null) return false;

        Vector3 local = rect.InverseTransformPoint(worldPosition);
        return rect.rect.Contains(new Vector2(local.x, local.y));
    }
}
