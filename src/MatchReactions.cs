/*
 * Shows short preset chat reactions as bubbles during a match. When both the match and player ids
 * parse as GUIDs, it also exchanges them with a server. Create builds the button, the phrase
 * picker and the bubble stack at runtime, and Build starts polling. Each picker cell calls Send,
 * which shows the player's own bubble at once and posts the phrase index. PollLoop fetches
 * reactions newer than the last seen sequence every 1.5 real seconds and hands other players'
 * items to Show. Show places each bubble beside a seat anchor or in the top stack and fades it
 * out.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Maç sırasında kısa, ön tanımlı sohbet (tepki). Maç ve oyuncu kimliği GUID ise çevrim içi
/// çalışır. Buton, seçici ve baloncuklar istemcide oluşturulup bu örnekten yönetilir;
/// tepkiler POST /api/matches/{matchId}/reactions ile gönderilir, aynı adres 1,5 sn aralıkla
/// okunup diğer oyuncuların tepkileri balon olarak gösterilir.
/// </summary>
public sealed class MatchReactions : MonoBehaviour {
    /// <summary>Gönderilen kod, bu dizideki sıradır.</summary>
    public static readonly string[] Phrases = {
        "Güzel hamle!", "Tebrikler!", "Teşekkürler", "Kolay gelsin",
        "Şans işte...", "Hadi ama!", "Düşünüyorum, bekle", "Bir el daha?"
    };

    /// <summary>
    /// Frame colours the outline that Box adds to framed elements, Fill and ButtonFill are
    /// backgrounds, and Bone and Gold are text colours.
    /// </summary>
    private static readonly Color Frame = new Color(0.82f, 0.63f, 0.30f, 1f);
    private static readonly Color Fill = new Color(0.085f, 0.075f, 0.07f, 1f);
    private static readonly Color ButtonFill = new Color(0.20f, 0.16f, 0.11f, 1f);
    private static readonly Color Bone = new Color(0.96f, 0.90f, 0.76f, 1f);
    private static readonly Color Gold = new Color(1f, 0.83f, 0.45f, 1f);

    /// <summary>
    /// For this many seconds after a send, Send and TogglePicker refuse and Update shows a
    /// countdown on the button; it is measured in unscaled time, so changing Time.timeScale does
    /// not stretch it.
    /// </summary>
    private const float SendCooldown = 4f;

    private string matchId;
    private string playerId;
    /// <summary>
    /// Set only in Create; when false, Send still shows the local bubble but posts nothing, and no
    /// polling starts.
    /// </summary>
    private bool online;
    /// <summary>
    /// Root canvas height divided by 1080, and every size and offset is multiplied by it; a
    /// 720-high canvas gives 0.667, so the 200x70 button becomes about 133x47, and it stays 1 with
    /// no canvas or a height of 1 or less.
    /// </summary>
    private float unit = 1f;
    /// <summary>
    /// Set when a poll gets 404 and never cleared, after which SetCanSend keeps the button hidden
    /// whatever it is passed.
    /// </summary>
    private bool unsupported;

    private RectTransform root;
    private RectTransform stack;
    private GameObject picker;
    private TMP_Text buttonLabel;
    /// <summary>
    /// Starts at 0, so the first send is allowed immediately.
    /// </summary>
    private float nextSendAt;
    public RectTransform ButtonRect { get; private set; }
    /// <summary>
    /// Optional lookup from seat and sender id to a seat rect; a non-null result puts the bubble
    /// beside that seat without the sender name, while null sends it to the stack with the name
    /// prefixed.
    /// </summary>
    public Func<int, string, RectTransform> SeatAnchor;

    /// <summary>
    /// Points to the last instance that ran Awake; OnDestroy clears it only if it still points at
    /// the dying instance.
    /// </summary>
    public static MatchReactions Instance { get; private set; }

    /// <summary>
    /// Awake and OnEnable run inside AddComponent, before the ids are stored and before root
    /// exists, so OnEnable cannot start polling here; Build does that once online is known, and
    /// online needs both ids to be GUIDs.
    /// </summary>
    public static MatchReactions Create(Transform parent, string matchId, string playerId) {
        var go = new GameObject("MatchReactions", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var reactions = go.AddComponent<MatchReactions>();
        reactions.matchId = matchId;
        reactions.playerId = playerId;
        Guid guid;
        reactions.online = Guid.TryParse(matchId, out guid) && Guid.TryParse(playerId, out guid);
        reactions.Build();
        return reactions;
    }

    void Awake() { Instance = this; }

    void OnDestroy() { if (Instance == this) Instance = null; }

    void OnEnable() {
        // Because root is null until Build, this only restarts polling on later re-enables.
        if (online && root != null) StartCoroutine(PollLoop());
    }

    private void Build() {
        root = (RectTransform)transform;
        // Ölçü birimi kök Canvas yüksekliğinden (1080 referans) türetilir.
        var canvas = GetComponentInParent<Canvas>();
        if (canvas != null) {
            // Yükseklik güncel okunsun diye canvas'lar önce yenilenir.
            Canvas.ForceUpdateCanvases();
            float height = canvas.rootCanvas.transform.GetComponent<RectTransform>().rect.height;
            // Skips a zero or not-yet-laid-out canvas; a 1440-high canvas gives a unit of 1.333.
            if (height > 1f) unit = height / 1080f;
        }
        var button = Box("ReactionButton", root, ButtonFill, true);
        ButtonRect = (RectTransform)button.transform;
        ButtonRect.sizeDelta = new Vector2(200f, 70f) * unit;
        button.AddComponent<Button>().onClick.AddListener(TogglePicker);
        buttonLabel = Label(button.transform, "TEPKİ", 30f * unit, Bone);
        Stretch(buttonLabel.rectTransform);
        stack = new GameObject("Bubbles", typeof(RectTransform)).GetComponent<RectTransform>();
        stack.SetParent(root, false);
        stack.pivot = new Vector2(0.5f, 1f);
        stack.sizeDelta = Vector2.zero;
        // By default the stack hangs from the top centre, 150 units down, until PlaceStack moves
        // it.
        PlaceStack(new Vector2(0.5f, 1f), new Vector2(0f, -150f * unit));
        // Created after the button and stack, so as a later sibling the picker draws over them.
        BuildPicker();
        if (online && isActiveAndEnabled) StartCoroutine(PollLoop());
    }

    /// <summary>
    /// Tepki butonunu verilen referans butonun görünümüne (görsel ve yazı stili) uydurur.
    /// </summary>
    public void StyleButtonLike(GameObject reference) {
        // Needs Build to have run first, and does nothing without a reference.
        if (reference == null || ButtonRect == null) return;
        var source = reference.GetComponent<Image>();
        var target = ButtonRect.GetComponent<Image>();
        if (source != null && target != null) {
            target.sprite = source.sprite;
            target.type = source.type;
            target.color = source.color;
            target.material = source.material;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            var outline = ButtonRect.GetComponent<Outline>();
            // The copied sprite replaces the look Box gave the button, so Box's outline is
            // switched off.
            if (outline != null) outline.enabled = false;
        }
        // Inactive children are searched too, so a hidden label on the reference still provides
        // the text style.
        var text = reference.GetComponentInChildren<TMP_Text>(true);
        if (text != null && buttonLabel != null) {
            buttonLabel.font = text.font;
            buttonLabel.fontSharedMaterial = text.fontSharedMaterial;
            buttonLabel.fontSize = text.fontSize;
            buttonLabel.fontStyle = text.fontStyle;
            buttonLabel.color = text.color;
            buttonLabel.characterSpacing = text.characterSpacing;
        }
    }

    /// <summary>
    /// Gönderme izni yoksa buton gizlenir ve seçici kapanır; sunucu 404 döndüyse
    /// kalıcı olarak kapalı kalır.
    /// </summary>
    public void SetCanSend(bool canSend) {
        // unsupported overrides the caller, so after a 404 the button stays hidden.
        canSend = canSend && !unsupported;
        if (ButtonRect != null && ButtonRect.gameObject.activeSelf != canSend)
            ButtonRect.gameObject.SetActive(canSend);
        if (!canSend && picker != null) picker.SetActive(false);
    }

    /// <summary>
    /// Bubbles currently in the top stack, oldest first; LayoutStack positions them in this order
    /// and FadeOut removes each one as it ends.
    /// </summary>
    private readonly System.Collections.Generic.List<RectTransform> stacked = new System.Collections.Generic.List<RectTransform>();
    /// <summary>
    /// Highest reaction sequence processed; -1 means no poll response has been handled yet, which
    /// PollLoop uses to skip the backlog.
    /// </summary>
    private int lastSeq = -1;

    /// <summary>
    /// Needs Build to have created the stack; both anchors are set equal, so the stack is a point
    /// that bubbles hang down from.
    /// </summary>
    public void PlaceStack(Vector2 anchor, Vector2 position) {
        stack.anchorMin = stack.anchorMax = anchor;
        stack.anchoredPosition = position;
    }

    private void BuildPicker() {
        picker = new GameObject("ReactionPicker", typeof(RectTransform), typeof(CanvasRenderer),
            typeof(Image), typeof(Button));
        picker.transform.SetParent(root, false);
        Stretch((RectTransform)picker.transform);
        // The translucent full-screen backdrop is itself a button, so tapping outside the box
        // closes the picker.
        picker.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);
        picker.GetComponent<Button>().transition = Selectable.Transition.None;
        picker.GetComponent<Button>().onClick.AddListener(() => picker.SetActive(false));
        var box = Box("Box", picker.transform, Fill, true);
        ((RectTransform)box.transform).sizeDelta = new Vector2(820f, 520f) * unit;
        box.GetComponent<Image>().raycastTarget = true; // kutuya dokunmak seçiciyi kapatmasın diye
        var title = Label(box.transform, "TEPKİ GÖNDER", 34f * unit, Gold);
        title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        title.rectTransform.pivot = new Vector2(0.5f, 1f);
        title.rectTransform.anchoredPosition = new Vector2(0f, -22f * unit);
        title.rectTransform.sizeDelta = new Vector2(760f, 50f) * unit;
        for (int i = 0; i < Phrases.Length; i++) {
            // Copied on each iteration so that each listener captures its own index.
            int code = i;
            var cell = Box("Phrase" + i, box.transform, ButtonFill, true);
            var rt = (RectTransform)cell.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(370f, 88f) * unit;
            // Two columns of 370-wide cells: even indices are centred at -195 units and odd ones
            // at +195, leaving a 20-unit gap; rows step 102 down from 96, so phrase 5 is in the
            // right column at y -300.
            rt.anchoredPosition = new Vector2((i % 2 == 0 ? -1f : 1f) * (370f / 2f + 10f) * unit,
                -(96f + (i / 2) * 102f) * unit);
            cell.AddComponent<Button>().onClick.AddListener(() => Send(code));
            var text = Label(cell.transform, Phrases[i], 30f * unit, Bone);
            Stretch(text.rectTransform);
            // Sığmayan cümle otomatik küçültülür.
            text.enableAutoSizing = true;
            text.fontSizeMax = 30f * unit;
            text.fontSizeMin = 16f * unit;
            text.margin = Vector4.one * 8f * unit;
        }
        // The picker stays hidden until TogglePicker opens it.
        picker.SetActive(false);
    }

    private void TogglePicker() {
        // During the cooldown the button does nothing, which matches the countdown that Update
        // shows on it.
        if (Time.unscaledTime < nextSendAt) return;
        picker.SetActive(!picker.activeSelf);
        // Moved to the last sibling so it draws above any bubble or stack that was moved last
        // since Build.
        if (picker.activeSelf) picker.transform.SetAsLastSibling();
    }

    void Update() {
        if (buttonLabel == null) return;
        // The countdown is rounded up: 2.1 seconds left shows 3, and at zero or below the normal
        // label returns; the text is written only when it differs.
        float left = nextSendAt - Time.unscaledTime;
        string shown = left > 0f ? Mathf.CeilToInt(left).ToString() : "TEPKİ";
        if (buttonLabel.text != shown) buttonLabel.text = shown;
    }

    private void Send(int code) {
        // The picker closes even when the send is refused.
        picker.SetActive(false);
        if (Time.unscaledTime < nextSendAt || code < 0 || code >= Phrases.Length) return;
        nextSendAt = Time.unscaledTime + SendCooldown; // yoğun gönderici taraflar karıştırmasın
        // The player's own bubble is shown at once with seat -1 and the label "Sen"; PollLoop
        // skips items whose playerId matches, ignoring case, so it is not shown twice.
        Show(-1, playerId, "Sen", code);
        if (online) StartCoroutine(Post(code));
    }

    /// <summary>
    /// Sends playerId and the phrase index as JSON along with the stored session token; the
    /// response is never read, so a failed post changes nothing on screen.
    /// </summary>
    private IEnumerator Post(int code) {
        byte[] body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(new SendDto { playerId = playerId, code = code }));
        using (var request = new UnityWebRequest(
                   "https://www.fennerel.com/api/matches/" + matchId + "/reactions", "POST")) {
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 6;
            request.SetRequestHeader("Content-Type", "application/json");
            // If no session token is stored, the header is sent as an empty string.
            request.SetRequestHeader("X-Session-Token", PlayerPrefs.GetString("AccountSessionToken", ""));
            yield return request.SendWebRequest();
        }
    }

    /// <summary>
    /// Repeats until the object's coroutines stop or a 404 arrives; other failures simply wait 1.5
    /// seconds and retry with the same lastSeq.
    /// </summary>
    private IEnumerator PollLoop() {
        // Created once and reused; it waits in real time, so polling continues while timeScale is
        // 0.
        var wait = new WaitForSecondsRealtime(1.5f);
        while (true) {
            using (var request = UnityWebRequest.Get("https://www.fennerel.com/api/matches/" + matchId +
                       "/reactions?playerId=" + playerId + "&after=" + lastSeq)) {
                request.timeout = 6;
                request.SetRequestHeader("X-Session-Token", PlayerPrefs.GetString("AccountSessionToken", ""));
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success) {
                    ListDto list = null;
                    // A body that fails to parse leaves list null, so that pass changes nothing.
                    try { list = JsonUtility.FromJson<ListDto>(request.downloadHandler.text); }
                    catch (Exception) {}
                    if (list != null) {
                        // İlk cevap sadece tavanı alır (lastSeq -1): bağlanmadan önceki eski
                        // tepkiler gösterilmez.
                        if (lastSeq >= 0 && list.items != null)
                            foreach (var item in list.items)
                                if (item.seq > lastSeq
                                    && !string.Equals(item.playerId, playerId, System.StringComparison.OrdinalIgnoreCase))
                                    Show(item.seat, item.playerId, item.displayName, item.code);
                        // lastSeq never moves back or below 0, so after the first response the
                        // backlog skip ends even if last is missing; with lastSeq 12, last 15
                        // gives 15 and last 9 keeps 12.
                        lastSeq = Mathf.Max(lastSeq, Mathf.Max(0, list.last));
                    }
                } else if (request.responseCode == (long)HttpStatusCode.NotFound) {
                    // A missing endpoint is treated as permanent: the button is hidden and polling
                    // ends.
                    unsupported = true;
                    SetCanSend(false);
                    break;
                }
            }
            yield return wait;
        }
    }

    /// <summary>
    /// Out-of-range codes are ignored, so a bad server code shows nothing.
    /// </summary>
    public void Show(int seat, string senderId, string senderName, int code) {
        if (code < 0 || code >= Phrases.Length) return;
        var anchor = SeatAnchor != null ? SeatAnchor(seat, senderId) : null;
        // The sender name is prefixed only when there is no seat to show who sent the reaction.
        string shown = anchor == null && !string.IsNullOrWhiteSpace(senderName)
            ? senderName + ": " + Phrases[code] : Phrases[code];
        // Seat bubbles are positioned freely under root, and all others go into the stack
        // container.
        var bubble = Box("Bubble", anchor != null ? root : stack, Fill, true);
        bubble.GetComponent<Image>().raycastTarget = false;
        var rect = (RectTransform)bubble.transform;
        var text = Label(bubble.transform, shown, 30f * unit, Gold);
        Stretch(text.rectTransform);
        // The width fits the text plus 44 units of padding, clamped to 150 to 760 units; at unit
        // 1, a 300-wide phrase gives 344 and a 50-wide one is raised to 150.
        float width = Mathf.Clamp(text.GetPreferredValues(shown).x + 44f * unit,
            150f * unit, 760f * unit);
        rect.sizeDelta = new Vector2(width, 62f * unit);
        // The CanvasGroup gives FadeOut an alpha to drive and keeps the bubble from blocking taps.
        bubble.AddComponent<CanvasGroup>().blocksRaycasts = false;
        if (anchor != null) {
            // Gönderenin koltuğunun yanına, ekran merkezine doğru: yan koltuklarda yatayda,
            // diğerlerinde dikeyde kaydırılır.
            Vector3 world = anchor.TransformPoint(anchor.rect.center);
            // The seat centre is converted into root's local space so it can be compared with
            // root's centre.
            Vector2 at = root.InverseTransformPoint(world);
            Vector2 toCenter = root.rect.center - at;
            // The bubble shifts sideways only if the horizontal distance exceeds 1.6 times the
            // vertical one; with toCenter (500, 200), 500 > 320 moves it right by half the seat
            // width, half the bubble width and 14 units, while (300, -400) moves it downward
            // instead.
            Vector2 offset = Mathf.Abs(toCenter.x) > Mathf.Abs(toCenter.y) * 1.6f
                ? new Vector2(Mathf.Sign(toCenter.x) * (anchor.rect.width * 0.5f + width * 0.5f + 14f * unit), 0f)
                : new Vector2(0f, Mathf.Sign(toCenter.y) * (anchor.rect.height * 0.5f + 46f * unit));
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // Anchored at root's centre, so the position is the seat point relative to that centre
            // plus the offset.
            rect.anchoredPosition = at - root.rect.center + offset;
            bubble.transform.SetAsLastSibling();
        } else {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // New bubbles are appended, so they appear below older ones.
            stacked.Add(rect);
            LayoutStack();
            stack.SetAsLastSibling();
        }
        StartCoroutine(FadeOut(bubble, rect));
    }

    /// <summary>
    /// Lays bubbles downward from the top with 8 units between them; at unit 1, two 62-high bubbles
    /// sit at y 0 and -70.
    /// </summary>
    private void LayoutStack() {
        float position = 0f;
        foreach (var item in stacked) {
            item.anchoredPosition = new Vector2(0f, -position);
            position += item.sizeDelta.y + 8f * unit;
        }
    }

    private const float BubbleSeconds = 3.4f;

    /// <summary>
    /// The bubble stays fully opaque for about 2.95 seconds, then alpha falls linearly to 0 over
    /// the last 0.45 of the 3.4 seconds, counted in unscaled time.
    /// </summary>
    private IEnumerator FadeOut(GameObject bubble, RectTransform rect) {
        var group = bubble.GetComponent<CanvasGroup>();
        float elapsed = 0f;
        while (elapsed < BubbleSeconds) {
            elapsed += Time.unscaledDeltaTime;
            group.alpha = Mathf.Clamp01((BubbleSeconds - elapsed) / 0.45f);
            yield return null;
        }
        // Only stack bubbles are in the list, and removing one closes the gap for the rest.
        if (stacked.Remove(rect)) LayoutStack();
        Destroy(bubble);
    }

    private GameObject Box(string name, Transform parent, Color color, bool framed) {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = color;
        if (framed) {
            var outline = go.AddComponent<Outline>();
            outline.effectColor = Frame;
            // The outline offset scales with unit but never below 0.6, so it stays visible on
            // small canvases.
            outline.effectDistance = new Vector2(2f, -2f) * Mathf.Max(0.6f, unit);
        }
        return go;
    }

    /// <summary>
    /// UiFont.Apply runs first, then the text is styled bold, centred, single-line and not raycast,
    /// so labels never take taps from their buttons.
    /// </summary>
    private static TMP_Text Label(Transform parent, string text, float size, Color color) {
        var go = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var label = go.GetComponent<TMP_Text>();
        UiFont.Apply(label);
        label.text = text;
        label.fontSize = size;
        label.color = color;
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.raycastTarget = false;
        return label;
    }

    private static void Stretch(RectTransform rect) {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Body for Post, which JsonUtility builds from its public fields.
    /// </summary>
    [Serializable]
    private sealed class SendDto {
        public string playerId;
        public int code;
    }

    /// <summary>
    /// One reaction from a poll: seq orders reactions, code indexes Phrases, and seat starts at -1,
    /// the value Send uses for the local player.
    /// </summary>
    [Serializable]
    private sealed class ItemDto {
        public int seq;
        public string playerId;
        public string displayName;
        public int code;
        public int seat = -1;
    }

    /// <summary>
    /// last is the value lastSeq advances to, even when items is empty or missing.
    /// </summary>
    [Serializable]
    private sealed class ListDto {
        public int last;
        public ItemDto[] items;
    }
}
