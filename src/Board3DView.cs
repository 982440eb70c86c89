using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Renders the loaded board as a real 3D object: a tavla with checkers and
/// dice that are 3D models lying on the surface. The 3D object is not scaled
/// by hand: it is fitted into the BoardPanel UI area, and a camera is placed
/// so that its footprint fills that area (board width to panel width, board
/// depth to panel height). This script only MIRRORS the existing game logic
/// (Checker placement, dice rolls) onto 3D objects each frame, so all game
/// rules and drag behaviour stay in the original scripts.
/// </summary>
[DefaultExecutionOrder(500)]
public sealed class Board3DView : MonoBehaviour
{
    [Header("3B nesneler")]
    [SerializeField] private Camera viewCamera;
    [SerializeField] private Transform board;
    [SerializeField] private Mesh checkerMesh;
    [SerializeField] private Material[] whiteCheckerMaterials;
    [SerializeField] private Material[] blackCheckerMaterials;
    [SerializeField] private Mesh dieMesh;
    [SerializeField] private Material dieMaterial;

    [Header("Ayarlar")]
    [SerializeField, Range(0.8f, 1f)] private float fit = 0.97f;
    [Tooltip("Sürüklenen veya hareket eden pulun çuhadan yüksekliği. Yaslanmış yığınların üstünden geçecek kadar olmalı.")]
    [SerializeField] private float dragLift = 1.15f;
    [SerializeField] private float settleSpeed = 16f;

    [Header("Arayüz bağlantıları")]
    [Tooltip("3B tahtanın ekranda sığdırılacağı alan.")]
    [SerializeField] private RectTransform boardPanel;
    [Tooltip("Beyaz oyuncu için 180° dönen arayüz kökü.")]
    [SerializeField] private RectTransform uiBoardRoot;
    [SerializeField] private RectTransform pointsParent;
    [Tooltip("Tahtanın sağına, dışına alt alta dizilen düğmeler (üstte Onay).")]
    [SerializeField] private RectTransform acceptButton;
    [SerializeField] private RectTransform undoButton;

    private const int KindPoint = 0, KindBar = 1, KindBearOff = 2, KindFloating = 3;
    private const float MovingSpeed = 0.8f;
    private const float MovingHoldSeconds = 0.06f;

    private readonly Dictionary<Checker, CheckerVisual> checkerVisuals = new Dictionary<Checker, CheckerVisual>();
    private readonly List<Checker> removeBuffer = new List<Checker>();
    private readonly List<DieVisual> dice = new List<DieVisual>();
    private readonly Vector3[] corners = new Vector3[4];
    private readonly RectTransform[] pointRects = new RectTransform[25];
    private Transform checkerRoot;
    private Transform diceRoot;
    private bool diceCollected;
    private int lastDiceRollSerial = -1;

    // Cached view layout (refreshed only when the view size actually changes).
    private float uiPerWorld;

    public static Board3DView Instance { get; private set; }

    /// <summary>Y of the felt surface in world space.</summary>
    private float BoardY => board != null ? board.position.y : 0f;

    /// <summary>
    /// Only the most recently enabled view is exposed; OnDisable clears it only if it is still this
    /// one.
    /// </summary>
    private void OnEnable() => Instance = this;

