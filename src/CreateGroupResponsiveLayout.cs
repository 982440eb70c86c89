/*
 * Fits its own RectTransform to Screen.safeArea and lays out four children inside it, in play and
 * edit mode. The children are looked up by name: a back button, a title text, an input field and a
 * create button. OnEnable caches the references and applies once. LateUpdate reapplies only when
 * the safe area or the screen size differs from the values stored by the last Apply.
 * Centre-anchored children are scaled down on small panels to a floor of 0.82.
 */
using TMPro;
using UnityEngine;

[ExecuteAlways]
public sealed class CreateGroupResponsiveLayout : MonoBehaviour
{
    private RectTransform panel;
    private RectTransform backButton;
    private RectTransform title;
    private RectTransform inputField;
    private RectTransform createButton;
    private Rect lastSafeArea;
    private Vector2Int lastScreenSize;

    private void OnEnable()
    {
        CacheReferences();
        Apply();
    }

    private void LateUpdate()
    {
        // This comparison lets the layout skip rewriting anchors on frames where nothing changed.
        if (lastSafeArea != Screen.safeArea || lastScreenSize.x != Screen.width || lastScreenSize.y != Screen.height)
            Apply();
    }

    private void CacheReferences()
    {
        panel = transform as RectTransform;
        backButton = FindRect("BackButton");
        title = FindRect("MessageText");
        inputField = FindRect("CreateGroupInputField");
        createButton = FindRect("CreateGroupButton");
    }

    private RectTransform FindRect(string objectName)
    {
        // With a plain name, Find matches only direct children. The fallback searches every
        // descendant, inactive ones included, and returns the first name match.
        Transform named = transform.Find(objectName);
        if (named != null)
            return named as RectTransform;

        RectTransform[] descendants = GetComponentsInChildren<RectTransform>(true);
        for (int i = 0; i < descendants.Length; i++)
            if (descendants[i].name == objectName)
                return descendants[i];

        return null;
    }

    private void Apply()
    {
        if (panel == null)
            CacheReferences();
        // A zero screen dimension would make the divisions below produce infinity or NaN anchors.
        if (panel == null || Screen.width <= 0 || Screen.height <= 0)
            return;

        Rect safeArea = Screen.safeArea;
        lastSafeArea = safeArea;
        lastScreenSize = new Vector2Int(Screen.width, Screen.height);

        // Pixel coordinates become normalized anchors. Example: a safe-area yMin of 80 on a
        // 2400-pixel-high screen gives bottom = 0.033.
        float left = safeArea.xMin / Screen.width;
        float right = safeArea.xMax / Screen.width;
        float bottom = safeArea.yMin / Screen.height;
        float top = safeArea.yMax / Screen.height;

        panel.anchorMin = new Vector2(left, bottom);
        panel.anchorMax = new Vector2(right, top);
        panel.anchoredPosition = Vector2.zero;
        // With anchors spanning the safe area, zero offset and size make the panel exactly fill
        // it.
        panel.sizeDelta = Vector2.zero;

        Place(backButton, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(28f, -28f));
        // Scale is measured against a 1120×900 reference and clamped to 0.82–1. Example: a
        // 1008×1000 panel gives min(0.9, 1.11) = 0.9. A panel 900 wide gives 0.80, which is raised
        // to 0.82.
        float scale = Mathf.Clamp(Mathf.Min(panel.rect.width / 1120f, panel.rect.height / 900f), 0.82f, 1f);
        Place(title, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 95f), scale);
        if (title != null)
        {
            // Point anchors make sizeDelta an absolute size, so the title stays 800×80 before
            // scaling whatever the panel width.
            title.sizeDelta = new Vector2(800f, 80f);
            TMP_Text titleText = title.GetComponent<TMP_Text>();
            if (titleText != null) titleText.alignment = TextAlignmentOptions.Center;
        }
        Place(inputField, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, scale);
        Place(createButton, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -160f), scale);
    }

    private static void Place(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 position, float scale = 1f)
    {
        if (rect == null)
            return;
        // Setting min and max to the same point detaches the element from the parent's size, so
        // anchoredPosition is an offset from that point.
        rect.anchorMin = rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.localScale = new Vector3(scale, scale, 1f);
    }
}
