/*
 * Fits the groups screen to the device safe area and positions its back button, list and title,
 * reapplying whenever the safe area or screen size changes, in the editor too. Cache finds the
 * children by name once. Apply stretches this rect over the safe area, then places and scales the
 * children, with variants for the KingMyGroups scene and Okey.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Gruplarım ekranını güvenli alana oturtur; geri butonunu, liste görünümünü ve başlığı
/// ekran boyutuna göre yerleştirir.
/// </summary>
[ExecuteAlways]
public sealed class MyGroupsResponsiveLayout : MonoBehaviour {
    private RectTransform safeArea;
    private RectTransform backButton;
    private RectTransform scrollView;
    private RectTransform titleText;
    private Rect lastSafeArea;
    /// <summary>
    /// The last applied values, which LateUpdate compares so Apply runs only on a change.
    /// </summary>
    private Vector2Int lastScreenSize;

    void OnEnable() {
        Cache();
        Apply();
    }

    void LateUpdate() {
        if (lastSafeArea != Screen.safeArea || lastScreenSize.x != Screen.width || lastScreenSize.y != Screen.height)
            Apply();
    }

    private void Cache() {
        // Null when this object lacks a RectTransform, which makes Apply return early.
        safeArea = transform as RectTransform;
        backButton = Find("BackButton");
        scrollView = Find("GroupsScrollView");
        titleText = Find("TitleText");
    }

    /// <summary>
    /// Searches direct children only; a missing child gives null, which Place skips.
    /// </summary>
    private RectTransform Find(string objectName) {
        var child = transform.Find(objectName);
        return child != null ? child as RectTransform : null;
    }

    private void Apply() {
        if (safeArea == null) Cache();
        if (safeArea == null || Screen.width <= 0 || Screen.height <= 0) return;

        Rect area = Screen.safeArea;
        lastSafeArea = area;
        lastScreenSize = new Vector2Int(Screen.width, Screen.height);
        // Anchors are safe-area edges as screen fractions; on a 2340x1080 screen, a safe area
        // starting at x 100 gives anchorMin.x 0.043.
        safeArea.anchorMin = new Vector2(area.xMin / Screen.width, area.yMin / Screen.height);
        safeArea.anchorMax = new Vector2(area.xMax / Screen.width, area.yMax / Screen.height);
        safeArea.anchoredPosition = Vector2.zero;
        safeArea.sizeDelta = Vector2.zero;
        safeArea.pivot = new Vector2(0.5f, 0.5f);
        // Refreshes layout so the safe-area size read below is current.
        Canvas.ForceUpdateCanvases();

        bool kingScene = SceneManager.GetActiveScene().name == "KingMyGroups";
        if (kingScene && scrollView != null) {
            var image = scrollView.GetComponent<Image>();
            if (image != null) {
                image.sprite = null;
                image.color = Color.clear;
                image.raycastTarget = false;
            }
            var outline = scrollView.GetComponent<Outline>();
            if (outline != null) outline.enabled = false;
        }

        Place(backButton, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -30f), 1f);

        float scale = 1f;
        if (safeArea.rect.width > 1f && safeArea.rect.height > 1f)
            scale = Mathf.Clamp(Mathf.Min(safeArea.rect.width * 0.52f / 1000f, safeArea.rect.height * 0.8f / 900f), 0.72f, 1f);

        bool okey = kingScene && AppGameTypeRouting.IsOkey(SelectedGameContext.Current);
        // The shared horizontal anchor for the list and title.
        float x = okey ? 0.5f : kingScene ? 0.28f : 0.3f;
        Place(scrollView, new Vector2(x, 0.49f), new Vector2(0.5f, 0.5f), Vector2.zero, scale);

        if (titleText != null) {
            titleText.anchorMin = titleText.anchorMax = new Vector2(x, 0.92f);
            titleText.anchoredPosition = Vector2.zero;
            titleText.sizeDelta = new Vector2(700f, 70f);
            if (okey || !kingScene) {
                var title = titleText.GetComponent<TMP_Text>();
                if (title != null) title.alignment = TextAlignmentOptions.Center;
            }
        }
    }

    private static void Place(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 position, float scale) {
        if (rect == null) return;
        rect.anchorMin = rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.localScale = new Vector3(scale, scale, 1f);
    }
}