    private void OnDisable()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        // Give the camera its own projection back.
        if (viewCamera != null)
        {
            // Setting projectionMatrix overrides the camera's own projection until it is reset, so
            // a disabled view must hand it back.
            viewCamera.ResetProjectionMatrix();
        }
    }

    private void Start()
    {
        ApplyLook();
        CreateBrandMarks();
        EnsureLayout();
    }

    private void ApplyLook()
    {
        // Pick up the skin's tavla set (no-op when none is assigned).
        Texture2D felt = GameLooks.TavlaTexture("board");
        if (felt != null && board != null && board.TryGetComponent<MeshRenderer>(out MeshRenderer boardRenderer))
        {
            Material[] materials = boardRenderer.materials;
            // Only the first two material slots take the felt texture; further slots keep their
            // own.
            for (int i = 0; i < materials.Length && i < 2; i++)
            {
                materials[i].mainTexture = felt;
            }

            boardRenderer.materials = materials;
        }

        Texture2D darkChecker = GameLooks.TavlaTexture("checker_dark");
        if (darkChecker != null && blackCheckerMaterials != null && blackCheckerMaterials.Length >= 2)
        {
            // New materials are created so the assigned material assets themselves are not
            // retextured. The rim needs a second slot, hence the length check.
            Material faces = new Material(blackCheckerMaterials[0]) { mainTexture = darkChecker };
            Material rim = new Material(blackCheckerMaterials[1]);
            // The dark checkers' side takes the skin's side colour.
            rim.SetColor("_BaseColor", GameLooks.CurrentTavla.darkCheckerSide);
            blackCheckerMaterials = new[] { faces, rim };
        }
    }

    /// <summary>
    /// Brand marks: flat textured plates lying on the board, one on each half.
    /// </summary>
    private Transform[] brandMarks;
    private Material tintedBrand;

    private void CreateBrandMarks()
    {
        if (board == null || brandMarks != null)
        {
            return;
        }

        Material brand = Resources.Load<Material>("Brand/Board3D_Brand");
        if (brand == null)
        {
            return;
        }

        float[] xs = { 339.5f, 1018.5f };
        brandMarks = new Transform[xs.Length];
        for (int i = 0; i < xs.Length; i++)
        {
            GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Quad);
            plate.name = "Brand Mark";
            Collider plateCollider = plate.GetComponent<Collider>();
            if (plateCollider != null)
            {
                Object.Destroy(plateCollider);
            }

            plate.layer = board.gameObject.layer;
            plate.transform.SetParent(board, false);
            plate.transform.localPosition = new Vector3(Board3DLayout.X(xs[i]), 0.254f, 0f);
            // The plate is 1.35 × 1.5 units so the artwork shows whole.
            plate.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            plate.transform.localScale = new Vector3(0.27f * 5f, 0.3f * 5f, 1f);
            MeshRenderer r = plate.GetComponent<MeshRenderer>();
            r.sharedMaterial = brand;
            Color32 tint = GameLooks.CurrentTavla.brandTint;
            // An alpha of 0 means no tint, and the shared brand material is kept unchanged.
            if (tint.a > 0)
            {
                r.material = BrandMaterial(brand, tint);
            }

            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            brandMarks[i] = plate.transform;
        }
    }

    /// <summary>
    /// Material for the brand plate, with the skin's brand artwork and tint;
    /// created once and shared by all plates.
    /// </summary>
    private Material BrandMaterial(Material source, Color32 tint)
    {
        if (tintedBrand != null)
        {
            return tintedBrand;
        }

        tintedBrand = new Material(source);
        Texture2D variant = GameLooks.TavlaTexture("brand");
        if (variant != null)
        {
            tintedBrand.mainTexture = variant;
        }

        // The tint is only applied together with the skin's own artwork; otherwise the original
        // artwork stays white-lit.
        tintedBrand.SetColor("_BaseColor", variant != null ? tint : Color.white);

        // Matte print: drop the gloss.
        tintedBrand.SetFloat("_Smoothness", 0f);
        return tintedBrand;
    }

    private void LateUpdate()
    {
        if (!SyncLayout())
        {
            return;
        }

        SyncCheckers();
        SyncDice();
    }

    /// <summary>UI size of a checker disc on screen (pixels).</summary>
    public float GetCheckerUiSize()
    {
        EnsureLayout();
        return 0.92f * uiPerWorld;
    }

    /// <summary>UI spacing of a stacked checker (pixels).</summary>
    public float GetStackSpacingUi(int count)
    {
        EnsureLayout();
        return Board3DLayout.StackSpacing(count) * uiPerWorld;
    }

    /// <summary>
    /// Point under a screen position, using the camera ray onto the board
    /// plane (matches the drag movements: those are computed in 3D too).
    /// </summary>
    public string GetPointNameAtScreen(Vector3 screenPosition)
    {
        if (!EnsureLayout())
        {
            return string.Empty;
        }

        // Hits are taken on the felt top (0.25 above the board origin), the same height the point
        // bases use.
        Vector3 world = ScreenToPlane(screenPosition, BoardY + 0.25f);
        return Board3DLayout.PointNameAt(board.InverseTransformPoint(world));
    }

    private bool EnsureLayout()
    {
        // uiPerWorld stays 0 until one layout has succeeded, so this is the "already measured"
        // test.
        if (uiPerWorld > 0f)
        {
            return true;
        }

        // Rects may not be built yet on the first frame; forcing a canvas update lets the panel
        // corners be measured now.
        Canvas.ForceUpdateCanvases();
        return SyncLayout();
    }

    /// <summary>
    /// Positions the camera so the board's footprint fills the panel's screen
    /// area, keeping the object itself unscaled, and shifts the projection so
    /// the board lands in the panel's centre rather than the screen's. Then
    /// moves the UI point areas onto the 3D points. Returns false while the
    /// layout is not measurable yet.
    /// </summary>
    private bool SyncLayout()
    {
        if (viewCamera == null || board == null || boardPanel == null || pointsParent == null)
        {
            return false;
        }

        if (Screen.width <= 0 || Screen.height <= 0)
        {
            return false;
        }

        // Follow the whole tablo root rotating for the right-side player.
        bool flip = uiBoardRoot != null &&
                    Mathf.Abs(Mathf.DeltaAngle(uiBoardRoot.localEulerAngles.z, 180f)) < 1f;
        board.localRotation = flip ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;

        // Brand plates turn with the board.
        if (brandMarks != null)
        {
            Quaternion brand = (flip ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity) *
                               Quaternion.Euler(90f, 0f, 0f);
            foreach (Transform mark in brandMarks)
            {
                mark.localRotation = brand;
            }
        }

        boardPanel.GetWorldCorners(corners);
        float bottom = corners[0].y;
        float top = corners[2].y;

        // A loaded banner ad along the top edge of the screen must not cover
        // the board: fit the board below it and leave a light frame above.
        float bannerHeight = GoogleTestBannerController.LoadedBannerHeightPixels;
        float usableTop = bannerHeight > 0f ? Mathf.Min(top, Screen.height - bannerHeight) : top;
        // The 0.36-unit frame is only added when the banner actually lowered the usable top by
        // more than half a pixel.
        float topFrame = usableTop < top - 0.5f ? 0.36f : 0f;
        float panelWidth = corners[2].x - corners[0].x;
        float panelHeight = usableTop - bottom;
        if (panelWidth < 8f || panelHeight < 8f)
        {
            return false;
        }

        // Pixels per world unit, limited by whichever panel side is tighter. When the banner trims
        // the top, topFrame is taken off the board depth so the board can grow into the freed
        // frame. For example, a 1000×600 px panel and a board 10 wide by 6 deep gives min(100,
        // 100) × 0.97 = 97.
        float scale = Mathf.Min(panelWidth / Board3DLayout.BoardWidth, panelHeight / (Board3DLayout.BoardDepth - topFrame)) * fit;
        float boardWidthScreen = Board3DLayout.BoardWidth * scale;
        // This is the horizontal margin that fit leaves on each side. For example, a board 970 px
        // wide gives 970 × (1/0.97 − 1) × 0.5 ≈ 15 px. The board is shifted right by this amount
        // so its left gap matches the centred case.
        float sideOverflow = boardWidthScreen * (1f / fit - 1f) * 0.5f;
        // With side buttons the board keeps to the panel's left so the
        // buttons fit on its right.
        bool hasSideButtons = acceptButton != null || undoButton != null;
        Vector2 center = new Vector2(
            hasSideButtons
                ? corners[0].x + sideOverflow + boardWidthScreen * 0.5f
                : (corners[0].x + corners[2].x) * 0.5f,
            (bottom + usableTop) * 0.5f + topFrame * scale * 0.5f);
        float fieldOfView = viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad;
        // At distance d, half the screen height covers d·tan(fov/2) world units, and this must
        // equal Screen.height/2 pixels at `scale` px per unit. For example, 1080 px high, 100
        // px/unit and a 60° FOV give 540 / (100 × 0.577) ≈ 9.35.
        float distance = Screen.height * 0.5f / (scale * Mathf.Tan(fieldOfView));
        Vector3 target = board.position + Vector3.up * 0.25f;
        viewCamera.transform.SetPositionAndRotation(target + Vector3.up * distance, Quaternion.Euler(90f, 0f, 0f));

        // Shift the projection off-axis so the board's centre lands on the
        // computed screen centre. Only the projection is replaced, so culling
        // and near/far clip stay the camera's own.
        Matrix4x4 projection = Matrix4x4.Perspective(
            viewCamera.fieldOfView, (float)Screen.width / Screen.height,
            viewCamera.nearClipPlane, viewCamera.farClipPlane);
        // This is an off-centre offset in normalized device units, where half the screen equals 1.
        // It is negated because view-space z is negative in front of the camera. For example, a
        // centre at 3/4 of the width gives −0.5.
        projection[0, 2] = -(center.x - Screen.width * 0.5f) / (Screen.width * 0.5f);
        projection[1, 2] = -(center.y - Screen.height * 0.5f) / (Screen.height * 0.5f);
        viewCamera.projectionMatrix = projection;

        // ---- Pixels per world unit, along a board edge (measuring the
        // on-screen vector stays exact under rotation).
        Vector2 point0 = WorldToPointsLocal(board.TransformPoint(new Vector3(0f, 0.25f, 0f)));
        Vector2 point1 = WorldToPointsLocal(board.TransformPoint(new Vector3(1f, 0.25f, 0f)));
        float newUiPerWorld = Vector2.Distance(point0, point1);
        if (newUiPerWorld <= 0.0001f)
        {
            return false;
        }

        // Changes under 0.05% of the scale are ignored, so float jitter does not relayout the
        // stacks every frame.
        bool layoutChanged = Mathf.Abs(newUiPerWorld - uiPerWorld) > newUiPerWorld * 0.0005f;
        uiPerWorld = newUiPerWorld;

        // 3D reality drives the UI layout: the transparent point areas sit on
        // top of the 3D points. Only moves points that actually moved.
        for (int point = 1; point <= 24; point++)
        {
            RectTransform pointRect = GetPointRect(point);
            if (pointRect == null)
            {
                continue;
            }

            Vector2 anchor = WorldToPointsLocal(board.TransformPoint(Board3DLayout.PointBase(point)));
            Vector3 current = pointRect.localPosition;
            // 0.0004 is 0.02 px squared; smaller moves are not written, so they do not mark the
            // layout as changed.
            if ((new Vector2(current.x, current.y) - anchor).sqrMagnitude > 0.0004f)
            {
                pointRect.localPosition = new Vector3(anchor.x, anchor.y, current.z);
                layoutChanged = true;
            }
        }

        // Existing stacks are laid out again when the layout changed.
        if (layoutChanged && BoardSetup.Instance != null)
        {
            BoardSetup.Instance.RefreshStackLayout();
        }

        // Column x's and buttons depend on the measured frame, so they are
        // computed AFTER it.
        AlignCentreColumn(center.x);
        PlaceSideButtons(center.y);
        return true;
    }

    /// <summary>
    /// The BAR and bear-off areas sit ON the centre column of the 3D board,
    /// so with the 3D camera they must sit ON that column at screen level as
    /// well.
    /// </summary>
    private void AlignCentreColumn(float centreScreenX)
    {
        BoardSetup setup = BoardSetup.Instance;
        if (setup == null)
        {
            return;
        }

        AlignScreenX(setup.whiteBar, centreScreenX);
        AlignScreenX(setup.blackBar, centreScreenX);
        AlignScreenX(setup.whiteBearOffArea, centreScreenX);
        AlignScreenX(setup.blackBearOffArea, centreScreenX);
    }

    private static void AlignScreenX(Transform target, float screenX)
    {
        if (target == null || !(target.parent is RectTransform parentRect))
        {
            return;
        }

        Vector3 screen = target.position;
        // Writes below 0.05 px are skipped, so an aligned area is not touched every frame.
        if (Mathf.Abs(screen.x - screenX) < 0.05f)
        {
            return;
        }

        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentRect, new Vector2(screenX, screen.y), null, out Vector2 local))
        {
            target.localPosition = new Vector3(local.x, local.y, target.localPosition.z);
        }
    }

    /// <summary>
    /// OK/UNDO in the right margin OUTSIDE the board, stacked (OK on top,
    /// UNDO below) and vertically centred on the board.
    /// </summary>
    private void PlaceSideButtons(float centreScreenY)
    {
        if (acceptButton == null && undoButton == null)
        {
            return;
        }

        // The gap between the buttons is a share of their height; both sit
        // just right of the board's right edge.
        Vector3 crown = viewCamera.WorldToScreenPoint(
            board.position + new Vector3(Board3DLayout.BoardWidth * 0.5f, 0.62f, 0f));
        float acceptW = ScreenSize(acceptButton, out float acceptH);
        float undoW = ScreenSize(undoButton, out float undoH);
        float buttonW = Mathf.Max(acceptW, undoW);
        float gap = Mathf.Max(acceptH, undoH) * 0.08f;
        // The button centre sits half a button width plus one gap right of the board's right edge,
        // as projected at bar height.
        float x = crown.x + buttonW * 0.5f + gap;
        // The two buttons sit symmetrically around the board centre, half a gap on each side.
        SetScreenPosition(acceptButton, new Vector2(x, centreScreenY + gap * 0.5f + acceptH * 0.5f));
        SetScreenPosition(undoButton, new Vector2(x, centreScreenY - gap * 0.5f - undoH * 0.5f));
    }

    private static float ScreenSize(RectTransform rect, out float height)
    {
        height = 0f;
        if (rect == null)
        {
            return 0f;
        }

        // The sizes include canvas scaling. A null camera in the conversions below treats the
        // canvas as screen-space overlay, where world units are pixels.
        Vector3 scale = rect.lossyScale;
        height = rect.rect.height * Mathf.Abs(scale.y);
        return rect.rect.width * Mathf.Abs(scale.x);
    }

    private static void SetScreenPosition(RectTransform rect, Vector2 screen)
    {
        if (rect == null || !(rect.parent is RectTransform parentRect))
        {
            return;
        }

        Vector3 current = rect.position;
        // 0.01 is 0.1 px squared; closer positions are left as they are.
        if ((new Vector2(current.x, current.y) - screen).sqrMagnitude < 0.01f)
        {
            return;
        }

        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screen, null, out Vector2 local))
        {
            rect.localPosition = new Vector3(local.x, local.y, rect.localPosition.z);
        }
    }

    private RectTransform GetPointRect(int point)
    {
        if (pointRects[point] == null)
        {
            // Point rects are looked up once by name, P01 to P24, and cached; slot 0 is never
            // used.
            pointRects[point] = pointsParent.Find("P" + point.ToString("00")) as RectTransform;
        }

        return pointRects[point];
    }

    private Vector2 WorldToPointsLocal(Vector3 world)
    {
        Vector3 screen = viewCamera.WorldToScreenPoint(world);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(pointsParent, new Vector2(screen.x, screen.y), null, out Vector2 local);
        return local;
    }

    /// <summary>
    /// Intersection of the click ray with the plane at the given world height.
    /// </summary>
    private Vector3 ScreenToPlane(Vector3 screenPosition, float worldY)
    {
        Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPosition.x, screenPosition.y, 0f));
        if (Mathf.Abs(ray.direction.y) < 0.0001f)
        {
            return new Vector3(ray.origin.x, worldY, ray.origin.z);
        }

        float distance = (worldY - ray.origin.y) / ray.direction.y;
        return ray.origin + ray.direction * distance;
    }

    // ------------------------------------------------------------------ checkers

    private void SyncCheckers()
    {
        if (checkerMesh == null)
        {
            return;
        }

        foreach (CheckerVisual visual in checkerVisuals.Values)
        {
            visual.used = false;
        }

        // The set of checkers is re-read every frame. Visuals whose Checker no longer shows up are
        // removed below.
        Checker[] checkers = FindObjectsByType<Checker>();
        float now = Time.unscaledTime;
        float deltaTime = Time.unscaledDeltaTime;
        float checkerSize = 0.92f * uiPerWorld;

        foreach (Checker checker in checkers)
        {
            if (!checkerVisuals.TryGetValue(checker, out CheckerVisual visual))
            {
                visual = CreateCheckerVisual(checker);
                checkerVisuals[checker] = visual;
            }

            visual.used = true;

            // Hide the 2D disc but keep raycasts so drags still work.
            if (visual.graphic != null)
            {
                // Only the rendered alpha is zeroed, so the Graphic stays enabled and keeps
                // receiving raycasts.
                visual.graphic.canvasRenderer.SetAlpha(0f);
            }

            // Keep the 2D checker the size of the 3D disc on screen.
            if (visual.rect != null && Mathf.Abs(visual.rect.sizeDelta.x - checkerSize) > 0.05f)
            {
                visual.rect.sizeDelta = new Vector2(checkerSize, checkerSize);
            }

            Transform parent = checker.transform.parent;
            visual.kind = Classify(parent);
            // This is the position within the stack, counting only Checker siblings. Other
            // children of the parent are ignored.
            visual.index = CheckerSiblingIndex(checker.transform);

            // Rest height from WHERE the checker is; floating (dragged)
            // checkers are lifted.
            float restHeight;
            switch (visual.kind)
            {
                case KindPoint:
                    restHeight = 0.25f;
                    break;
                case KindBar:
                    restHeight = 0.62f;
                    break;
                case KindBearOff:
                    // Taken-off checkers pile on top of each other.
                    restHeight = 0.62f + visual.index * 0.2f;
                    break;
                default:
                    restHeight = 0.25f + dragLift;
                    break;
            }

            // Speed is measured on one fixed plane, so a change of rest height alone never reads
            // as movement.
            Vector3 hand = ScreenToPlane(checker.transform.position, BoardY + 0.25f);

            // "Moving" state: a checker counts as moving while it travels
            // faster than MovingSpeed (board units/s) and a little after it
            // stops.
            if (visual.hasLastFeltPosition && deltaTime > 0f)
            {
                float speed = (hand - visual.lastFeltPosition).magnitude / deltaTime;
                if (speed > MovingSpeed)
                {
                    visual.lastMoveTime = now;
                }
            }

            visual.lastFeltPosition = hand;
            visual.hasLastFeltPosition = true;
            // A dragged checker counts as moving no matter how fast it goes; others stay "moving"
            // for 0.06 s after their last fast frame.
            visual.moving = visual.kind == KindFloating || now - visual.lastMoveTime < MovingHoldSeconds;
            if (visual.moving)
            {
                // A moving checker is raised at least to drag height, so it passes over stacks
                // instead of through them.
                restHeight = Mathf.Max(restHeight, 0.25f + dragLift);
            }

            visual.planeY = BoardY + restHeight;

            // The position is taken FROM THE TRANSFORM, so the 3D checker
            // follows drags and animations of the 2D one.
            visual.screenPosition = checker.transform.position;
            visual.basePosition = ScreenToPlane(checker.transform.position, visual.planeY);
        }

        // Frame-rate independent, so a speed setting means the same at 60 and
        // 144 Hz.
        float poseBlend = 1f - Mathf.Exp(-deltaTime * settleSpeed);
        // Rising to a higher rest height is fast; sinking follows the settle
        // speed.
        float restBlend = 1f - Mathf.Exp(-deltaTime * 60f);
        // Smoothing of the on-screen position of resting checkers.
        float screenBlend = 1f - Mathf.Exp(-deltaTime * 26f);
        foreach (KeyValuePair<Checker, CheckerVisual> entry in checkerVisuals)
        {
            CheckerVisual visual = entry.Value;
            if (!visual.used || visual.checker == null)
            {
                removeBuffer.Add(entry.Key);
                continue;
            }

            // A resting checker that sits partly on the one below it in the
            // stack leans over it.
            float tilt = 0f;
            Vector3 tiltAxis = Vector3.right;
            if (!visual.moving && (visual.kind == KindPoint || visual.kind == KindBar) && visual.index > 0)
            {
                Checker below = PreviousSiblingChecker(visual.checker.transform);
                if (below != null && checkerVisuals.TryGetValue(below, out CheckerVisual belowVisual) && belowVisual.used)
                {
                    Vector3 offset = visual.basePosition - belowVisual.basePosition;
                    offset.y = 0f;
                    float offsetLength = offset.magnitude;
                    // Tilt applies only while the checker is offset from the one below by more
                    // than 0.02 and less than about one disc width. Beyond that the discs no
                    // longer overlap.
                    if (offsetLength > 0.02f && offsetLength < 0.90620005f)
                    {
                        // 0.2 is the rise per stacked checker, so the lean is atan(0.2 / offset),
                        // capped at 58°. For example, an offset of 0.2 gives 45°.
                        tilt = Mathf.Min(58f, Mathf.Atan2(0.2f, offsetLength) * Mathf.Rad2Deg);
                        tiltAxis = Vector3.Cross(Vector3.up, offset / offsetLength);
                    }
                }
            }

            Quaternion targetRotation = Quaternion.AngleAxis(tilt, tiltAxis) * board.rotation * Quaternion.Euler(0f, visual.yaw, 0f);
            // The centre is lifted by half a disc width times sin(tilt), so the low edge stays on
            // the surface below.
            float targetY = visual.planeY + 0.46f * Mathf.Sin(tilt * Mathf.Deg2Rad);
            // On first sight the visual snaps into place instead of easing in from the origin.
            if (!visual.placed)
            {
                visual.y = targetY;
                visual.transform.rotation = targetRotation;
                visual.placed = true;
            }
            else
            {
                visual.y = Mathf.Lerp(visual.y, targetY, targetY > visual.y ? restBlend : poseBlend);
                visual.transform.rotation = Quaternion.Slerp(visual.transform.rotation, targetRotation, poseBlend);
            }

            // Dragged checkers follow the 2D position exactly, so they do not lag behind the
            // pointer. Resting ones are smoothed.
            if (!visual.hasShownScreenPosition || visual.kind == KindFloating)
            {
                visual.shownScreenPosition = visual.screenPosition;
                visual.hasShownScreenPosition = true;
            }
            else
            {
                visual.shownScreenPosition = Vector2.Lerp(visual.shownScreenPosition, visual.screenPosition, screenBlend);
            }

            Vector3 position = ScreenToPlane(visual.shownScreenPosition, visual.y);
            visual.transform.position = new Vector3(position.x, visual.y, position.z);
        }

        // Removal waits until after the loop, because the dictionary cannot change while it is
        // being enumerated.
        foreach (Checker gone in removeBuffer)
        {
            if (checkerVisuals.TryGetValue(gone, out CheckerVisual visual) && visual.transform != null)
            {
                Destroy(visual.transform.gameObject);
            }

            checkerVisuals.Remove(gone);
        }

        removeBuffer.Clear();
    }

    private CheckerVisual CreateCheckerVisual(Checker checker)
    {
        if (checkerRoot == null)
        {
            checkerRoot = new GameObject("Checkers3D").transform;
            checkerRoot.SetParent(transform, false);
        }

        GameObject go = new GameObject("Checker3D");
        go.transform.SetParent(checkerRoot, false);
        MeshFilter filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = checkerMesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = checker.checkerColor == CheckerColor.White
            ? whiteCheckerMaterials
            : blackCheckerMaterials;

        return new CheckerVisual
        {
            checker = checker,
            transform = go.transform,
            graphic = checker.GetComponent<Graphic>(),
            rect = checker.transform as RectTransform,
            yaw = Random.Range(0f, 360f)
        };
    }

    /// <summary>Point / home bars / bear-off areas / floating (dragged).</summary>
    private int Classify(Transform parent)
    {
        if (parent == null)
        {
            return KindFloating;
        }

        BoardSetup setup = BoardSetup.Instance;
        if (setup != null)
        {
            if (parent == setup.whiteBar || parent == setup.blackBar)
            {
                return KindBar;
            }

            if (parent == setup.whiteBearOffArea || parent == setup.blackBearOffArea)
            {
                return KindBearOff;
            }
        }

        if (parent.parent != pointsParent)
        {
            return KindFloating;
        }

        return KindPoint;
    }

    private static int CheckerSiblingIndex(Transform checkerTransform)
    {
        Transform parent = checkerTransform.parent;
        if (parent == null)
        {
            return 0;
        }

        int index = 0;
        int mine = checkerTransform.GetSiblingIndex();
        // Only siblings that have a Checker are counted, so non-checker children do not shift the
        // index.
        for (int i = 0; i < mine; i++)
        {
            if (parent.GetChild(i).GetComponent<Checker>() != null)
            {
                index++;
            }
        }

        return index;
    }

    /// <summary>
    /// The checker one slot before this one in the same stack (same point),
    /// or null.
    /// </summary>
    private static Checker PreviousSiblingChecker(Transform checkerTransform)
    {
        Transform parent = checkerTransform.parent;
        if (parent == null)
        {
            return null;
        }

        for (int i = checkerTransform.GetSiblingIndex() - 1; i >= 0; i--)
        {
            Checker sibling = parent.GetChild(i).GetComponent<Checker>();
            if (sibling != null)
            {
                return sibling;
            }
        }

        return null;
    }

    private sealed class CheckerVisual
    {
        public Checker checker;
        public Transform transform;
        public Graphic graphic;
        public RectTransform rect;
        public float yaw;
        public float y;
        public bool placed;
        public bool used;
        public int kind;
        public int index;
        public float planeY;
        public Vector3 basePosition;
        public Vector3 lastFeltPosition;
        public bool hasLastFeltPosition;
        public float lastMoveTime = -10f;
        public bool moving;

        /// <summary>
        /// On-screen position (pixels) of the 2D checker this frame.
        /// </summary>
        public Vector2 screenPosition;

        /// <summary>
        /// Smoothed on-screen position the 3D checker is drawn at.
        /// </summary>
        public Vector2 shownScreenPosition;
        public bool hasShownScreenPosition;
    }

    private sealed class DieVisual
    {
        public Image image;
        public Transform transform;
        public int spriteValue;
        public float yaw;
        public Vector3 throwFrom;
        public Vector3 rest;
        public float restY;
        public Vector3 spinAxis = Vector3.right;
        public float throwStart = -10f;
    }

    [Tooltip("Zarın atılıp sekerek durmasına kadar geçen süre (saniye).")]
    [SerializeField] private float diceThrowDuration = 0.72f;
    [Tooltip("Zarın elden çıktığı yükseklik.")]
    [SerializeField] private float diceThrowHeight = 1.3f;

    private void CollectDice()
    {
        diceCollected = true;
        if (dieMesh == null)
        {
            return;
        }

        diceRoot = new GameObject("Dice3D").transform;
        diceRoot.SetParent(transform, false);
        foreach (Image image in boardPanel.GetComponentsInChildren<Image>(true))
        {
            if (image.name != "Dice1Image" && image.name != "Dice2Image")
            {
                continue;
            }

            GameObject go = new GameObject("Die3D");
            go.transform.SetParent(diceRoot, false);
            go.AddComponent<MeshFilter>().sharedMesh = dieMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = dieMaterial;
            go.SetActive(false);
            dice.Add(new DieVisual { image = image, transform = go.transform, yaw = Random.Range(-28f, 28f) });
        }
    }

    private void SyncDice()
    {
        if (!diceCollected)
        {
            CollectDice();
        }

        float deltaTime = Time.unscaledDeltaTime;
        float now = Time.unscaledTime;
        float feltY = BoardY + 0.25f + 0.365f;
        // A changed roll serial means a new roll.
        GameController game = GameController.Instance;
        int serial = game != null ? game.DiceRollSerial : 0;
        // No roll counts as fresh on the first frame, when there is no previous serial to compare
        // with.
        bool freshRoll = lastDiceRollSerial >= 0 && serial != lastDiceRollSerial;
        lastDiceRollSerial = serial;

        foreach (DieVisual die in dice)
        {
            int value = 0;
            // value is assigned inside the condition, and only after the sprite checks pass.
            bool show = die.image != null &&
                        die.image.isActiveAndEnabled &&
                        die.image.sprite != null &&
                        (value = DieValue(die.image.sprite)) > 0;
            if (!show)
            {
                if (die.transform.gameObject.activeSelf)
                {
                    die.transform.gameObject.SetActive(false);
                }

                continue;
            }

            // Hide the 2D label.
            die.image.canvasRenderer.SetAlpha(0f);

            if (!die.transform.gameObject.activeSelf)
            {
                die.transform.gameObject.SetActive(true);
                die.spriteValue = value;
                StartThrow(die, now);
            }
            else
            {
                die.spriteValue = value;
                // A NEW roll that redraws the same pips still tumbles again.
                if (freshRoll && now - die.throwStart > 0.2f)
                {
                    StartThrow(die, now);
                }
            }

            Quaternion faceUp = Quaternion.Euler(0f, die.yaw, 0f) *
                                Board3DLayout.FaceUp(FinalValue(die, value));

            // Keep dice ON the checkers: rest height = the tallest checker
            // surface under the die (on the felt when there is none). The
            // target moves smoothly too.
            float targetY = Mathf.Max(
                feltY,
                CheckerTopUnder(die.rest) + 0.365f);
            // StartThrow sets restY to 0 as an "unset" mark, and the first frame then snaps to the
            // target.
            die.restY = die.restY <= 0f
                ? targetY
                : Mathf.Lerp(die.restY, targetY, 1f - Mathf.Exp(-deltaTime * 14f));

            float age = now - die.throwStart;
            if (age < diceThrowDuration)
            {
                float t = age / diceThrowDuration;
                // Arc up + toward rest, tumbling fast while airborne.
                float u;
                float air;
                float from;
                float to;
                float spin;
                // The throw has three phases: the flight up to 62% of the path, then a bounce to
                // 90%, then a last small hop. For example, t = 0.25 gives u = 0.5, an air height
                // of 0.75 × diceThrowHeight and 31% of the path.
                if (t < 0.5f)
                {
                    u = t / 0.5f;
                    from = 0f;
                    to = 0.62f;
                    air = diceThrowHeight * (1f - u * u);
                    spin = 1150f;
                }
                else if (t < 0.8f)
                {
                    // Descend onto the resting spot with two bounces.
                    u = (t - 0.5f) / 0.3f;
                    from = 0.62f;
                    to = 0.9f;
                    // Each bounce is a parabola that is zero at both ends, so the height is
                    // continuous between phases. Its peak is 0.55 here and 0.16 in the last phase.
                    air = 2.2f * u * (1f - u);
                    spin = 780f;
                }
                else
                {
                    u = (t - 0.8f) / 0.2f;
                    from = 0.9f;
                    to = 1f;
                    air = 0.64f * u * (1f - u);
                    spin = 300f;
                }

                float blend = Mathf.Lerp(from, to, u);
                Vector3 throwPosition = Vector3.Lerp(die.throwFrom, die.rest, blend);
                throwPosition.y = Mathf.Lerp(feltY, die.restY, blend) + air;
                die.transform.position = throwPosition;
                die.transform.Rotate(die.spinAxis, spin * deltaTime, Space.World);
                // Only in the last 20% does the die start turning toward its result face. The pull
                // grows with u, so it is on that face by the time it lands.
                if (t >= 0.8f)
                {
                    die.transform.rotation = Quaternion.Slerp(
                        die.transform.rotation, faceUp, 1f - Mathf.Exp(-deltaTime * (14f + 60f * u)));
                }
            }
            else
            {
                die.transform.position = new Vector3(
                    die.rest.x,
                    die.restY,
                    die.rest.z);
                die.transform.rotation = Quaternion.Slerp(die.transform.rotation, faceUp, 1f - Mathf.Exp(-deltaTime * 26f));
            }
        }
    }

    /// <summary>
    /// Die value to show: the engine's value for this label when it is a
    /// valid pip count, otherwise the value read from the sprite.
    /// </summary>
    private static int FinalValue(DieVisual die, int spriteValue)
    {
        GameController game = GameController.Instance;
        if (game != null)
        {
            // The engine die is matched to the label by its image name, Dice1Image or Dice2Image.
            int engine = die.image.name == "Dice1Image" ? game.CurrentDie1 : game.CurrentDie2;
            if (engine >= 1 && engine <= 6)
            {
                return engine;
            }
        }

        return spriteValue;
    }

    private void StartThrow(DieVisual die, float now)
    {
        float tabloCenterX = viewCamera.WorldToScreenPoint(board.position).x;
        // The die lands on the half of the board where its 2D label sits.
        bool rightSide = die.image.transform.position.x >= tabloCenterX;
        die.throwStart = now;
        die.yaw = Random.Range(0f, 360f);
        die.rest = PickRestPosition(die, rightSide);
        die.restY = 0f;
        // The throw starts near the board centre. z is pulled 30% toward the rest side, within
        // ±2.5, with random jitter.
        die.throwFrom = board.position + new Vector3(Random.Range(-0.25f, 0.25f),
            0f, Mathf.Clamp(die.rest.z - board.position.z, -2.5f, 2.5f) * 0.3f + Random.Range(-0.6f, 0.6f));
        // The body TUMBLES over a horizontal axis while travelling (like a
        // real throw), so the spin axis keeps a ground-plane component.
        Vector3 travel = die.rest - die.throwFrom;
        travel.y = 0f;
        Vector3 roll = travel.sqrMagnitude > 0.0001f
            ? Vector3.Cross(Vector3.up, travel.normalized)
            : Vector3.right;
        // The random part keeps every throw from tumbling about the same axis.
        die.spinAxis = (roll + Random.insideUnitSphere * 0.55f).normalized;
        die.transform.rotation = Random.rotation;
    }

    /// <summary>
    /// Random landing spot inside the board side panel of the die's side,
    /// away from resting checkers and other dice. The first free spot wins;
    /// otherwise the freest of the sampled spots.
    /// </summary>
    private Vector3 PickRestPosition(DieVisual die, bool rightSide)
    {
        const float Margin = 0.5475f;
        const float CheckerClearance = 0.898f;
        const float DieClearance = 0.949f;
        float xMin = Board3DLayout.X(717f) + Margin;
        float xMax = Board3DLayout.X(1320f) - Margin;
        float zLimit = Board3DLayout.Z(39f) - Margin;

        Vector3 best = board.position;
        float bestScore = float.NegativeInfinity;
        // Up to 48 random spots are tried. The first one clear of everything wins; otherwise the
        // one with the least overlap is used.
        for (int attempt = 0; attempt < 48; attempt++)
        {
            // The range is sampled as a positive x and mirrored for the left side.
            float x = Random.Range(xMin, xMax) * (rightSide ? 1f : -1f);
            float z = Random.Range(-zLimit, zLimit);
            Vector3 candidate = board.position + new Vector3(x, 0f, z);

            float freeSpace = float.PositiveInfinity;
            foreach (CheckerVisual visual in checkerVisuals.Values)
            {
                // Moving checkers are skipped, since where they are now is not where they will
                // rest.
                if (!visual.used || visual.moving)
                {
                    continue;
                }

                // Keep clear of resting checkers.
                float dx = visual.basePosition.x - candidate.x;
                float dz = visual.basePosition.z - candidate.z;
                freeSpace = Mathf.Min(freeSpace,
                    Mathf.Sqrt(dx * dx + dz * dz) - CheckerClearance);
            }

            // Move away from OTHER dice (overlap check by actual distance).
            foreach (DieVisual other in dice)
            {
                if (other == die || !other.transform.gameObject.activeSelf)
                {
                    continue;
                }

                float dx = other.rest.x - candidate.x;
                float dz = other.rest.z - candidate.z;
                freeSpace = Mathf.Min(freeSpace,
                    Mathf.Sqrt(dx * dx + dz * dz) - DieClearance);
            }

            if (freeSpace >= 0f)
            {
                return candidate;
            }

            if (freeSpace > bestScore)
            {
                bestScore = freeSpace;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Highest checker surface (plane height) near a rest position — dice
    /// never start below it.
    /// </summary>
    private float CheckerTopUnder(Vector3 position)
    {
        // This stays negative infinity when no checker is near, and the caller's Max then keeps
        // the felt height.
        float top = float.NegativeInfinity;
        const float Radius = 0.82500005f;
        foreach (CheckerVisual visual in checkerVisuals.Values)
        {
            if (!visual.used || visual.moving)
            {
                continue;
            }

            float dx = visual.basePosition.x - position.x;
            float dz = visual.basePosition.z - position.z;
            if (dx * dx + dz * dz > Radius * Radius)
            {
                continue;
            }

            // This is how far the checker currently sits above its rest plane, from tilt lift or
            // an unfinished settle. It is added on top of its height.
            float lift = visual.y - visual.planeY;
            // Land on top of the checker's body, slightly above its current
            // height.
            top = Mathf.Max(top, visual.y + lift + 0.2f);
        }

        return top;
    }

    private static int DieValue(Sprite sprite)
    {
        // The sprite name is tried first; the texture name is only used when the sprite name
        // yields no pip value.
        int value = LeadingDigit(sprite.name);
        if (value == 0 && sprite.texture != null)
        {
            value = LeadingDigit(sprite.texture.name);
        }

        return value;
    }

    private static int LeadingDigit(string text)
    {
        // Only the first character is read. Names starting with 0, 7, 8, 9 or a non-digit give 0,
        // meaning no die is shown.
        if (string.IsNullOrEmpty(text) || !char.IsDigit(text[0]))
        {
            return 0;
        }

        int value = text[0] - '0';
        return value >= 1 && value <= 6 ? value : 0;
    }
}
