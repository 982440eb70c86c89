/*
 * Shows and edits the selected group's scheduled game nights in one of two forms. If the game type
 * is None and the lobby templates are found, it builds a panel cloned from the lobby's
 * "ActiveMatchesPanel". Otherwise it builds a top strip plus a full-screen planner from scratch.
 * Start derives a 1080-based scale, builds the shared confirm overlay, picks the mode and starts a
 * 20-second poll. Load and Send hit the server, Apply turns each reply into the list of nights,
 * and Render redraws whichever mode is active. The busy flag blocks overlapping posts, unsupported
 * stops polling, and pendingPlan keeps a plan for a forced resend after a 409 conflict.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// Tam ekran oyun gecesi planlama penceresi.
///   Planlanmamışsa: gün ve saat seç → PLANLA (çakışmada onay sorulur).
///   Planlanmışsa  : tarih, planlayan, Geliyorum / Vazgeçtim, İptal.
public sealed class GameNightBanner : MonoBehaviour
{
    /// <summary>
    /// Creates at most one banner: it returns null when no canvas can be found, or when a
    /// GameNightBanner already sits below the found canvas, active or not. The host's parent canvas
    /// is tried first, then any canvas in the scene.
    /// </summary>
    public static GameNightBanner Attach(Transform host, AppGameType gameType)
    {
        var canvas = host != null ? host.GetComponentInParent<Canvas>() : null;
        if (canvas == null) canvas = FindFirstObjectByType<Canvas>();
        if (canvas == null || canvas.GetComponentInChildren<GameNightBanner>(true) != null) return null;
        var container = new GameObject("GameNightBanner", typeof(RectTransform));
        // Parents to the root canvas rather than the found one, so nested canvases still get a
        // full-screen overlay.
        container.transform.SetParent(canvas.rootCanvas.transform, false);
        var rect = (RectTransform)container.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Zero offsets with 0..1 anchors make the container fill the root canvas exactly.
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var banner = container.AddComponent<GameNightBanner>();
        // Start only runs after Attach returns, so gameType is already set when Start checks it
        // for panel mode.
        banner.gameType = gameType;
        return banner;
    }

    /// <summary>
    /// Scale from 1080-pixel reference units to the real canvas; on a 720-high canvas unit is about
    /// 0.667, so the 78-unit strip becomes 52 pixels tall.
    /// </summary>
    private float unit = 1f;
    private AppGameType gameType;
    private RectTransform root;
    private GameObject strip;
    private GameObject planner;
    private TMP_Text stripText, plannerTime;
    private Button primaryButton, cancelButton;
    private TMP_Text primaryLabel;
    /// <summary>
    /// Index i is the button for today plus i days; RenderPlanner relabels all seven.
    /// </summary>
    private readonly Button[] dayButtons = new Button[7];
    /// <summary>
    /// Night currently shown; null or exists == false means there is nothing planned.
    /// </summary>
    private GameNightDto current;
    /// <summary>
    /// All nights from the last reply; nightIndex points into this array and current is
    /// nights[nightIndex].
    /// </summary>
    private GameNightDto[] nights = Array.Empty<GameNightDto>();
    private int nightIndex;
    /// <summary>
    /// Day offset from today, kept within 0..6 by StepDay and by the seven day buttons.
    /// </summary>
    private int plannerDay;
    /// <summary>
    /// Minutes since midnight; 21 * 60 = 1260 shows as 21:00, and StepTime moves it in 30-minute
    /// steps within 480..1410.
    /// </summary>
    private int plannerMinutes = 21 * 60;

    /// <summary>
    /// Set only after BuildPanel succeeds; Render, StepTime, NewNight and ConfirmPlan branch on it.
    /// </summary>
    private bool panelMode;
    private GameObject panelRoot, panelNone, panelPlanned;
    private TMP_Text panelMessage, panelDay, panelTime, panelDate, panelCreator, panelGoing, panelRespondLabel;
    private Button panelRespond, panelCancel, panelNew, panelPlan, panelBack, panelPrev, panelNext;
    /// <summary>
    /// Forces the planner view in panel mode even while a night exists; it is cleared by VAZGEÇ,
    /// after a successful plan post, or when Apply finds no night.
    /// </summary>
    private bool planningNew;
    /// <summary>
    /// Last plan body sent; the confirm Yes button resends it with force set after a conflict.
    /// </summary>
    private PlanDto pendingPlan;
    private GameObject confirmBox;
    private TMP_Text confirmText, confirmNoLabel;
    private Button confirmYes, confirmNo;
    /// <summary>
    /// True while a Send request is pending; every user action and confirm Yes return early while
    /// it is set. Load does not touch it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set once the server answers 404 or 405 to Load; it hides the UI and ends RefreshLoop, and
    /// the code never clears it.
    /// </summary>
    private bool unsupported;

    private void Start()
    {
        root = (RectTransform)transform;
        // Forces layout so the root canvas rect has its real height before unit is derived from
        // it.
        Canvas.ForceUpdateCanvases();
        var refH = ((RectTransform)root.GetComponentInParent<Canvas>().rootCanvas.transform)
            .rect.height;
        // Heights of 1 or less mean the canvas is not sized yet, so unit stays 1.
        if (refH > 1f) unit = refH / 1080f;
        // Built before either mode because both call ShowConfirm, and after unit so its sizes are
        // scaled.
        BuildConfirm();

        // Gerçek lobideki oyun gecesi paneliyle (aynı Planla / Geliyorsun / İptal).
        if (gameType == AppGameType.None && BuildPanel())
        {
            StartCoroutine(RefreshLoop());
            return;
        }

        BuildStrip();
        BuildPlanner();
        // Hidden until the first Render, which happens only after a successful or 404/405 load.
        strip.SetActive(false);       // veri gelene kadar gizli
        StartCoroutine(RefreshLoop());
    }

    // Gerçek Lobi ekranındaki "AKTİF MAÇLAR" panelinin aynı sürümü: kart ağacı,
    // başlık, gövde ve sınır doğrudan onun kopyası.
    private bool BuildPanel()
    {
        // Searches the whole root canvas, including inactive objects, for "LobbyPanels", then its
        // direct child "ActiveMatchesPanel".
        var panels = FindDeep(root.GetComponentInParent<Canvas>().rootCanvas.transform,
            "LobbyPanels");
        var matchesCard = panels != null ? panels.Find("ActiveMatchesPanel") : null;
        // GameObject.Find only returns an active object; its copy becomes the template for every
        // PanelButton.
        var labelTemplate = GameObject.Find("ChallengeButton");   // gerçek TMP etiketi
        if (matchesCard == null || labelTemplate == null) return false;
        buttonTemplate = labelTemplate;

        // The clone becomes a sibling of the original card inside the same panels parent.
        panelRoot = Instantiate(matchesCard.gameObject, panels, false);
        panelRoot.name = "GameNightPanel";

        var rect = (RectTransform)panelRoot.transform;
        // Only the horizontal anchors change, to 69%..96% of the parent's width; the vertical
        // anchors copied from the card stay.
        rect.anchorMin = new Vector2(0.69f, rect.anchorMin.y);
        rect.anchorMax = new Vector2(0.96f, rect.anchorMax.y);

        // Keeps ExternalTitle, retitled, and TitleText, and destroys every other child so the
        // clone is an empty card.
        foreach (Transform c in panelRoot.transform)
        {
            if (c.name == "ExternalTitle")
            {
                var t = c.GetComponent<TMP_Text>();
                if (t != null) t.text = "OYUN GECESİ";
            }
            else if (c.name != "TitleText")
                Destroy(c.gameObject);
        }
        // Removes the copied LayoutElement so its sizing values no longer apply to the clone.
        var layout = panelRoot.GetComponent<LayoutElement>();
        if (layout != null) Destroy(layout);

        // TitleText is reused as the source of every PanelText; it is hidden, so each copy has to
        // be switched on again.
        textTemplate = panelRoot.transform.Find("TitleText")?.GetComponent<TMP_Text>();
        if (textTemplate == null) return false;
        textTemplate.gameObject.SetActive(false);   // kopyalanacak hazır dosya
        panelMode = true;

        // panelNone holds the planner: day stepper, time stepper, VAZGEÇ and PLANLA; panelPlanned
        // shows the selected night.
        panelNone = Area("Planla", panelRoot.transform);
        panelMessage = PanelText(panelNone.transform, "Planlanmış bir oyun gecesi yok.",
            0.80f, 0.96f, 30f, Color.white);
        PanelText(panelNone.transform, "GÜN", 0.70f, 0.78f, 22f, Gold, 0f, 1f);
        PanelButton(panelNone.transform, "‹", 0f, 0.20f, 0.56f, 0.70f, () => StepDay(-1));
        panelDay = PanelText(panelNone.transform, "", 0.56f, 0.70f, 30f, Color.white, 0.2f, 0.8f);
        PanelButton(panelNone.transform, "›", 0.80f, 1f, 0.56f, 0.70f, () => StepDay(1));
        PanelText(panelNone.transform, "SAAT", 0.44f, 0.52f, 22f, Gold, 0f, 1f);
        PanelButton(panelNone.transform, "–", 0f, 0.20f, 0.30f, 0.44f, () => StepTime(-30));
        panelTime = PanelText(panelNone.transform, "", 0.30f, 0.44f, 40f, Color.white, 0.2f, 0.8f);
        PanelButton(panelNone.transform, "+", 0.80f, 1f, 0.30f, 0.44f, () => StepTime(30));
        // VAZGEÇ only leaves new-night mode; RenderPanel shows it only when a night already
        // exists.
        panelBack = PanelButton(panelNone.transform, "VAZGEÇ", 0f, 0.48f, 0.04f, 0.20f,
            () => { planningNew = false; RenderPanel(); });
        panelPlan = PanelButton(panelNone.transform, "PLANLA", 0.52f, 1f, 0.04f, 0.20f, ConfirmPlan);

        panelPlanned = Area("Plan", panelRoot.transform);
        panelDate = PanelText(panelPlanned.transform, "", 0.84f, 1f, 44f, Gold, 0.15f, 0.85f);
        panelPrev = PanelButton(panelPlanned.transform, "‹", 0f, 0.15f, 0.85f, 0.99f,
            () => StepNight(-1));
        panelNext = PanelButton(panelPlanned.transform, "›", 0.85f, 1f, 0.85f, 0.99f,
            () => StepNight(1));
        panelCreator = PanelText(panelPlanned.transform, "", 0.75f, 0.84f, 26f, Bone);
        panelGoing = PanelText(panelPlanned.transform, "", 0.36f, 0.74f, 30f, Color.white);
        panelGoing.alignment = TextAlignmentOptions.Top;
        // Shares OnPrimary with the strip, so pressing it toggles the player's attendance;
        // RenderPanel swaps its caption.
        panelRespond = PanelButton(panelPlanned.transform, "GELİYORUM", 0.1f, 0.9f, 0.18f, 0.33f,
            OnPrimary);
        panelRespondLabel = panelRespond.GetComponentInChildren<TMP_Text>(true);
        panelCancel = PanelButton(panelPlanned.transform, "İPTAL ET", 0f, 0.48f, 0.02f, 0.15f,
            CancelNight);
        panelNew = PanelButton(panelPlanned.transform, "YENİ GECE", 0.52f, 1f, 0.02f, 0.15f,
            NewNight);

        // Same default as OpenPlanner: after 20:30, which is plannerMinutes - 30 = 1230 minutes,
        // the first suggestion is tomorrow. At 20:45, 1245 > 1230 gives plannerDay 1. Panel mode
        // sets this only once, here.
        plannerDay = DateTime.Now.TimeOfDay.TotalMinutes > plannerMinutes - 30 ? 1 : 0;
        panelNone.SetActive(false);
        panelPlanned.SetActive(false);
        return true;
    }

    private GameObject buttonTemplate;
    private TMP_Text textTemplate;

    /// <summary>
    /// Walks the whole subtree, including root itself and inactive objects, and returns the first
    /// name match in GetComponentsInChildren order, or null.
    /// </summary>
    private static Transform FindDeep(Transform root, string name)
    {
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }

    /// <summary>
    /// Creates a child rect inset 9% on each side and 7% top and bottom, so content stays inside
    /// the card's border.
    /// </summary>
    private static GameObject Area(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = new Vector2(0.09f, 0.07f);     // gövde altındaki boşluk
        rect.anchorMax = new Vector2(0.91f, 0.93f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return go;
    }

    /// Gerçek lobinin başlık etiketinden kopya (otomatik punto — daralırsa küçülür).
    private TMP_Text PanelText(Transform parent, string text, float yMin, float yMax,
        float size, Color color, float xMin = 0f, float xMax = 1f)
    {
        // Anchors are fractions of parent; the text auto-sizes between 14 and size and ends in an
        // ellipsis when even 14 does not fit.
        var t = Instantiate(textTemplate, parent, false);
        t.gameObject.SetActive(true);
        t.name = "Text";
        var tr = t.rectTransform;
        tr.anchorMin = new Vector2(xMin, yMin);
        tr.anchorMax = new Vector2(xMax, yMax);
        tr.offsetMin = tr.offsetMax = Vector2.zero;
        t.text = text;
        t.color = color;
        t.margin = Vector4.zero;
        t.alignment = TextAlignmentOptions.Center;
        t.enableAutoSizing = true;
        t.fontSizeMax = size;
        t.fontSizeMin = 14f;
        t.textWrappingMode = TextWrappingModes.Normal;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        return t;
    }

    /// Gerçek lobi butonunun kopyası — görünümü buton kendisiyle gelir.
    private Button PanelButton(Transform parent, string caption, float xMin, float xMax,
        float yMin, float yMax, UnityEngine.Events.UnityAction action)
    {
        var go = Instantiate(buttonTemplate, parent, false);
        go.name = "Button";
        go.SetActive(true);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = new Vector2(xMin, yMin);
        rect.anchorMax = new Vector2(xMax, yMax);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var button = go.GetComponent<Button>();
        // A fresh event replaces every listener copied from the template button, so only action
        // runs on click.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
        var label = go.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.text = caption;
            label.enableAutoSizing = true;
            label.fontSizeMin = 12f;
            // Single-character captions such as "‹" or "+" may grow to 44; longer captions are
            // capped at 30 and never wrap.
            label.fontSizeMax = caption.Length <= 1 ? 44f : 30f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
        }
        return button;
    }

    private void StepDay(int delta)
    {
        // Clamps without wrapping: stepping past 6 stays on day 6, and stepping below 0 stays on
        // today.
        plannerDay = Mathf.Clamp(plannerDay + delta, 0, 6);
        RenderPanelPlanner();
    }

    private void RenderPanelPlanner()
    {
        var day = DateTime.Today.AddDays(plannerDay);
        // Offsets 0 and 1 get "Bugün" and "Yarın"; others use the weekday name, since Days starts
        // with Sunday to match DayOfWeek values 0..6.
        panelDay.text = (plannerDay == 0 ? "Bugün"
                       : plannerDay == 1 ? "Yarın"
                       : Days[(int)day.DayOfWeek])
                      + "\n<size=65%>" + day.Day + " " + Months[day.Month - 1] + "</size>";
        // Two-digit hours and minutes: 1290 minutes gives "21" and "30", shown as 21:30.
        panelTime.text = (plannerMinutes / 60).ToString("00") + ":" + (plannerMinutes % 60).ToString("00");
    }

    private void RenderPanel()
    {
        // Once unsupported the whole cloned card is hidden, not only its contents.
        if (unsupported) { panelRoot.SetActive(false); return; }
        panelRoot.SetActive(true);
        var hasNight = current != null && current.exists;
        // The planner shows when there is no night or when the user asked for a new one; the two
        // areas are never visible together.
        var showPlanner = !hasNight || planningNew;
        panelNone.SetActive(showPlanner);
        panelPlanned.SetActive(!showPlanner);
        if (showPlanner)
        {
            panelMessage.text = hasNight ? "Yeni oyun gecesi planla." : "Planlanmış bir oyun gecesi yok.";
            panelBack.gameObject.SetActive(hasNight);
            // Without VAZGEÇ the plan button is centred at 15%..85%; with it, PLANLA takes the
            // right half.
            SetX(panelPlan, hasNight ? 0.52f : 0.15f, hasNight ? 1f : 0.85f);
            RenderPanelPlanner();
            return;
        }
        // The local player's id is matched case-insensitively against the going list to choose
        // VAZGEÇTİM or GELİYORUM.
        var me = PlayerPrefs.GetString("PlayerId", "");
        var going = current.going ?? Array.Empty<GameNightPerson>();
        var iGo = going.Any(p => string.Equals(p.playerId, me, StringComparison.OrdinalIgnoreCase));
        panelDate.text = FormatStart(current.startsAt);
        panelCreator.text = "Planlayan: " + current.createdByName
                          + (nights.Length > 1 ? "   •   " + (nightIndex + 1) + "/" + nights.Length : "");
        panelPrev.gameObject.SetActive(nights.Length > 1);
        panelNext.gameObject.SetActive(nights.Length > 1);
        // Lists at most six names and counts the rest: nine people give six names and "+3 kişi
        // daha".
        panelGoing.text = going.Length == 0
            ? "Henüz gelen yok."
            : "<color=#FFD473>Gelenler (" + going.Length + ")</color>\n"
              + string.Join("\n", going.Take(6).Select(p => p.displayName))
              + (going.Length > 6 ? "\n+" + (going.Length - 6) + " kişi daha" : "");
        panelRespondLabel.text = iGo ? "VAZGEÇTİM" : "GELİYORUM";
        panelCancel.gameObject.SetActive(current.canCancel);
        // With the cancel button hidden, YENİ GECE moves to the centre at 25%..75%.
        SetX(panelNew, current.canCancel ? 0.52f : 0.25f, current.canCancel ? 1f : 0.75f);
    }

    /// <summary>
    /// Changes only horizontal anchors and resets offsets so the button fills its new slice.
    /// </summary>
    private static void SetX(Button button, float xMin, float xMax)
    {
        var rect = (RectTransform)button.transform;
        rect.anchorMin = new Vector2(xMin, rect.anchorMin.y);
        rect.anchorMax = new Vector2(xMax, rect.anchorMax.y);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    private void StepNight(int delta)
    {
        if (nights.Length < 2) return;
        // Wraps in both directions; adding Length first keeps the value non-negative, so index 0
        // with delta -1 and three nights gives (0 - 1 + 3) % 3 = 2. This only redraws and sends
        // nothing.
        nightIndex = (nightIndex + delta + nights.Length) % nights.Length;
        current = nights[nightIndex];
        Render();
    }

    // Görünen butonları sağdan sola dizer, metni kalan alana sığdırır.
    private void LayoutStrip()
    {
        // Start is the left edge of the primary button: its centre is -172 from the right with
        // width 320, so -172 - 160 = -332 reference units.
        var x = -332f;                                   // sağ kenardan girinti (×unit)
        // Visible buttons are packed right to left with 12-unit gaps, and hidden ones are skipped
        // so no hole remains. With cancel at width 190 the centre goes to -332 - 12 - 95 = -439,
        // and x becomes -534.
        foreach (var b in new[] { cancelButton, newButton, nextButton })
        {
            if (!b.gameObject.activeSelf) continue;
            var r = (RectTransform)b.transform;
            // sizeDelta is already scaled, so dividing by unit brings the width back to reference
            // units before positions are scaled again.
            var w = r.sizeDelta.x / unit;
            r.anchoredPosition = new Vector2(x - 12f - w / 2f, 0f) * unit;
            x -= 12f + w;
        }
        // The text's right edge stops 12 units left of the last placed button, replacing the -556
        // set in BuildStrip.
        stripText.rectTransform.offsetMax = new Vector2(x - 12f, 0f) * unit;
    }

    private void NewNight()
    {
        if (busy) return;
        // Panel mode switches its own card to the planner; strip mode opens the overlay planner
        // instead.
        if (panelMode) { planningNew = true; RenderPanel(); return; }
        OpenPlanner();
    }

    // ---------------------------------------------------------------- Şerit
    private void BuildStrip()
    {
        strip = Box("Strip", root, Fill, framed: true);
        var rect = (RectTransform)strip.transform;
        // Hangs from the top centre of the banner, 16 units down, 1500 by 78 reference units.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -16 * unit);
        rect.sizeDelta = new Vector2(1500f, 78f) * unit;

        stripText = Label(strip.transform, "", 27f * unit, Bone);
        stripText.alignment = TextAlignmentOptions.MidlineLeft;
        stripText.rectTransform.anchorMin = new Vector2(0f, 0f);
        stripText.rectTransform.anchorMax = new Vector2(1f, 1f);
        stripText.rectTransform.offsetMin = new Vector2(24f, 0f) * unit;
        stripText.rectTransform.offsetMax = new Vector2(-556f, 0f) * unit;
        stripText.enableAutoSizing = true;
        stripText.fontSizeMax = 27f * unit;
        stripText.fontSizeMin = 16f * unit;
        stripText.overflowMode = TextOverflowModes.Ellipsis;

        // Only the primary button's position stays fixed; LayoutStrip repositions the other three.
        primaryButton = StripButton("Primary", -172f, 320f, out primaryLabel);
        primaryButton.onClick.AddListener(OnPrimary);

        cancelButton = StripButton("Cancel", -440f, 190f, out var cancelLabel);
        cancelLabel.text = "İPTAL ET";
        cancelButton.onClick.AddListener(CancelNight);

        newButton = StripButton("New", -650f, 200f, out var newLabel);
        newLabel.text = "YENİ GECE";
        newButton.onClick.AddListener(NewNight);

        nextButton = StripButton("Next", -805f, 80f, out var nextLabel);
        nextLabel.text = "›";
        nextButton.onClick.AddListener(() => StepNight(1));
    }

    private Button nextButton, newButton;

    private Button StripButton(string name, float x, float width, out TMP_Text label)
    {
        var go = Box(name, strip.transform, ButtonFill, framed: true);
        var rect = (RectTransform)go.transform;
        // Anchored at the strip's right middle with the default centre pivot, so x is the button
        // centre's offset from the right edge.
        rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
        rect.anchoredPosition = new Vector2(x, 0f) * unit;
        rect.sizeDelta = new Vector2(width, 56f) * unit;
        label = Label(go.transform, "", 24f * unit, Bone);
        Stretch(label.rectTransform);
        label.enableAutoSizing = true;
        label.fontSizeMax = 24f * unit;
        label.fontSizeMin = 13f * unit;
        label.margin = Vector4.one * 6f * unit;
        return go.AddComponent<Button>();
    }

    private void Render()
    {
        if (panelMode) { RenderPanel(); return; }
        // Guards calls made before BuildStrip ran.
        if (strip == null) return;     // panel modu (lobi paneli) şeridi kullanmaz
        if (unsupported) { strip.SetActive(false); return; }
        strip.SetActive(true);

        var me = PlayerPrefs.GetString("PlayerId", "");
        // With no night only the primary button remains, and it opens the planner.
        if (current == null || !current.exists)
        {
            stripText.text = "<color=#FFD473>OYUN GECESİ</color>   Planlanmış bir oyun gecesi yok.";
            primaryLabel.text = "OYUN GECESİ PLANLA";
            primaryButton.GetComponent<Image>().color = ButtonFill;
            cancelButton.gameObject.SetActive(false);
            newButton.gameObject.SetActive(false);
            nextButton.gameObject.SetActive(false);
            LayoutStrip();
            return;
        }

        var going = current.going ?? Array.Empty<GameNightPerson>();
        var iGo = going.Any(p => string.Equals(p.playerId, me, StringComparison.OrdinalIgnoreCase));
        var names = going.Length == 0
            ? "Henüz gelen yok"
            : going.Length + " kişi geliyor: " + string.Join(", ", going.Select(p => p.displayName));
        var shown = nights.Length > 1 ? " (" + (nightIndex + 1) + "/" + nights.Length + ")" : "";
        stripText.text = "<color=#FFD473>OYUN GECESİ" + shown + "   " + FormatStart(current.startsAt) + "</color>   " + names;
        // The primary button toggles attendance, with a green ActiveFill while the player is
        // going.
        primaryLabel.text = iGo ? "GELİYORSUN • VAZGEÇ" : "GELİYORUM";
        primaryButton.GetComponent<Image>().color = iGo ? ActiveFill : ButtonFill;
        cancelButton.gameObject.SetActive(current.canCancel);
        newButton.gameObject.SetActive(true);
        nextButton.gameObject.SetActive(nights.Length > 1);
        LayoutStrip();
    }

    private void OnPrimary()
    {
        if (busy) return;
        // In panel mode the respond button is only shown when a night exists, so this branch is
        // reached from the strip.
        if (current == null || !current.exists) { OpenPlanner(); return; }
        var me = PlayerPrefs.GetString("PlayerId", "");
        var going = (current.going ?? Array.Empty<GameNightPerson>())
            .Any(p => string.Equals(p.playerId, me, StringComparison.OrdinalIgnoreCase));
        // Sends the opposite of the current state, so each press toggles attendance; the reply is
        // applied like a load.
        StartCoroutine(Send("game-nights/" + current.id + "/respond",
            JsonUtility.ToJson(new RespondDto { playerId = me, going = !going }), expectNight: true));
    }

    private void CancelNight()
    {
        if (busy || current == null || !current.exists) return;
        // Sends only the player id; the body's going field serialises as false and is not used by
        // this call's shown logic.
        StartCoroutine(Send("game-nights/" + current.id + "/cancel",
            JsonUtility.ToJson(new RespondDto { playerId = PlayerPrefs.GetString("PlayerId", "") }),
            expectNight: true));
    }

    // ------------------------------------------------------ Onay/bilgi ekranı
    private void BuildConfirm()
    {
        // Full-screen dimming overlay inside the banner; its Image also takes clicks aimed at the
        // UI below.
        confirmBox = new GameObject("GameNightConfirm", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        confirmBox.transform.SetParent(transform, false);
        Stretch((RectTransform)confirmBox.transform);
        confirmBox.GetComponent<Image>().color = new Color(0, 0, 0, 0.72f);
        var box = Box("Box", confirmBox.transform, Fill, framed: true);
        ((RectTransform)box.transform).sizeDelta = new Vector2(1000f, 400f) * unit;

        var title = Label(box.transform, "OYUN GECESİ", 36f * unit, Gold);
        Place(title.rectTransform, 0, -26f, 900f, 50f);
        confirmText = Label(box.transform, "", 30f * unit, Bone);
        Place(confirmText.rectTransform, 0, -90f, 900f, 170f);
        confirmText.textWrappingMode = TextWrappingModes.Normal;
        confirmText.enableAutoSizing = true;
        confirmText.fontSizeMax = 30f * unit;
        confirmText.fontSizeMin = 16f * unit;

        confirmYes = PlannerButton(box.transform, "Yes", "EVET, PLANLA", 170f, -290f, 320f, 84f, 28f);
        // Hides first, then resends the stored plan with force = true to the same group endpoint;
        // it does nothing while busy or with no stored plan.
        confirmYes.onClick.AddListener(() =>
        {
            confirmBox.SetActive(false);
            if (pendingPlan == null || busy) return;
            pendingPlan.force = true;
            StartCoroutine(Send("groups/" + PlayerPrefs.GetString("SelectedGroupId", "")
                + "/game-night", JsonUtility.ToJson(pendingPlan), expectNight: true));
        });
        confirmNo = PlannerButton(box.transform, "No", "VAZGEÇ", -170f, -290f, 320f, 84f, 28f);
        confirmNoLabel = confirmNo.GetComponentInChildren<TMP_Text>(true);
        // Cancelling keeps pendingPlan; a later ConfirmPlan overwrites it.
        confirmNo.onClick.AddListener(() => confirmBox.SetActive(false));
        confirmBox.SetActive(false);
    }

    private void ShowConfirm(string message, bool ask)
    {
        confirmText.text = message;
        // Info-only messages hide Yes, centre the other button and relabel it TAMAM.
        confirmYes.gameObject.SetActive(ask);
        ((RectTransform)confirmNo.transform).anchoredPosition = new Vector2(ask ? -170f : 0f, -290f) * unit;
        confirmNoLabel.text = ask ? "VAZGEÇ" : "TAMAM";
        // Moves the banner last among its siblings and the overlay last inside the banner, so the
        // dialog draws over the lobby, strip and planner.
        transform.SetAsLastSibling();
        confirmBox.transform.SetAsLastSibling();
        confirmBox.SetActive(true);
    }

    // ------------------------------------------------------------- Planlayıcı
    private void BuildPlanner()
    {
        planner = new GameObject("GameNightPlanner", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        planner.transform.SetParent(root, false);
        Stretch((RectTransform)planner.transform);
        // Semi-transparent black backdrop that dims the screen and takes clicks behind the planner
        // box.
        planner.GetComponent<Image>().color = new Color(0, 0, 0, 0.72f);   // arkasını boğar

        var box = Box("Box", planner.transform, Fill, framed: true);
        ((RectTransform)box.transform).sizeDelta = new Vector2(1120f, 580f) * unit;

        var title = Label(box.transform, "OYUN GECESİ PLANLA", 40f * unit, Gold);
        Place(title.rectTransform, 0, -30f, 1000f, 56f);
        var hint = Label(box.transform, "Gün ve saati seç; gruptaki herkese haber gider, gelecek olanlar işaretler.",
            25f * unit, Bone);
        Place(hint.rectTransform, 0, -96f, 1040f, 40f);

        for (var i = 0; i < dayButtons.Length; i++)
        {
            // Copy of i for the closure; a for-loop variable is shared by all iterations, so
            // capturing i would give 7 to every button.
            var day = i;
            var go = Box("Day" + i, box.transform, ButtonFill, framed: true);
            // Centres at (i - 3) * 150, from -450 to 450, with 138-unit buttons leaving 12-unit
            // gaps.
            Place(go.transform.GetComponent<RectTransform>(), (i - 3) * 150f, -172f, 138f, 92f);
            dayButtons[i] = go.AddComponent<Button>();
            dayButtons[i].onClick.AddListener(() => { plannerDay = day; RenderPlanner(); });
            var dayLabel = Label(go.transform, "", 24f * unit, Bone);
            Stretch(dayLabel.rectTransform);
            dayLabel.textWrappingMode = TextWrappingModes.Normal;
            dayLabel.lineSpacing = -10f;
        }

        var earlier = PlannerButton(box.transform, "Earlier", "–", -210f, -306f, 110f, 92f, 52f);
        earlier.onClick.AddListener(() => StepTime(-30));
        var later = PlannerButton(box.transform, "Later", "+", 210f, -306f, 110f, 92f, 52f);
        later.onClick.AddListener(() => StepTime(30));
        // Matches the default 21:00 until RenderPlanner rewrites it.
        plannerTime = Label(box.transform, "21:00", 64f * unit, Gold);
        Place(plannerTime.rectTransform, 0, -306f, 280f, 92f);

        var plan = PlannerButton(box.transform, "Confirm", "PLANLA", 170f, -440f, 300f, 84f, 30f);
        plan.onClick.AddListener(ConfirmPlan);
        var close = PlannerButton(box.transform, "Close", "VAZGEÇ", -170f, -440f, 300f, 84f, 30f);
        close.onClick.AddListener(() => planner.SetActive(false));
        planner.SetActive(false);
    }

    private Button PlannerButton(Transform parent, string name, string caption, float x, float y,
        float width, float height, float fontSize)
    {
        var go = Box(name, parent, ButtonFill, framed: true);
        Place(go.transform.GetComponent<RectTransform>(), x, y, width, height);
        Stretch(Label(go.transform, caption, fontSize * unit, Bone).rectTransform);
        return go.AddComponent<Button>();
    }

    private void OpenPlanner()
    {
        // Every opening resets to 21:00 today, or to tomorrow after 20:30, and discards earlier
        // choices.
        plannerDay = 0;
        plannerMinutes = 21 * 60;
        if (DateTime.Now.TimeOfDay.TotalMinutes > plannerMinutes - 30) plannerDay = 1;
        RenderPlanner();
        planner.SetActive(true);
        // Puts the planner above the strip inside the banner.
        planner.transform.SetAsLastSibling();
    }

    private void StepTime(int minutes)
    {
        // Keeps times between 08:00 and 23:30; 23:30 plus 30 stays 23:30.
        plannerMinutes = Mathf.Clamp(plannerMinutes + minutes, 8 * 60, 23 * 60 + 30);
        if (panelMode) { RenderPanelPlanner(); return; }
        RenderPlanner();
    }

    private void RenderPlanner()
    {
        var today = DateTime.Today;
        for (var i = 0; i < dayButtons.Length; i++)
        {
            var day = today.AddDays(i);
            var selected = i == plannerDay;
            dayButtons[i].GetComponent<Image>().color = selected ? ActiveFill : ButtonFill;
            var label = dayButtons[i].GetComponentInChildren<TMP_Text>(true);
            // Uses the short weekday names from ShortDays, which also start with Sunday.
            label.text = (i == 0 ? "Bugün" : i == 1 ? "Yarın" : ShortDays[(int)day.DayOfWeek])
                       + "\n<size=72%>" + day.Day + " " + Months[day.Month - 1] + "</size>";
            label.color = selected ? Gold : Bone;
        }
        plannerTime.text = (plannerMinutes / 60).ToString("00") + ":" + (plannerMinutes % 60).ToString("00");
    }

    private void ConfirmPlan()
    {
        if (busy) return;
        // Local time built from the day offset and minutes since midnight.
        var when = DateTime.Today.AddDays(plannerDay).AddMinutes(plannerMinutes);
        // Rejects times in the past and within the next five minutes: at 20:57, today at 21:00 is
        // not after 21:02, so it is refused. The message lands where the planner shows text and is
        // replaced on the next redraw.
        if (when <= DateTime.Now.AddMinutes(5))
        {
            if (panelMode) panelMessage.text = "Geçmiş bir saat seçilemez.";
            else plannerTime.text = "<size=45%>Geçmiş bir saat seçilemez</size>";
            return;
        }
        // In strip mode the planner closes before sending; in panel mode planner is null and the
        // card stays.
        if (planner != null) planner.SetActive(false);
        var body = new PlanDto
        {
            playerId = PlayerPrefs.GetString("PlayerId", ""),
            gameType = gameType.ToString(),
            startsAt = when.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
        };
        // Kept with force false so a 409 conflict can be confirmed and resent.
        pendingPlan = body;
        StartCoroutine(Send("groups/" + PlayerPrefs.GetString("SelectedGroupId", "") + "/game-night",
            JsonUtility.ToJson(body), expectNight: true));
    }

    // ------------------------------------------------------------------- Ağ

    private IEnumerator RefreshLoop()
    {
        // Real-time wait, so the 20-second poll is not affected by Time.timeScale.
        var wait = new WaitForSecondsRealtime(20f);
        // The flag is checked only after each wait, so the loop stops on the tick after Load sets
        // unsupported.
        while (!unsupported)
        {
            yield return Load();
            yield return wait;
        }
    }

    /// <summary>
    /// JsonUtility needs [Serializable] and public fields; member names must match the JSON keys.
    /// </summary>
    [Serializable]
    private sealed class GameNightList
    {
        public GameNightDto[] nights;
        /// <summary>
        /// Id the server wants shown; Apply prefers it over the night currently shown.
        /// </summary>
        public string selectedId;
    }

    [Serializable]
    private sealed class ConflictDto
    {
        /// <summary>
        /// When true, the conflict dialog offers to resend the plan with force.
        /// </summary>
        public bool needsConfirm;
        public string message;
    }

    [Serializable]
    private sealed class PlanDto
    {
        public string playerId;
        public string gameType;
        public string startsAt;
        /// <summary>
        /// False on the first send; set only by confirm Yes.
        /// </summary>
        public bool force;
    }

    [Serializable]
    private sealed class RespondDto
    {
        public string playerId;
        public bool going;
    }

    private IEnumerator Load()
    {
        var groupId = PlayerPrefs.GetString("SelectedGroupId", "");
        var playerId = PlayerPrefs.GetString("PlayerId", "");
        // Without GUID-shaped group and player ids nothing is requested and nothing is rendered,
        // so the strip stays hidden.
        if (!Guid.TryParse(groupId, out _) || !Guid.TryParse(playerId, out _)) yield break;
        using var request = UnityWebRequest.Get("https://www.gamenight-studio.example/api/groups/" + groupId
            + "/game-night?gameType=" + gameType + "&playerId=" + playerId);
        // Eight-second timeout; other failures are ignored and the next poll tries again.
        request.timeout = 8;
        request.SetRequestHeader("X-Session-Token", PlayerPrefs.GetString("AccountSessionToken", ""));
        yield return request.SendWebRequest();
        if (request.result == UnityWebRequest.Result.Success) Apply(request.downloadHandler.text);
        else if (request.responseCode == 404 || request.responseCode == 405)
        {
            unsupported = true;
            Render();
        }
    }

    private IEnumerator Send(string path, string json, bool expectNight)
    {
        // Set before the request and cleared as soon as it finishes, so user actions are blocked
        // only while a post is pending.
        busy = true;
        using var req = new UnityWebRequest("https://www.gamenight-studio.example/api/" + path, UnityWebRequest.kHttpVerbPOST);
        req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.timeout = 8;
        req.SetRequestHeader("Content-Type", "application/json");
        req.SetRequestHeader("X-Session-Token", PlayerPrefs.GetString("AccountSessionToken", ""));
        yield return req.SendWebRequest();
        busy = false;

        // Only plan posts end in "/game-night"; respond and cancel paths never reach the conflict
        // dialog.
        if (req.responseCode == 409 && path.EndsWith("/game-night"))
        {
            ConflictDto info = null;
            // An unreadable body leaves info null, which gives the default message with no Yes
            // button.
            try { info = JsonUtility.FromJson<ConflictDto>(req.downloadHandler.text); }
            catch (Exception) { }
            var message = string.IsNullOrEmpty(info?.message) ? "Bu saate oyun gecesi planlanamadı." : info.message;
            // "needsConfirm" gelmezse mesaj yalnızca bilgi olarak gösterilir.
            ShowConfirm(message, info != null && info.needsConfirm);
        }
        else if (req.result == UnityWebRequest.Result.Success && expectNight)
        {
            // A successful plan leaves new-night mode, so the panel shows the planned night.
            if (path.EndsWith("/game-night")) planningNew = false;
            Apply(req.downloadHandler.text);
        }
        else yield return Load();
    }

    private void Apply(string json)
    {
        GameNightDto single = null;
        GameNightList list = null;
        try
        {
            // Both shapes are parsed from the same text; JsonUtility fills only fields whose names
            // match, so whichever shape carries data wins below.
            single = JsonUtility.FromJson<GameNightDto>(json);        // eski biçim
            list = JsonUtility.FromJson<GameNightList>(json);         // çoklu geceler
        }
        catch (Exception) { }

        // Prefers the server's selectedId, then the id shown now, so a refresh keeps the viewer on
        // the same night.
        var keep = !string.IsNullOrEmpty(list?.selectedId) ? list.selectedId : current?.id;
        if (list?.nights != null && list.nights.Length > 0) nights = list.nights;
        else if (single != null && single.exists) nights = new[] { single };
        else nights = Array.Empty<GameNightDto>();
        var index = Array.FindIndex(nights, night => string.Equals(night.id, keep, StringComparison.OrdinalIgnoreCase));
        // If the kept id is gone, the old index is clamped into the new range. Showing index 2 of
        // three, a reply with two nights gives index 1, and an empty reply gives 0.
        nightIndex = index >= 0 ? index : Mathf.Clamp(nightIndex, 0, Mathf.Max(0, nights.Length - 1));
        current = nights.Length > 0 ? nights[nightIndex] : null;
        // With nothing left to show, new-night mode ends so the plain "no night" planner appears.
        if (current == null) planningNew = false;
        Render();
    }

    // ------------------------------------------------------------ Yardımcılar

    private static string FormatStart(string utcText)
    {
        // Reads the text as UTC; on a parse failure the date part shows as an empty string.
        if (!DateTime.TryParse(utcText, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)) return "";
        var local = parsed.ToLocalTime();
        // Compares calendar dates, not elapsed hours, so 23:50 tomorrow still counts as one day
        // away.
        var days = (local.Date - DateTime.Today).Days;
        // 0 and 1 get their own words and 2..6 the weekday name; anything else, past dates
        // included, gets the day number and short month.
        var day = days == 0 ? "Bugün" : days == 1 ? "Yarın" : days is > 1 and < 7
            ? Days[(int)local.DayOfWeek] : local.Day + " " + Months[local.Month - 1];
        return day + " " + local.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    [Serializable]
    public sealed class GameNightDto
    {
        /// <summary>
        /// False in a reply that carries no night; Apply ignores such a single night.
        /// </summary>
        public bool exists;
        public string id, gameType, startsAt, createdByPlayerId, createdByName;
        /// <summary>
        /// Server-decided; it alone decides whether the cancel button is shown.
        /// </summary>
        public bool canCancel;
        public GameNightPerson[] going;
    }

    [Serializable]
    public sealed class GameNightPerson
    {
        public string playerId, displayName;
    }

    private static readonly Color Frame = new(0.82f, 0.63f, 0.30f, 1f);
    private static readonly Color Fill = new(0.085f, 0.075f, 0.070f, 1f);
    private static readonly Color ButtonFill = new(0.24f, 0.18f, 0.10f, 1f);
    private static readonly Color ActiveFill = new(0.10f, 0.32f, 0.22f, 1f);
    private static readonly Color Bone = new(0.96f, 0.90f, 0.76f, 1f);
    private static readonly Color Gold = new(1f, 0.83f, 0.45f, 1f);
    /// <summary>
    /// Indexed by DayOfWeek, which puts Sunday at 0.
    /// </summary>
    private static readonly string[] Days = { "Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi" };
    private static readonly string[] ShortDays = { "Paz", "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt" };
    /// <summary>
    /// Indexed by Month - 1.
    /// </summary>
    private static readonly string[] Months = { "Oca", "Şub", "Mar", "Nis", "May", "Haz", "Tem", "Ağu", "Eyl", "Eki", "Kas", "Ara" };

    private GameObject Box(string name, Transform parent, Color color, bool framed)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = color;
        if (framed)
        {
            var outline = go.AddComponent<Outline>();
            outline.effectColor = Frame;
            // Outline thickness follows unit but never drops below 0.6, so it stays at least 1.2
            // pixels wide.
            outline.effectDistance = new Vector2(2f, -2f) * Mathf.Max(0.6f, unit);
        }
        return go;
    }

    private void Place(RectTransform rect, float x, float y, float width, float height)
    {
        // Anchors and pivots at the parent's top centre, so negative y moves down; all values are
        // reference units scaled by unit.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(x, y) * unit;
        rect.sizeDelta = new Vector2(width, height) * unit;
    }

    private static TMP_Text Label(Transform parent, string text, float size, Color color)
    {
        var go = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var label = go.GetComponent<TMP_Text>();
        global::UiFont.Apply(label);
        label.text = text;
        label.fontSize = size;
        label.color = color;
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        // Labels take no raycasts, so clicks on a caption reach the button's own Image.
        label.raycastTarget = false;
        return label;
    }

    private static void Stretch(RectTransform rect)
    {
        // Fills the parent exactly; used for overlays and button captions.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
}
