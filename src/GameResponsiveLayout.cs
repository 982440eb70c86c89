/*
 * Rebuilds the game screen's layout in code, inside the device safe area. The board sits at the
 * left, scaled uniformly from a 1900×1400 reference. A right-hand column, shortened at its top by
 * the loaded banner height, holds the voice panel, score, timer, match info and buttons. Scene
 * objects are found by name under the parent Canvas and reparented where needed, so each pass
 * overrides the scene's own arrangement. LateUpdate reruns ApplyLayout when the safe area, screen
 * size, banner height or root rect size changes. The applying flag keeps the rect changes made
 * during a pass from re-entering through OnRectTransformDimensionsChange.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
public sealed class GameResponsiveLayout : MonoBehaviour
{
    /// <summary>
    /// These values are in physical screen pixels and are converted to canvas units per axis inside
    /// ApplyLayout.
    /// </summary>
    [Header("Physical screen pixels")]
    [SerializeField, Min(0f)] private float edgeMarginPixels = 10f;
    [SerializeField, Min(240f)] private float rightPanelWidth = 500f;
    [SerializeField, Min(0f)] private float bannerSpacingPixels = 16f;

    /// <summary>
    /// The board panel always keeps this size as its sizeDelta and is fitted only through
    /// localScale.
    /// </summary>
    private const float BoardReferenceWidth = 1900f;
    private const float BoardReferenceHeight = 1400f;

    private RectTransform safeArea;
    private RectTransform boardPanel;
    private RectTransform boardImage;
    private RectTransform rightPanel;
    private RectTransform functionsPanel;
    private RectTransform voicePanel;
    private RectTransform backToLobbyButton;
    private RectTransform giveUpButton;
    private RectTransform giveUpPanel;
    private RectTransform turnTimerText;
    private RectTransform scoreText;
    private RectTransform matchInfoText;
    private SpriteRenderer sceneBackground;
    private Camera sceneCamera;
    private Rect lastSafeArea;
    private Vector2Int lastScreenSize;
    private Vector2 lastRectSize;
    /// <summary>
    /// Starts at -1 so that, if the first ApplyLayout bails out early, the banner-height comparison
    /// in LateUpdate keeps failing and the layout is retried every frame until a pass completes.
    /// </summary>
    private float lastBannerHeightPixels = -1f;
    /// <summary>
    /// True only while ApplyLayout runs; it blocks recursion from the dimension-change callbacks
    /// that its own rect edits trigger.
    /// </summary>
    private bool applying;

    private void OnEnable()
    {
        CacheReferences();
        ApplyLayout();
    }

    private void LateUpdate()
    {
        Rect currentSafeArea = Screen.safeArea;
        Vector2 currentRectSize = safeArea != null ? safeArea.rect.size : Vector2.zero;
        float bannerHeightPixels = GoogleTestBannerController.LoadedBannerHeightPixels;
        // The size test compares squared length, so the rect must change by more than 0.5 units
        // before it counts as a change.
        if (lastSafeArea != currentSafeArea ||
            lastScreenSize.x != Screen.width ||
            lastScreenSize.y != Screen.height ||
            !Mathf.Approximately(lastBannerHeightPixels, bannerHeightPixels) ||
            (currentRectSize - lastRectSize).sqrMagnitude > 0.25f)
        {
            ApplyLayout();
        }
    }

    private void OnRectTransformDimensionsChange()
    {
        if (isActiveAndEnabled && !applying)
        {
            ApplyLayout();
        }
    }

    /// <summary>
    /// Names must match exactly; any object not found stays null, and the methods that use it skip
    /// it.
    /// </summary>
    private void CacheReferences()
    {
        safeArea = transform as RectTransform;
        boardPanel = FindInScene("BoardPanel");
        boardImage = FindInScene("BoardImage");
        rightPanel = FindInScene("RightPanel");
        functionsPanel = FindInScene("FunctionsPanel");
        voicePanel = FindInScene("VoiceParticipantsPanel");
        backToLobbyButton = FindInScene("BackToLobbyButton");
        giveUpButton = FindInScene("GiveUpButton");
        giveUpPanel = FindInScene("GiveUpPanel");
        turnTimerText = FindInScene("TurnTimerText");
        scoreText = FindInScene("ScoreText");
        matchInfoText = FindInScene("MatchInfoText");
        sceneCamera = Camera.main;
        // Includes inactive objects and keeps only the first renderer with this exact name.
        foreach (SpriteRenderer candidate in FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (candidate.name == "MenuPanel_WalnutTeal_Landscape_0")
            {
                sceneBackground = candidate;
                break;
            }
        }
    }

    private RectTransform FindInScene(string objectName)
    {
        // Searches the whole parent Canvas, inactive children included, and returns the first
        // match in hierarchy order.
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            return null;
        }

        foreach (RectTransform rectTransform in canvas.GetComponentsInChildren<RectTransform>(true))
        {
            if (rectTransform.name == objectName)
            {
                return rectTransform;
            }
        }
        return null;
    }

    private void ApplyLayout()
    {
        if (applying || Screen.width <= 0 || Screen.height <= 0)
        {
            return;
        }

        // Re-caches only when a required reference is missing; optional elements may legitimately
        // stay null.
        if (safeArea == null || boardPanel == null || rightPanel == null)
        {
            CacheReferences();
        }
        if (safeArea == null || boardPanel == null || rightPanel == null)
        {
            return;
        }

        applying = true;
        try
        {
            // The safe-area anchors change first, and the forced updates make safeArea.rect
            // reflect them before its width and height are read below.
            ApplySafeArea();
            FitSceneBackground();
            Canvas.ForceUpdateCanvases();
            safeArea.ForceUpdateRectTransforms();

            float usableWidth = safeArea.rect.width;
            float usableHeight = safeArea.rect.height;
            if (usableWidth <= 1f || usableHeight <= 1f)
            {
                // Leaving here still clears applying in finally, but the last* values stay
                // unchanged, so LateUpdate tries again.
                return;
            }

            Rect physicalSafeArea = Screen.safeArea;
            // Canvas units per physical pixel. For example, a 1200-unit rect over a 2400-pixel
            // safe area gives 0.5, so a 10-pixel margin becomes 5 units.
            float unitsPerPhysicalPixelX = physicalSafeArea.width > 0f ? usableWidth / physicalSafeArea.width : 1f;
            float unitsPerPhysicalPixelY = physicalSafeArea.height > 0f ? usableHeight / physicalSafeArea.height : 1f;
            float leftMarginUnits = edgeMarginPixels * unitsPerPhysicalPixelX;
            float verticalMarginUnits = edgeMarginPixels * unitsPerPhysicalPixelY;
            float rightMarginUnits = leftMarginUnits;
            // The right column takes at most 45% of the usable width.
            float rightColumnWidth = Mathf.Min(rightPanelWidth, usableWidth * 0.45f);
            float maxBoardHeight = usableHeight - verticalMarginUnits * 2f;
            float maxBoardWidth = usableWidth - leftMarginUnits - rightMarginUnits - rightColumnWidth;
            // Example at 1 unit per pixel with 1920×1080 usable and a margin of 10: the height
            // limit is 1060 and the width limit is 1920-20-500=1400. This gives min(0.757,
            // 0.737)=0.737 and a board width of 1400. The scale never drops below 0.1.
            float boardScale = Mathf.Max(0.1f, Mathf.Min(
                maxBoardHeight / BoardReferenceHeight,
                maxBoardWidth / BoardReferenceWidth));
            float boardWidth = BoardReferenceWidth * boardScale;

            // Reparenting with worldPositionStays false keeps local values, which are then
            // overwritten to pin the panel's left-middle point at the left margin.
            boardPanel.SetParent(safeArea, false);
            boardPanel.anchorMin = boardPanel.anchorMax = new Vector2(0f, 0.5f);
            boardPanel.pivot = new Vector2(0f, 0.5f);
            boardPanel.anchoredPosition = new Vector2(leftMarginUnits, 0f);
            boardPanel.sizeDelta = new Vector2(BoardReferenceWidth, BoardReferenceHeight);
            boardPanel.localScale = new Vector3(boardScale, boardScale, 1f);
            StretchBoardImageToPanel();

            float boardRight = leftMarginUnits + boardWidth + rightMarginUnits;
            // The column gets whatever width the board leaves, capped at the column width and
            // floored at 1. In the example above, 1920-1420 leaves exactly 500.
            float effectiveRightPanelWidth = Mathf.Min(
                Mathf.Max(1f, usableWidth - boardRight),
                rightColumnWidth);
            // Reserve the real loaded-banner height plus the configured gap.
            float loadedBannerHeight = GoogleTestBannerController.LoadedBannerHeightPixels;
            // Capped at 60% of the usable height so that a tall banner cannot squeeze the column
            // to nothing.
            float bannerClearance = Mathf.Min(
                (loadedBannerHeight + bannerSpacingPixels) * unitsPerPhysicalPixelY,
                usableHeight * 0.6f);
            rightPanel.SetParent(safeArea, false);
            rightPanel.anchorMin = new Vector2(1f, 0f);
            rightPanel.anchorMax = new Vector2(1f, 1f);
            rightPanel.pivot = new Vector2(1f, 0.5f);
            // With a middle pivot, shrinking by the clearance and shifting down by half of it
            // lowers only the top edge, so the gap appears above the column while its bottom stays
            // put.
            rightPanel.anchoredPosition = new Vector2(0f, -bannerClearance * 0.5f);
            rightPanel.sizeDelta = new Vector2(effectiveRightPanelWidth, -bannerClearance);
            rightPanel.localScale = Vector3.one;

            MoveBoardControlsIntoBoard();
            MoveRightPanelContentIntoPanel();
            LayoutRightPanel(unitsPerPhysicalPixelY);
            // Recorded only after a full pass, so LateUpdate compares against the state that was
            // actually laid out.
            lastSafeArea = physicalSafeArea;
            lastScreenSize = new Vector2Int(Screen.width, Screen.height);
            lastRectSize = safeArea.rect.size;
            lastBannerHeightPixels = loadedBannerHeight;
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>
    /// Runs only for an orthographic camera and a sprite with positive size.
    /// </summary>
    private void FitSceneBackground()
    {
        if (sceneBackground == null || sceneCamera == null ||
            sceneBackground.sprite == null || !sceneCamera.orthographic)
        {
            return;
        }

        Vector2 spriteSize = sceneBackground.sprite.bounds.size;
        if (spriteSize.x <= 0f || spriteSize.y <= 0f)
        {
            return;
        }

        float viewHeight = sceneCamera.orthographicSize * 2f;
        float viewWidth = viewHeight * sceneCamera.aspect;
        const float visibleWreathFraction = 0.88f;
        // Picks the larger of two scales: one makes 88% of the sprite's width span the view, the
        // other makes 84% of its height span it, then adds 2%. Example: with a 10×5.625 view and a
        // 10×10 sprite, max(1.136, 0.67)×1.02 gives 1.159.
        float scale = Mathf.Max(
            viewWidth / (spriteSize.x * visibleWreathFraction),
            viewHeight / (spriteSize.y * 0.84f)) * 1.02f;
        sceneBackground.transform.localScale = new Vector3(scale, scale, 1f);
    }

    /// <summary>
    /// Fills the board panel's full reference rect. preserveAspect is turned off so the image
    /// stretches rather than letterboxing.
    /// </summary>
    private void StretchBoardImageToPanel()
    {
        if (boardImage == null)
        {
            return;
        }

        boardImage.anchorMin = Vector2.zero;
        boardImage.anchorMax = Vector2.one;
        boardImage.pivot = new Vector2(0.5f, 0.5f);
        boardImage.anchoredPosition = Vector2.zero;
        boardImage.sizeDelta = Vector2.zero;
        boardImage.localScale = Vector3.one;
        Image image = boardImage.GetComponent<Image>();
        if (image != null)
        {
            image.preserveAspect = false;
        }
    }

    private void ApplySafeArea()
    {
        Rect area = Screen.safeArea;
        // Anchors are fractions of the screen. For example, a safe area starting 120 pixels in on
        // a 2400-pixel-wide screen gives anchorMin.x 0.05.
        safeArea.anchorMin = new Vector2(area.xMin / Screen.width, area.yMin / Screen.height);
        safeArea.anchorMax = new Vector2(area.xMax / Screen.width, area.yMax / Screen.height);
        safeArea.anchoredPosition = Vector2.zero;
        safeArea.sizeDelta = Vector2.zero;
        safeArea.pivot = new Vector2(0.5f, 0.5f);
        safeArea.localScale = Vector3.one;
    }

    /// <summary>
    /// Centers the functions panel on the board at a fixed 100×100 in board units, so it scales
    /// together with the board.
    /// </summary>
    private void MoveBoardControlsIntoBoard()
    {
        if (functionsPanel == null)
        {
            return;
        }

        if (functionsPanel.parent != boardPanel)
        {
            functionsPanel.SetParent(boardPanel, false);
        }
        functionsPanel.anchorMax = functionsPanel.anchorMin = new Vector2(0.5f, 0.5f);
        functionsPanel.pivot = new Vector2(0.5f, 0.5f);
        functionsPanel.anchoredPosition = Vector2.zero;
        functionsPanel.sizeDelta = new Vector2(100f, 100f);
        functionsPanel.localScale = Vector3.one;
    }

    private void MoveRightPanelContentIntoPanel()
    {
        MoveToRightPanel(voicePanel);
        MoveToRightPanel(backToLobbyButton);
        MoveToRightPanel(giveUpButton);
        MoveToRightPanel(giveUpPanel);
        MoveToRightPanel(turnTimerText);
        MoveToRightPanel(scoreText);
        MoveToRightPanel(matchInfoText);
    }

    /// <summary>
    /// Reparents only when needed, keeping local values rather than world position.
    /// </summary>
    private void MoveToRightPanel(RectTransform rect)
    {
        if (rect != null && rect.parent != rightPanel)
        {
            rect.SetParent(rightPanel, false);
        }
    }

    private void LayoutRightPanel(float unitsPerPixelY)
    {
        float panelWidth = rightPanel.rect.width;
        float panelHeight = rightPanel.rect.height;
        if (panelWidth <= 1f || panelHeight <= 1f)
        {
            return;
        }

        // The inset is 3.5% of the width, clamped to 8..18. A 500-wide panel gets 17.5 and a
        // 200-wide panel gets 8.
        float inset = Mathf.Clamp(panelWidth * 0.035f, 8f, 18f);
        float marginTop = edgeMarginPixels * unitsPerPixelY;
        // During play the voice panel is a fixed 60 units; in the editor it gets 34% of the panel
        // height, clamped to 120..270.
        float voiceHeight = Application.isPlaying ? 60f : Mathf.Clamp(panelHeight * 0.34f, 120f, 270f);
        float contentWidth = Mathf.Max(1f, panelWidth - inset * 2f);
        float smallButtonWidth = Mathf.Min(400f, contentWidth);
        SetTopStretch(voicePanel, inset, marginTop, voiceHeight);
        LayoutVoiceChildren(voiceHeight);
        if (Application.isPlaying && GameVoicePanel.Instance != null)
            GameVoicePanel.Instance.ApplyDropdownLayout();
        float controlsTop = marginTop + voiceHeight + 6f;
        float controlsHeight = Mathf.Max(1f, panelHeight - controlsTop - 10f);
        // Example: a panel 1000 high with marginTop 10 and voice 60 gives controlsTop 76 and
        // controlsHeight 914. The row height clamps to 70, and the score row centers at 76+82=158.
        float rowHeight = Mathf.Clamp(controlsHeight * 0.15f, 28f, 70f);
        // Each offset is measured from the panel's top edge to the element's center, because of
        // the middle pivot.
        SetTopCenter(scoreText, controlsTop + controlsHeight * 0.09f, contentWidth, Mathf.Min(58f, rowHeight));
        SetTopCenter(backToLobbyButton, controlsTop + controlsHeight * 0.29f, smallButtonWidth, rowHeight);
        SetTopCenter(turnTimerText, controlsTop + controlsHeight * 0.49f, contentWidth, Mathf.Min(56f, rowHeight));
        SetTopCenter(matchInfoText, controlsTop + controlsHeight * 0.68f, contentWidth, Mathf.Min(68f, rowHeight));
        SetTopCenter(giveUpButton, controlsTop + controlsHeight * 0.9f, smallButtonWidth, rowHeight);
        if (giveUpPanel != null)
        {
            // The give-up panel is centered in the column, 300 high and at most 600 wide.
            giveUpPanel.anchorMax = giveUpPanel.anchorMin = new Vector2(0.5f, 0.5f);
            giveUpPanel.pivot = new Vector2(0.5f, 0.5f);
            giveUpPanel.anchoredPosition = Vector2.zero;
            giveUpPanel.sizeDelta = new Vector2(Mathf.Min(600f, contentWidth), 300f);
            giveUpPanel.localScale = Vector3.one;
        }
    }

    private void LayoutVoiceChildren(float voiceHeight)
    {
        if (voicePanel == null)
        {
            return;
        }

        // The header is pinned 64 high at the top, and the grid fills the rest with 8-unit insets
        // and 68 units cleared at the top.
        RectTransform header = voicePanel.Find("Header") as RectTransform;
        RectTransform grid = voicePanel.Find("ParticipantGrid") as RectTransform;
        if (header != null)
        {
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = new Vector2(1f, 1f);
            header.pivot = new Vector2(0.5f, 1f);
            header.anchoredPosition = Vector2.zero;
            header.sizeDelta = new Vector2(0f, 64f);
        }
        if (grid != null)
        {
            grid.anchorMin = Vector2.zero;
            grid.anchorMax = Vector2.one;
            grid.offsetMin = new Vector2(8f, 8f);
            grid.offsetMax = new Vector2(-8f, -68f);
            GridLayoutGroup layout = grid.GetComponent<GridLayoutGroup>();
            if (layout != null)
            {
                // Fits three rows of cells, capped at 42. In the editor, a height of 270 with
                // spacing 4 gives (194-8)/3=62, so 42 is used. In play, a height of 60 gives 1, so
                // the floor of 12 applies.
                float availableHeight = Mathf.Max(1f, voiceHeight - 76f);
                float rowHeight = Mathf.Max(12f, (availableHeight - layout.spacing.y * 2f) / 3f);
                layout.cellSize = new Vector2(layout.cellSize.x, Mathf.Min(42f, rowHeight));
            }
        }
    }

    /// <summary>
    /// Stretches the rect across its parent's width minus the inset on each side, with its top edge
    /// placed the given distance below the parent's top.
    /// </summary>
    private static void SetTopStretch(RectTransform rect, float horizontalInset, float top, float height)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -top);
        rect.sizeDelta = new Vector2(-horizontalInset * 2f, height);
        rect.localScale = Vector3.one;
    }

    /// <summary>
    /// Centers the rect horizontally at a fixed size; top is the distance from the parent's top
    /// edge to the rect's center.
    /// </summary>
    private static void SetTopCenter(RectTransform rect, float top, float width, float height)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(0f, -top);
        rect.sizeDelta = new Vector2(width, height);
        rect.localScale = Vector3.one;
    }
}
