/*
 * Scales and centres a content RectTransform inside the device safe area, keeping a strip at the
 * top of that area for an optional banner. Start lays out once. Update lays out again when the
 * screen resolution or safe area differs from the values cached by the last ApplyLayout.
 * SetBannerHeight clamps the new height and lays out again. ApplyLayout turns the safe area into
 * 0–1 screen fractions, pins the banner to the safe area's top edge, converts the fractions into
 * offsets from the root's centre, takes off the margins, and picks one uniform scale no larger
 * than 1.
 */
using UnityEngine;
using Screen = UnityEngine.Screen;

#pragma warning disable CS0618
namespace BradaRo.UI
{
    public sealed class ResponsiveSceneLayout : MonoBehaviour
    {
        [SerializeField] private RectTransform content;
        [SerializeField] private RectTransform bannerArea;
        [SerializeField] private float bannerHeight = 100f;
        [SerializeField] private float horizontalMargin = 30f;
        [SerializeField] private float verticalMargin = 20f;

        /// <summary>
        /// These hold the last applied state, so Update lays out again only after a real change.
        /// </summary>
        private Rect lastSafeArea;
        private Vector2Int lastResolution;

        private void Start() => ApplyLayout();

        private void Update()
        {
            if (new Vector2Int(Screen.width, Screen.height) != lastResolution ||
                Screen.safeArea != lastSafeArea)
                ApplyLayout();
        }

        public void SetBannerHeight(float height)
        {
            // Negative heights become 0, so the banner never pushes the content area upward.
            bannerHeight = Mathf.Max(0f, height);
            ApplyLayout();
        }

        public void ApplyLayout()
        {
            // Zero screen sizes would cause a division by zero in the normalisation below.
            if (!content || Screen.width <= 0 || Screen.height <= 0) return;

            // This refreshes the canvas layout so that root.rect reflects the current resolution
            // before it is read.
            Canvas.ForceUpdateCanvases();
            if (transform is not RectTransform root) return;

            Rect safeArea = Screen.safeArea;
            // These values are cached before any sizing, so the next Update sees them as already
            // handled.
            lastSafeArea = safeArea;
            lastResolution = new Vector2Int(Screen.width, Screen.height);

            Vector2 min = safeArea.position, max = safeArea.position + safeArea.size;
            min.x /= Screen.width; min.y /= Screen.height;
            max.x /= Screen.width; max.y /= Screen.height;

            // An inactive banner takes no space, although the code below still positions it with
            // zero height.
            float bannerSpace = bannerArea && bannerArea.gameObject.activeInHierarchy
                ? bannerHeight : 0f;

            if (bannerArea)
            {
                // A zero-height anchor line spans the safe area's width at its top edge, and the
                // top pivot makes the height grow downward from there.
                bannerArea.anchorMin = new Vector2(min.x, max.y);
                bannerArea.anchorMax = new Vector2(max.x, max.y);
                bannerArea.pivot = new Vector2(0.5f, 1f);
                bannerArea.anchoredPosition = Vector2.zero;
                bannerArea.sizeDelta = new Vector2(0f, bannerSpace);
            }

            float rootWidth = root.rect.width, rootHeight = root.rect.height;
            // These are offsets from the root's centre, which match the content's centre anchors.
            // For example, a root 2000 high with a safe area from 0 to 0.95 and a banner of 100
            // gives a top of 0.45*2000-100 = 800 and a bottom of -1000.
            float left = (min.x - 0.5f) * rootWidth, right = (max.x - 0.5f) * rootWidth;
            float bottom = (min.y - 0.5f) * rootHeight,
                top = (max.y - 0.5f) * rootHeight - bannerSpace;

            // The floor of 1 keeps the scale positive when the margins exceed the space left.
            float availableWidth = Mathf.Max(1f, right - left - horizontalMargin * 2f);
            float availableHeight = Mathf.Max(1f, top - bottom - verticalMargin * 2f);

            // The cap of 1 shrinks the content but never enlarges it. Continuing the example,
            // 1800-40 = 1760 of room for a content height of 2000 gives a scale of 0.88.
            float scale = Mathf.Min(1f,
                availableWidth / content.sizeDelta.x,
                availableHeight / content.sizeDelta.y);

            content.localScale = new Vector3(scale, scale, 1f);
            content.anchorMin = content.anchorMax = new Vector2(0.5f, 0.5f);
            content.pivot = new Vector2(0.5f, 0.5f);
            content.anchoredPosition = new Vector2((left + right) * 0.5f, (bottom + top) * 0.5f);
        }
    }
}
#pragma warning restore CS0618
