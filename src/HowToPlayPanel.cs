/*
 * Builds a modal help popup at runtime under a host transform: a backdrop that stretches over the
 * whole host, a fixed-size card centred on it, and title, body and OK-button objects cloned from
 * caller-supplied templates and positioned by Place relative to the card's centre. Show does not
 * consult ShownBefore, so callers decide whether to show it. Clicking OK writes ShownKey = 1 to
 * PlayerPrefs, which ShownBefore reads back, and then destroys the whole popup.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// A reusable "Nasıl Oynanır?" information panel.
//
// The UI is built entirely at runtime against an existing scene element, so no
// scene or prefab edit is needed: it's anchored to the full area of whatever
// Transform is passed in (typically the GameSelectMenu canvas).
public static class HowToPlayPanel
{
    // The panel text.
    public const string Message =
        "1. Oynamak istediğin oyunu seç: Tavla, King ya da Okey.\n" +
        "2. GRUPLAR'dan arkadaşlarınla bir grup kur ya da bir gruba katıl.\n" +
        "3. Grupta masa aç; arkadaşların oturunca oyun başlar.\n" +
        "4. Tavlada RASTGELE RAKİP BUL ile hemen bir rakiple oynayabilirsin.";

    private const string ShownKey = "HowToPlayShown";

    // True once the player has dismissed the panel on this device.
    public static bool ShownBefore => PlayerPrefs.GetInt(ShownKey, 0) == 1;

    // `host` = the Transform the popup overlays (e.g. the GameSelectMenu canvas panel).
    // The templates are existing objects cloned for the heading / message / button.
    public static void Show(Transform host, Transform titleTemplate, Transform bodyTemplate, Transform buttonTemplate)
    {
        // The lookup uses the exact popup name given below, so calling Show again while a popup is
        // open does nothing instead of stacking a second one.
        if (host == null || host.Find("HowToPlayPopup") != null) return;

        // Dimming backdrop.
        var popup = new GameObject("HowToPlayPopup", typeof(RectTransform));
        popup.transform.SetParent(host, false);
        var popupRect = popup.GetComponent<RectTransform>();
        // Anchors from 0 to 1 with zero offsets make the backdrop fill the host at any resolution,
        // and its Image takes the clicks aimed at elements beneath it.
        popupRect.anchorMin = Vector2.zero;
        popupRect.anchorMax = Vector2.one;
        popupRect.offsetMin = popupRect.offsetMax = Vector2.zero;
        popup.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.78f);

        // Card.
        var panel = new GameObject("Panel", typeof(RectTransform));
        panel.transform.SetParent(popup.transform, false);
        // The card keeps the default centre anchors, so this is its real size. The children placed
        // inside fit within its ±380 vertical extent: the title spans y 240..330 and the button
        // spans roughly -338..-232.
        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(1180f, 760f);
        var card = panel.AddComponent<Image>();
        var panelTexture = Resources.Load<Texture2D>("GameSelectionTheme/panel_gray");
        if (panelTexture != null)
        {
            card.sprite = Sprite.Create(
                panelTexture,
                new Rect(0, 0, panelTexture.width, panelTexture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            // A white tint draws the texture unchanged; without the resource the card falls back
            // to a near-opaque dark fill.
            card.color = Color.white;
        }
        else
        {
            card.color = new Color(0.08f, 0.08f, 0.08f, 0.98f);
        }

        // Heading.
        var title = CloneText(titleTemplate, panel.transform, "Title");
        if (title != null)
        {
            title.text = "NASIL OYNANIR";
            title.alignment = TextAlignmentOptions.Center;
            Place(title.rectTransform, new Vector2(0, 285), new Vector2(1000, 90));
        }

        // Message body.
        var body = CloneText(bodyTemplate != null ? bodyTemplate : titleTemplate, panel.transform, "Message");
        if (body != null)
        {
            body.text = Message;
            body.alignment = TextAlignmentOptions.TopLeft;
            body.textWrappingMode = TextWrappingModes.Normal;
            body.overflowMode = TextOverflowModes.Truncate;
            body.fontStyle = FontStyles.Normal;
            body.lineSpacing = 18f;
            // With auto-sizing between 22 and 40 plus Truncate, the text first shrinks to fit the
            // 980x400 box and is clipped only if it still overflows at size 22.
            body.enableAutoSizing = true;
            body.fontSizeMax = 40f;
            body.fontSizeMin = 22f;
            body.color = new Color(0.93f, 0.91f, 0.86f, 1f);
            Place(body.rectTransform, new Vector2(0f, 20f), new Vector2(980f, 400f));
        }

        // OK button.
        if (buttonTemplate != null)
        {
            var okButton = Object.Instantiate(buttonTemplate.gameObject, panel.transform, false);
            okButton.name = "OkButton";
            Place(okButton.GetComponent<RectTransform>(), new Vector2(0, -285), new Vector2(336, 106.08f));
            var button = okButton.GetComponent<Button>();
            // A fresh event drops every listener copied from the template, so only the handler
            // below runs.
            button.onClick = new Button.ButtonClickedEvent();
            button.interactable = true;
            button.onClick.AddListener(() =>
            {
                PlayerPrefs.SetInt(ShownKey, 1);
                PlayerPrefs.Save();
                // The lambda captures popup, so the click removes the backdrop together with the
                // card and all its children.
                Object.Destroy(popup);
            });
            var label = okButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = "TAMAM";
        }

        // Moving it to the last sibling draws it above every other child of the host.
        popup.transform.SetAsLastSibling();
    }

    private static TMP_Text CloneText(Transform template, Transform parent, string objectName)
    {
        // A missing template, or one without a TMP_Text, yields null, and Show then skips that
        // element.
        if (template == null || template.GetComponent<TMP_Text>() == null) return null;
        var go = Object.Instantiate(template.gameObject, parent, false);
        go.name = objectName;
        return go.GetComponent<TMP_Text>();
    }

    private static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        // Centred anchors and pivot make position an offset from the parent's centre and make size
        // an absolute width and height.
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
