/*
 * Builds a screen-space overlay canvas entirely in code and exposes setters that the table logic
 * calls to show text, seat labels, scores, toasts and a modal prompt. Create is the way to get an
 * instance: it adds the Canvas, scaler and raycaster, then calls Build, which fills every text,
 * plate and button field that the public methods later use. The fixed top panels are children of a
 * safe-area rectangle, while seat plates, pile count, toast and dialog are children of the canvas
 * root. Clicks reach callers through the public Action fields or per-button callbacks. PlaceLabels
 * must be given a camera to project the seat and pile plates over world positions.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BradaRo.Okey
{
    /// Screen-space overlay for the Okey table. Built in code;
    /// the 3D game reports brief state strings and the HUD just shows them.
    public sealed class OkeyHud : MonoBehaviour
    {
        /// <summary>
        /// PlateColor is the translucent default fill for plates, and SetSeat swaps in
        /// ActivePlateColor for the active seat; the rest form the palette of the framed panels and
        /// text.
        /// </summary>
        private static readonly Color PlateColor = new Color(0.012f, 0.065f, 0.075f, 0.82f);
        private static readonly Color ActivePlateColor = new Color(0.72f, 0.52f, 0.12f, 0.95f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.45f);
        private static readonly Color FrameBrass = new Color(0.8f, 0.6f, 0.27f, 1f);
        private static readonly Color FrameFill = new Color(0.016f, 0.075f, 0.085f, 0.97f);
        private static readonly Color FrameInnerLine = new Color(0.8f, 0.6f, 0.27f, 0.45f);
        private static readonly Color FrameHeader = new Color(0.04f, 0.17f, 0.19f, 1f);
        private static readonly Color Bone = new Color(0.97f, 0.91f, 0.78f);
        /// <summary>
        /// MakeFramedPanel places this band below the 6-unit inner border, so it spans 6 to 42
        /// units below the panel top.
        /// </summary>
        private const float FrameHeaderHeight = 36f;
        /// <summary>
        /// Raised by the fixed top buttons through ?.Invoke, so a click does nothing while a field
        /// is unassigned.
        /// </summary>
        public System.Action MenuClicked;
        public System.Action SortRunsClicked;
        public System.Action SortPairsClicked;

        /// <summary>
        /// The canvas root, used as the reference rectangle when screen points are converted to
        /// local plate positions.
        /// </summary>
        private RectTransform canvasRect;
        private TMP_FontAsset font;
        private Sprite buttonSprite;
        private TMP_Text title;
        private TMP_Text status;
        private TMP_Text info;
        private TMP_Text pileCount;
        private TMP_Text toast;
        private TMP_Text dialogTitle;
        private TMP_Text dialogBody;
        private GameObject dialog;
        private Button dialogPrimary, dialogSecondary, dialogThird;
        /// <summary>
        /// The running toast animation, or null once it finishes; ShowToast stops it before
        /// starting another.
        /// </summary>
        private Coroutine toastRoutine;
        /// <summary>
        /// Resting y of the toast plate below the top-center anchor, in reference units.
        /// </summary>
        private const float ToastShownY = -166f;
        private const float ToastSlideSeconds = 0.35f;
        private RectTransform safeArea;
        public Transform SafeArea => safeArea;
        /// <summary>
        /// Valid seats are 0 to 3, because the plate arrays hold four entries.
        /// </summary>
        public RectTransform SeatPlate(int seat) => seatPlates[seat].rectTransform;
        /// <summary>
        /// Count of action buttons added so far; AddActionButton derives a two-column grid slot
        /// from it.
        /// </summary>
        private int actionButtonCount;
        private TMP_Text scoreText;
        private readonly Image[] seatPlates = new Image[4];
        private readonly TMP_Text[] seatTexts = new TMP_Text[4];

        /// <summary>
        /// ScaleWithScreenSize with match 1 scales by height only, so every size and offset in this
        /// class is in units of a 1080-tall screen; for example, a 1125-pixel-tall screen scales
        /// everything by about 1.04. Sorting order 10 draws this canvas above overlay canvases that
        /// have a lower order.
        /// </summary>
        public static OkeyHud Create()
        {
            var go = new GameObject("Okey Hud", typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            go.AddComponent<GraphicRaycaster>();
            var hud = go.AddComponent<OkeyHud>();
            // Build runs after the canvas has been added, so the cast of transform to
            // RectTransform inside it succeeds.
            hud.Build();
            return hud;
        }

        private void Build()
        {
            canvasRect = (RectTransform)transform;
            // If the font asset is absent, Resources.Load returns null and MakeText keeps the
            // default TMP font.
            font = Resources.Load<TMP_FontAsset>("Fonts & Materials/Roboto-Bold SDF");
            // Falls back to a second texture; if both are absent, buttonSprite stays null and
            // MakeButton uses a flat grey fill instead.
            var buttonTexture = Resources.Load<Texture2D>("OkeyTheme/button_blue")
                                ?? Resources.Load<Texture2D>("GameSelectionTheme/button_gray");
            if (buttonTexture != null)
                buttonSprite = Sprite.Create(buttonTexture, new Rect(0, 0, buttonTexture.width, buttonTexture.height),
                    new Vector2(0.5f, 0.5f), 100f);

            // Every panel lives inside the device safe area, so edge-to-edge phones (Dynamic
            // Island, rounded corners, home indicator) never cover the buttons.
            var safe = new GameObject("Safe Area", typeof(RectTransform)).GetComponent<RectTransform>();
            safe.SetParent(transform, false);
            var r = Screen.safeArea;
            // Screen.safeArea is in pixels, so it is divided by the screen size to get normalized
            // anchors; a 2436-wide screen with xMin 132 gives anchorMin.x of about 0.054. These
            // anchors are computed only once, here.
            safe.anchorMin = new Vector2(r.xMin / Screen.width, r.yMin / Screen.height);
            safe.anchorMax = new Vector2(r.xMax / Screen.width, r.yMax / Screen.height);
            // Zero offsets make the rectangle match its anchor box exactly.
            safe.offsetMin = safe.offsetMax = Vector2.zero;
            safeArea = safe;

            // Anchor sets pivot equal to anchor, so this offset moves the button's own top-left
            // corner 24 units right and 20 units down.
            var menu = MakeButton(safe, "Menu Button", "MENÜ", new Vector2(210, 84), 34f);
            Anchor(menu.transform, new Vector2(0f, 1f), new Vector2(24f, -20f));
            menu.onClick.AddListener(() => MenuClicked?.Invoke());

            // Starts at x 254: the menu button spans 24 to 234, which leaves a 20-unit gap.
            title = MakeText(safe, "Title", "", 30, TextAlignmentOptions.Left);
            title.color = Gold;
            Anchor(title.transform, new Vector2(0f, 1f), new Vector2(254f, -36f), new Vector2(420, 52));

            var pairs = MakeButton(safe, "Sort Pairs Button", "ÇİFT DİZ", new Vector2(230, 84), 32f);
            // The pair button sits 24 units in from the right edge; the run button's -270 equals
            // 24 + 230 + 16, putting it 16 units to the left of the pair button.
            Anchor(pairs.transform, new Vector2(1f, 1f), new Vector2(-24f, -20f));
            pairs.onClick.AddListener(() => SortPairsClicked?.Invoke());
            var runs = MakeButton(safe, "Sort Runs Button", "SERİ DİZ", new Vector2(230, 84), 32f);
            Anchor(runs.transform, new Vector2(1f, 1f), new Vector2(-270f, -20f));
            runs.onClick.AddListener(() => SortRunsClicked?.Invoke());

            // Starts hidden; SetStatus shows it whenever the text is non-empty.
            var statusPlate = MakePlate(safe, "Status", new Vector2(760, 64));
            Anchor(statusPlate.transform, new Vector2(0.5f, 1f), new Vector2(0f, -30f));
            status = MakeText(statusPlate.transform, "Text", "", 32, TextAlignmentOptions.Center);
            Stretch(status.rectTransform);
            statusPlate.gameObject.SetActive(false);

            safeArea = safe;

            // Second top line: discreet hint under the main status (fixed-joker notice etc.).
            var infoPlate = MakePlate(safe, "Info", new Vector2(760, 50));
            // The status plate spans -30 to -94 from the top, so this line begins 6 units below
            // it.
            Anchor(infoPlate.transform, new Vector2(0.5f, 1f), new Vector2(0f, -100f));
            info = MakeText(infoPlate.transform, "Text", "", 27, TextAlignmentOptions.Center);
            info.color = Gold;
            Stretch(info.rectTransform);
            infoPlate.gameObject.SetActive(false);

            // Seat plates are worldspace-projected (3D Lamba displays stay in the table);
            // PlaceLabels() re-places them from the layout.
            for (int i = 0; i < 4; i++)
            {
                // Parented to the canvas root because PlaceLabels positions them with camera
                // projections expressed in canvas space.
                seatPlates[i] = MakePlate(transform, "Seat " + i, new Vector2(340, 58));
                seatTexts[i] = MakeText(seatPlates[i].transform, "Text", "", 30, TextAlignmentOptions.Center);
                Stretch(seatTexts[i].rectTransform);
            }
            // Also on the root and projected by PlaceLabels; SetPileCount toggles its visibility.
            var piles = MakePlate(transform, "Pile Count", new Vector2(110, 52));
            pileCount = MakeText(piles.transform, "Text", "", 30, TextAlignmentOptions.Center);
            Stretch(pileCount.rectTransform);

            // A framed panel with no header. The text is inset 24 by 8 units, and auto-sizing from
            // 32 down to 20 shrinks long messages because MakeText turns wrapping off.
            var toastPlate = MakeFramedPanel(transform, "Toast", new Vector2(900, 84), null);
            Anchor(toastPlate.transform, new Vector2(0.5f, 1f), new Vector2(0f, ToastShownY));
            toast = MakeText(toastPlate.transform, "Text", "", 32, TextAlignmentOptions.Center);
            Stretch(toast.rectTransform);
            toast.rectTransform.offsetMin = new Vector2(24, 8);
            toast.rectTransform.offsetMax = new Vector2(-24, -8);
            toast.color = Bone;
            toast.enableAutoSizing = true;
            toast.fontSizeMin = 20f;
            toast.fontSizeMax = 32f;
            toastPlate.gameObject.SetActive(false);
            // Built last, so it draws above the earlier children; ShowDialog also moves it to the
            // end each time.
            BuildDialog();
        }

        /// <summary>
        /// Creates a full-screen backdrop at 40% black. Its Image keeps the default raycast target,
        /// unlike the plates, so it catches clicks aimed at the controls behind it. The button
        /// positions are set later in ShowDialog.
        /// </summary>
        private void BuildDialog()
        {
            dialog = new GameObject("Dialog", typeof(RectTransform));
            dialog.transform.SetParent(transform, false);
            Stretch((RectTransform)dialog.transform);
            dialog.AddComponent<Image>().color = new Color(0, 0, 0, 0.4f);
            var box = MakeFramedPanel(dialog.transform, "Box", new Vector2(1180, 430), null);
            Anchor(box.transform, new Vector2(0.5f, 1f), new Vector2(0f, -110f));
            dialogTitle = MakeText(box.transform, "Title", "", 52, TextAlignmentOptions.Center);
            dialogTitle.color = Gold;
            Anchor(dialogTitle.transform, new Vector2(0.5f, 1f), new Vector2(0f, -24f), new Vector2(1100, 70));
            dialogBody = MakeText(box.transform, "Body", "", 34, TextAlignmentOptions.Top);
            dialogBody.textWrappingMode = TextWrappingModes.Normal;
            Anchor(dialogBody.transform, new Vector2(0.5f, 1f), new Vector2(0f, -106f), new Vector2(1100, 190));
            dialogPrimary = MakeButton(box.transform, "Primary", "", new Vector2(360, 96), 36f);
            dialogSecondary = MakeButton(box.transform, "Secondary", "", new Vector2(360, 96), 36f);
            dialogThird = MakeButton(box.transform, "Third", "", new Vector2(360, 96), 36f);
            dialog.SetActive(false);
        }

        public void SetTitle(string text) => title.text = text;

        /// Hides the sort buttons in the corner.
        public void HideSortButtons()
        {
            // Looks up direct children of safeArea by object name, so these strings must match the
            // names used in Build. Nothing in this class shows the buttons again.
            foreach (var name in new[] { "Sort Pairs Button", "Sort Runs Button" })
            {
                var button = safeArea.Find(name);
                if (button != null) button.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The text is always assigned, but null or empty hides the whole plate.
        /// </summary>
        public void SetStatus(string text)
        {
            status.text = text;
            status.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        public void SetInfo(string text)
        {
            info.text = text;
            info.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Fills a two-column grid under the sort buttons. Column 0 sits at -270, below the run
        /// button, and column 1 at -24; rows start at -116 (the sort buttons end at -104) and step
        /// down by 96. For example, the third button has count 2, so it is column 0, row 1, at
        /// (-270, -212).
        /// </summary>
        public Button AddActionButton(string caption, System.Action onClick)
        {
            int col = actionButtonCount % 2, row = actionButtonCount / 2;
            actionButtonCount++;
            var button = MakeButton(safeArea, "Action " + caption, caption, new Vector2(230, 84), 27f);
            Anchor(button.transform, new Vector2(1f, 1f), new Vector2(col == 0 ? -270f : -24f, -116f - row * 96));
            button.onClick.AddListener(() => onClick?.Invoke());
            return button;
        }

        /// Endgame points in a framed panel at the top left, below the menu button.
        public void SetScores(System.Collections.Generic.IList<string> names,
                              System.Collections.Generic.IList<int> scores)
        {
            // The panel is created on the first call and reused afterwards. It sits at -116, 12
            // units below the menu button's bottom edge at -104.
            if (scoreText == null)
            {
                var plate = MakeFramedPanel(safeArea, "Scores", new Vector2(300, 186), "SKOR");
                Anchor(plate.transform, new Vector2(0f, 1f), new Vector2(24f, -116f));
                scoreText = MakeText(plate.transform, "Text", "", 26, TextAlignmentOptions.MidlineLeft);
                scoreText.color = Bone;
                var sr = scoreText.rectTransform;
                sr.anchorMin = Vector2.zero;
                sr.anchorMax = Vector2.one;
                sr.offsetMin = new Vector2(16, 8);
                // The 44-unit top margin clears the SKOR header band, which ends 42 units below
                // the top.
                sr.offsetMax = new Vector2(-16, -44);
                scoreText.enableAutoSizing = true;
                scoreText.fontSizeMin = 16f;
                scoreText.fontSizeMax = 26f;
                scoreText.overflowMode = TextOverflowModes.Ellipsis;
                // The microphone is docked only at creation, and only if the voice panel already
                // exists at that moment.
                if (GameVoicePanel.Instance != null)
                    GameVoicePanel.Instance.DockMicrophone((RectTransform)plate.transform, 28f, new Vector2(-12, -10));
            }
            var sb = new StringBuilder();
            // Stops at the shorter list, so extra names or scores are ignored; empty lists give
            // empty text.
            for (int i = 0; i < names.Count && i < scores.Count; i++)
            {
                if (i > 0) sb.Append('\n');
                // The TMP tag <pos=72%> starts each score at 72% of the text width, so the scores
                // line up in a column whatever the name length.
                sb.Append(names[i]).Append("<pos=72%><color=#FFDB73>").Append(scores[i]).Append("</color>");
            }
            scoreText.text = sb.ToString();
        }

        public static void SetCaption(Button button, string caption)
        {
            // Including inactive children finds the label that MakeButton placed under the button.
            button.GetComponentInChildren<TMP_Text>(true).text = caption;
        }

        public void SetSeat(int seat, string text, bool active)
        {
            // Seat must be 0 to 3.
            seatTexts[seat].text = text;
            seatPlates[seat].color = active ? ActivePlateColor : PlateColor;
        }

        public void SetPileCount(int count)
        {
            pileCount.text = count.ToString();
            // A count of zero or less hides the plate.
            pileCount.transform.parent.gameObject.SetActive(count > 0);
        }

        /// Position the plates over the 3D displays; the camera lives in the table module.
        public void PlaceLabels(Camera cam, Vector3[] seatAnchors, Vector3 pileAnchor)
        {
            // seatAnchors needs at least four entries, but the entry at index 2 is never read:
            // seat 2 ignores the camera. Seat 1 goes to the right margin, seat 3 to the left, and
            // seat 0 sits on its projected point.
            for (int i = 0; i < 4; i++)
            {
                // Side seats get their plate in the screen margin beyond the table rim;
                // the partner seat sits at the top of the safe area.
                if (i == 1 || i == 3) PlaceInSideMargin(seatPlates[i].rectTransform, cam, seatAnchors[i], i == 1);
                else if (i == 2) PlaceAtTop(seatPlates[i].rectTransform);
                else PlaceAt(seatPlates[i].rectTransform, cam, seatAnchors[i]);
            }
            PlaceAt((RectTransform)pileCount.transform.parent, cam, pileAnchor);
        }

        /// Centers the plate near the top edge, inside the screen safe area.
        private void PlaceAtTop(RectTransform rect)
        {
            // Moves the plate into the safe area on its first call; later calls only reset its
            // layout.
            if (rect.parent != safeArea && safeArea != null) rect.SetParent(safeArea, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // With a centered pivot and a height of 64, the plate spans 30 to 94 units below the
            // top of the safe area.
            rect.anchoredPosition = new Vector2(0f, -62f);
            rect.sizeDelta = new Vector2(520, 64);
        }

        private void PlaceInSideMargin(RectTransform rect, Camera cam, Vector3 rimWorld, bool right)
        {
            var rim = cam.WorldToScreenPoint(rimWorld);
            float edge = right ? Screen.width : 0f;
            // The screen x is the midpoint between the projected rim and the screen edge; for
            // example, a rim at x 1700 on a 1920-wide screen with right set gives x 1810.
            var center = new Vector3((rim.x + edge) * 0.5f, rim.y, rim.z);
            // The camera argument is null because the canvas is a screen-space overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, center, null, out var local);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = local;
            // Long names must never overflow the plate: auto-size the font, and give
            // the plate the room of the rim-to-edge gap.
            float gap = Mathf.Abs(edge - rim.x) * canvasRect.rect.width / Mathf.Max(1f, Screen.width);
            rect.sizeDelta = new Vector2(Mathf.Clamp(gap * 0.92f, 110f, 340f), rect.sizeDelta.y);
            var label = rect.GetComponentInChildren<TMP_Text>();
            // Auto-sizing is set up only the first time; later calls leave it alone.
            if (label != null && !label.enableAutoSizing)
            {
                label.enableAutoSizing = true;
                label.fontSizeMin = 16f;
                label.fontSizeMax = 30f;
            }
        }

        private void PlaceAt(RectTransform rect, Camera cam, Vector3 world)
        {
            var screen = cam.WorldToScreenPoint(world);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen, null, out var local);
            // The pivot keeps the centered value from MakePlate, so the plate centers on the
            // projected point.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = local;
        }

        public void ShowToast(string text)
        {
            // One toast at a time: stray events (AI / turn timeout) never pile up on top of
            // each other or leave a panel stuck on screen.
            if (toastRoutine != null) StopCoroutine(toastRoutine);
            toastRoutine = StartCoroutine(ToastRoutine(text));
        }

        /// <summary>
        /// Slides the plate in, holds it, slides it out, then hides it and clears toastRoutine.
        /// </summary>
        private System.Collections.IEnumerator ToastRoutine(string text)
        {
            var plate = (RectTransform)toast.transform.parent;
            // A positive y places the plate above its top anchor; since the plate is parented to
            // the root, height + 20 puts its bottom edge 20 units above the top of the screen.
            float hiddenY = plate.rect.height + 20f;
            // A reshown toast continues from wherever its previous exit had slid it to,
            // otherwise it slides in from above the screen.
            float from = plate.gameObject.activeSelf ? plate.anchoredPosition.y : hiddenY;
            toast.text = text;
            // Moving it to the last sibling draws it over every other root child, including an
            // open dialog.
            plate.SetAsLastSibling();
            plate.gameObject.SetActive(true);
            // Holds for one second per 20 characters, clamped: 30 characters gives 2 s, 60 gives 3
            // s, and 100 gives 3.5 s. It waits in real time, so timeScale has no effect.
            float hold = Mathf.Clamp(text.Length / 20f, 2.0f, 3.5f);
            yield return SlideToast(plate, from, ToastShownY, true);
            yield return new WaitForSecondsRealtime(hold);
            yield return SlideToast(plate, ToastShownY, hiddenY, false);
            plate.gameObject.SetActive(false);
            // Restores the resting position while hidden; the next toast starts from hiddenY
            // because the plate is inactive.
            plate.anchoredPosition = new Vector2(0f, ToastShownY);
            toastRoutine = null;
        }

        /// Fast ease-out in, quick ease-in out: roughly 0.35s either way.
        private static System.Collections.IEnumerator SlideToast(RectTransform plate,
            float fromY, float toY, bool easeOut)
        {
            // t advances by the frame's unscaled time divided by 0.35, so each slide takes about
            // 0.35 s whatever the timeScale.
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / ToastSlideSeconds)
            {
                // At t 0.5, ease-out gives k = 0.75 and ease-in gives k = 0.25.
                float k = easeOut ? 1f - (1f - t) * (1f - t) : t * t;
                plate.anchoredPosition = new Vector2(0f, Mathf.LerpUnclamped(fromY, toY, k));
                yield return null;
            }
            // The loop ends before t reaches 1 exactly, so this snaps the plate to its final
            // position.
            plate.anchoredPosition = new Vector2(0f, toY);
        }

        /// <summary>
        /// True while a prompt is showing; every dialog button hides it before running its
        /// callback.
        /// </summary>
        public bool DialogOpen => dialog.activeSelf;

        /// Optional buttons fold out around the primary one so the prompt never orphans half a
        /// pair: with the third visible the trio straddles the box center instead of leaving an
        /// awkward offset duo under the text.
        public void ShowDialog(string heading, string body, string primary, System.Action onPrimary,
            string secondary = null, System.Action onSecondary = null,
            string third = null, System.Action onThird = null)
        {
            dialogTitle.text = heading;
            dialogBody.text = body;
            SetDialogButton(dialogPrimary, primary, onPrimary);
            bool hasSecondary = !string.IsNullOrEmpty(secondary);
            // The third button can only appear when a secondary one is also present.
            bool hasThird = hasSecondary && !string.IsNullOrEmpty(third);
            dialogSecondary.gameObject.SetActive(hasSecondary);
            dialogThird.gameObject.SetActive(hasThird);
            if (hasSecondary) SetDialogButton(dialogSecondary, secondary, onSecondary);
            if (hasThird) SetDialogButton(dialogThird, third, onThird);
            // All buttons are anchored 26 units above the box bottom. With one button, the primary
            // is centered. With two, they sit at ±200: 360-wide buttons 400 apart leave a 40-unit
            // gap. With three, they sit at +380, 0 and -380, leaving a 20-unit gap.
            float step = hasThird ? 380f : 200f;
            Anchor(dialogPrimary.transform, new Vector2(0.5f, 0f), new Vector2(hasSecondary ? step : 0f, 26f));
            Anchor(dialogSecondary.transform, new Vector2(0.5f, 0f), new Vector2(hasThird ? 0f : -step, 26f));
            Anchor(dialogThird.transform, new Vector2(0.5f, 0f), new Vector2(-step, 26f));
            dialog.transform.SetAsLastSibling();
            dialog.SetActive(true);
        }

        public void HideDialog() => dialog.SetActive(false);

        private void SetDialogButton(Button button, string caption, System.Action action)
        {
            button.GetComponentInChildren<TMP_Text>(true).text = caption;
            // Clearing the old listeners stops callbacks from an earlier prompt firing again.
            button.onClick.RemoveAllListeners();
            // The dialog is hidden before the action runs, so an action that calls ShowDialog
            // leaves its new prompt visible.
            button.onClick.AddListener(() => { HideDialog(); action?.Invoke(); });
        }

        /// <summary>
        /// Text never blocks clicks, and wrapping starts off; the dialog body turns wrapping back
        /// on.
        /// </summary>
        private TMP_Text MakeText(Transform parent, string objectName, string text, float size, TextAlignmentOptions alignment)
        {
            var go = new GameObject(objectName, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.alignment = alignment;
            tmp.color = Color.white;
            tmp.raycastTarget = false;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            return tmp;
        }

        /// <summary>
        /// Makes a sized, non-clickable plate with the default translucent color; its anchors and
        /// pivot are left for callers to set.
        /// </summary>
        private Image MakePlate(Transform parent, string objectName, Vector2 size)
        {
            var go = new GameObject(objectName, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = size;
            var image = go.AddComponent<Image>();
            image.color = PlateColor;
            image.raycastTarget = false;
            return image;
        }

        /// Interface frame: brass rule with a double border inside, a flat fill, and
        /// a dark header band with spaced bold gold letters. A null heading leaves the
        /// shell plain for the prompt box. The returned image is the brass shell.
        private Image MakeFramedPanel(Transform parent, string objectName, Vector2 size, string heading)
        {
            var frame = MakePlate(parent, objectName, size);
            frame.color = FrameBrass;
            Inset(frame.transform, "Fill", 2f, FrameFill);
            Inset(frame.transform, "InnerLine", 5f, FrameInnerLine);
            Inset(frame.transform, "InnerFill", 6f, FrameFill);
            if (!string.IsNullOrEmpty(heading))
            {
                var header = new GameObject("Header", typeof(RectTransform));
                header.transform.SetParent(frame.transform, false);
                var hr = (RectTransform)header.transform;
                hr.anchorMin = new Vector2(0f, 1f);
                hr.anchorMax = new Vector2(1f, 1f);
                hr.pivot = new Vector2(0.5f, 1f);
                // The band spans the inner width at 6 units from each side and runs from 6 to 42
                // units below the top.
                hr.offsetMin = new Vector2(6f, -(FrameHeaderHeight + 6f));
                hr.offsetMax = new Vector2(-6f, -6f);
                var hi = header.AddComponent<Image>();
                hi.color = FrameHeader;
                hi.raycastTarget = false;
                // Brass rule between the header band and the panel body.
                var rule = new GameObject("Rule", typeof(RectTransform));
                rule.transform.SetParent(header.transform, false);
                var rr = (RectTransform)rule.transform;
                rr.anchorMin = Vector2.zero;
                rr.anchorMax = new Vector2(1f, 0f);
                rr.pivot = new Vector2(0.5f, 0f);
                rr.offsetMin = Vector2.zero;
                // The rule is 1.5 units tall, along the bottom of the header band.
                rr.offsetMax = new Vector2(0f, 1.5f);
                var ri = rule.AddComponent<Image>();
                ri.color = FrameBrass;
                ri.raycastTarget = false;
                var t = MakeText(header.transform, "Title", heading, 20f, TextAlignmentOptions.Center);
                Stretch(t.rectTransform);
                t.color = Gold;
                t.fontStyle = FontStyles.Bold;
                t.characterSpacing = 6f;
            }
            return frame;
        }

        /// <summary>
        /// Adds a non-clickable image that fills the parent with an equal margin on every side.
        /// </summary>
        private static void Inset(Transform parent, string objectName, float inset, Color color)
        {
            var go = new GameObject(objectName, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
            var image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
        }

        private Button MakeButton(Transform parent, string objectName, string caption, Vector2 size, float fontSize)
        {
            var go = new GameObject(objectName, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = size;
            // The Image stays a raycast target so the Button can receive clicks. A white tint
            // shows the sprite unchanged.
            var image = go.AddComponent<Image>();
            image.sprite = buttonSprite;
            image.color = buttonSprite != null ? Color.white : new Color(0.35f, 0.37f, 0.36f);
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            var label = MakeText(go.transform, "Text", caption, fontSize, TextAlignmentOptions.Center);
            Stretch(label.rectTransform);
            return button;
        }

        /// <summary>
        /// Anchor and pivot share one point, so the position offsets that corner or edge of the
        /// rectangle itself. Leaving out size keeps the current sizeDelta.
        /// </summary>
        private static void Anchor(Transform target, Vector2 anchor, Vector2 position, Vector2? size = null)
        {
            var rect = (RectTransform)target;
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = position;
            if (size.HasValue) rect.sizeDelta = size.Value;
        }

        /// <summary>
        /// Makes the rectangle fill its parent exactly.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
        }
    }
}
