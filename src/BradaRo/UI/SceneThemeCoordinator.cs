/*
 * Restyles each scene from its name after it loads: it sets ad banner visibility, swaps background
 * sprites and recolors buttons, panels and input fields. One persistent coordinator is created
 * after the first scene loads and listens for later scene loads. Update polls about once per
 * second to reapply the theme on neutral scenes, KingMyGroups and GroupLobby, so objects created
 * after the load are also styled. Neutral scenes get gray or wood sprites with walnut and oatmeal
 * colors. KingMyGroups hands its styling to KingBurgundyTheme, and sprites loaded from Resources
 * are cached per path.
 */
using System;
using System.Collections.Generic;
using BradaRo.King;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BradaRo.UI
{
    /// <summary>
    /// Holds per-instance state (refresh timer and sprite cache), so the theme logic relies on
    /// exactly one live instance, which Install enforces.
    /// </summary>
    public sealed class SceneThemeCoordinator : MonoBehaviour
    {
        /// <summary>
        /// Exact, case-sensitive scene names that take the neutral path in Apply and the one-second
        /// refresh in Update.
        /// </summary>
        private static readonly HashSet<string> NeutralScenes = new HashSet<string>
        {
            "SignUp", "Settings", "FindFriends", "CreateGroup", "MyGroups", "GameSelection"
        };

        /// <summary>
        /// Set once and never cleared, so a second call to Install does nothing and no duplicate
        /// host is made.
        /// </summary>
        private static SceneThemeCoordinator instance;
        /// <summary>
        /// Compared against unscaled time so polling keeps running while Time.timeScale is zero; it
        /// starts at zero, so the first Update runs a pass at once.
        /// </summary>
        private float nextRefreshAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (instance != null)
                return;
            var host = new GameObject("SceneThemeCoordinator");
            instance = host.AddComponent<SceneThemeCoordinator>();
            // Keeps the host across scene loads so the sceneLoaded subscription and the sprite
            // cache survive.
            DontDestroyOnLoad(host);
        }

        /// <summary>
        /// Subscription and removal are paired so a disabled or destroyed coordinator never
        /// receives loads and re-enabling does not add a second handler.
        /// </summary>
        private void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;
        private void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Apply(scene);
            // After the immediate pass, the next polling pass is pushed back by 0.25 seconds to
            // catch objects spawned just after load.
            nextRefreshAt = Time.unscaledTime + .25f;
        }

        /// <summary>
        /// Only polled scenes are reapplied. For example, on GameSelection a pass at t=10 schedules
        /// the next at t=11, while any other scene is only rechecked every 3 seconds and never
        /// restyled here.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextRefreshAt)
                return;
            Scene scene = SceneManager.GetActiveScene();
            // GroupLobby matches neither branch in Apply, so its refreshes only re-run
            // ConfigureBanner.
            if (IsNeutralScene(scene) || scene.name == "KingMyGroups" || scene.name == "GroupLobby")
            {
                Apply(scene);
                nextRefreshAt = Time.unscaledTime + 1f;
            }
            else nextRefreshAt = Time.unscaledTime + 3f;
        }
        /// <summary>
        /// The banner is handled first for every scene. Among neutral scenes, MyGroups gets the
        /// Tavla background, SignUp and GameSelection get game_selection_gray, and Settings gets
        /// my_groups_gray. FindFriends and CreateGroup keep their own backgrounds, and every
        /// neutral scene except Settings gets control styling.
        /// </summary>
        private void Apply(Scene scene)
        {
            ConfigureBanner(scene);
            if (IsNeutralScene(scene))
            {
                if (scene.name == "MyGroups")
                    ApplyBackground(scene, "SceneThemes/TavlaGroups");
                if (scene.name != "FindFriends" && scene.name != "CreateGroup" && scene.name != "MyGroups")
                    ApplyBackground(scene, scene.name == "GameSelection" || scene.name == "SignUp" ? "GameSelectionTheme/game_selection_gray" : "GameSelectionTheme/my_groups_gray");
                if (scene.name != "Settings") ApplyNeutralControls(scene);
            }
            else if (scene.name == "KingMyGroups")
            {
                // Which background is used depends on whether AppGameTypeRouting treats the
                // current selected game context as Okey.
                ApplyBackground(scene, AppGameTypeRouting.IsOkey(SelectedGameContext.Current) ? "SceneThemes/OkeyMyGroups" : "SceneThemes/KingMainMenu");
                ApplyKingControls(scene);
            }
        }

        private static bool IsNeutralScene(Scene scene) { return NeutralScenes.Contains(scene.name); }

        /// <summary>
        /// Ads count as enabled only when AdsConfig.Enabled is set and the scene name ends with
        /// "Game" (ordinal). For example, "KingGame" qualifies but "GameSelection" does not. Every
        /// ResponsiveSceneLayout then reserves 100 or 0 banner height.
        /// </summary>
        private static void ConfigureBanner(Scene scene)
        {
            bool adsEnabled = AdsConfig.Enabled && scene.name.EndsWith("Game", StringComparison.Ordinal);
            GameObject banner = null;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // The break leaves only this root's loop, so each root's first match is toggled
                // and the match from the last root is the one kept in banner.
                foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
                    if (transform.gameObject.name == "TopBannerAdSafeArea")
                    {
                        banner = transform.gameObject;
                        banner.SetActive(adsEnabled);
                        break;
                    }
                foreach (ResponsiveSceneLayout layout in root.GetComponentsInChildren<ResponsiveSceneLayout>(true))
                    layout.SetBannerHeight(adsEnabled ? 100f : 0f);
            }
            if (!adsEnabled)
            {
                // Outside scenes ending in "Game" the banner object is destroyed, so later
                // refreshes there find nothing; inside a game scene with ads off it is only
                // hidden.
                if (banner != null && !scene.name.EndsWith("Game", StringComparison.Ordinal)) Destroy(banner);
                return;
            }
            if (banner == null) return;
            // The test banner controller is added only when none is found, so repeated refreshes
            // do not stack controllers.
            if (FindFirstObjectByType<GoogleTestBannerController>() == null)
                banner.AddComponent<GoogleTestBannerController>();
        }

        /// <summary>
        /// Keyed by resource path and never cleared; it also holds sprites built at runtime from
        /// textures.
        /// </summary>
        private readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Nothing changes when the sprite cannot be loaded. A SpriteRenderer background is hidden
        /// in favour of a canvas Image whenever the scene has a Canvas; it is scaled to cover the
        /// camera only when no Canvas exists.
        /// </summary>
        private void ApplyBackground(Scene scene, string resourcePath)
        {
            Sprite sprite = LoadSprite(resourcePath);
            if (sprite == null) return;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (SpriteRenderer renderer in root.GetComponentsInChildren<SpriteRenderer>(true))
                    if (IsBackgroundName(renderer.gameObject.name))
                    {
                        if (EnsureUiBackground(scene, sprite) != null)
                            renderer.enabled = false;
                        else
                        {
                            renderer.sprite = sprite;
                            StandardizeSpriteBackground(scene, renderer);
                        }
                    }
                // Images inside a Slider are skipped because slider parts can also be named
                // "Background".
                foreach (Image image in root.GetComponentsInChildren<Image>(true))
                    if (IsBackgroundName(image.gameObject.name) && image.GetComponentInParent<Slider>() == null)
                    {
                        image.sprite = sprite;
                        image.type = Image.Type.Simple;
                        image.preserveAspect = true;
                        image.color = Color.white;
                        StandardizeBackgroundRect(image, true);
                    }
            }
        }
        /// <summary>
        /// Uses the first Canvas found across root objects, including inactive ones, and reuses its
        /// direct child named "Background" if that child has an Image. It returns null only when
        /// the scene has no Canvas, which is the signal ApplyBackground uses to fall back to the
        /// sprite renderer.
        /// </summary>
        private static Image EnsureUiBackground(Scene scene, Sprite sprite)
        {
            Canvas canvas = null;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                canvas = root.GetComponentInChildren<Canvas>(true);
                if (canvas != null) break;
            }
            if (canvas == null) return null;
            Transform existing = canvas.transform.Find("Background");
            Image img = existing != null ? existing.GetComponent<Image>() : null;
            if (img == null)
            {
                var go = new GameObject("Background", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                go.layer = canvas.gameObject.layer;
                go.transform.SetParent(canvas.transform, false);
                img = go.GetComponent<Image>();
            }
            img.sprite = sprite;
            img.type = Image.Type.Simple; img.preserveAspect = true; img.color = Color.white;
            // Not a raycast target, so the backdrop never takes clicks meant for the controls.
            img.raycastTarget = false;
            StandardizeBackgroundRect(img, true);
            return img;
        }

        /// <summary>
        /// Scales the renderer so the sprite covers the orthographic view. For example,
        /// orthographic size 5 at aspect 16/9 gives a 10 by 17.78 view; a 10 by 10 sprite gets
        /// max(1.778, 1) = 1.778, so the width fits exactly and the height overflows.
        /// </summary>
        private static void StandardizeSpriteBackground(Scene scene, SpriteRenderer renderer)
        {
            Camera camera = null;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                camera = root.GetComponentInChildren<Camera>(true);
                if (camera != null) break;
            }
            if (camera == null || !camera.orthographic || renderer.sprite == null) return;
            Vector2 bounds = renderer.sprite.bounds.size;
            if (bounds.x <= 0 || bounds.y <= 0) return;
            float viewHeight = camera.orthographicSize * 2f, viewWidth = viewHeight * camera.aspect;
            // Dividing by the parent's world scale makes the final world size equal to the cover
            // value; scales near zero are treated as 1 to avoid dividing by them.
            Vector3 parentScale = renderer.transform.parent != null ? renderer.transform.parent.lossyScale : Vector3.one;
            float parentX = Mathf.Abs(parentScale.x) > .0001f ? Mathf.Abs(parentScale.x) : 1f;
            float parentY = Mathf.Abs(parentScale.y) > .0001f ? Mathf.Abs(parentScale.y) : 1f;
            float cover = Mathf.Max(viewWidth / bounds.x, viewHeight / bounds.y);
            renderer.transform.localScale = new Vector3(cover / parentX, cover / parentY, 1f);
            renderer.transform.rotation = Quaternion.identity;
            Vector3 p = renderer.transform.position;
            // Only x and y follow the camera; z is kept so the sorting depth in front of the
            // camera is unchanged.
            p.x = camera.transform.position.x; p.y = camera.transform.position.y;
            renderer.transform.position = p;
        }

        /// <summary>
        /// Moves the image directly under its nearest Canvas, resets its transform and puts it
        /// first so it draws behind its siblings. Both callers pass true, so the cover branch is
        /// the one in use.
        /// </summary>
        private static void StandardizeBackgroundRect(Image image, bool preserveAspectCover)
        {
            if (image == null) return;
            RectTransform rect = image.rectTransform;
            Canvas canvas = image.GetComponentInParent<Canvas>();
            if (canvas != null && rect != canvas.transform && rect.parent != canvas.transform)
                rect.SetParent(canvas.transform, false);
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = Vector2.zero;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            AspectRatioFitter fitter = image.GetComponent<AspectRatioFitter>();
            if (preserveAspectCover && image.sprite != null)
            {
                // Centered anchors with the sprite's native size let EnvelopeParent scale it up
                // until it covers the parent without distortion; a 1080 by 1920 sprite gives
                // aspectRatio 0.5625.
                rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
                Vector2 size = image.sprite.rect.size;
                rect.sizeDelta = size;
                if (fitter == null) fitter = image.gameObject.AddComponent<AspectRatioFitter>();
                fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                fitter.aspectRatio = size.x / size.y; fitter.enabled = true;
            }
            else
            {
                if (fitter != null) fitter.enabled = false;
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            }
            rect.SetAsFirstSibling();
        }

        /// <summary>
        /// The gray look applies on GameSelection, FindFriends and CreateGroup (Settings is also
        /// listed). In the image loop the first matching branch wins, so in gray scenes
        /// GroupsScrollView and SettingsPanel take the wood panel before the transparent-carrier
        /// check can clear them.
        /// </summary>
        private void ApplyNeutralControls(Scene scene)
        {
            bool gameSelectionGray = scene.name == "GameSelection";
            bool backdropGray = gameSelectionGray || scene.name == "FindFriends" || scene.name == "CreateGroup"
                || scene.name == "Settings";
            Color oatmeal = new Color(.96f,.90f,.76f,1);
            Color walnutPanel = new Color(.105f,.075f,.055f,.94f);
            Color walnutBorder = new Color(.63f,.48f,.24f,1);
            Sprite woodButton = LoadSprite(backdropGray ? "GameSelectionTheme/button_gray" : "GameSelectionTheme/button_neutral");
            Sprite woodPanel = LoadSprite("GameSelectionTheme/panel_gray");
            bool myGroups = scene.name == "MyGroups";
            Sprite myGroupsButton = myGroups ? LoadSprite("TavlaTheme/Button_WalnutTeal") : null;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (Image image in root.GetComponentsInChildren<Image>(true))
                {
                    if (backdropGray && (image.gameObject.name == "GroupsScrollView" || image.gameObject.name == "SettingsPanel"))
                    {
                        image.sprite = woodPanel; image.type = Image.Type.Simple; image.preserveAspect = false;
                        image.color = Color.white; image.raycastTarget = true;
                        Outline outline = image.GetComponent<Outline>();
                        if (outline != null) outline.enabled = false;
                    }
                    else if (IsTransparentCarrier(scene, image.gameObject.name))
                    {
                        image.sprite = null; image.color = Color.clear; image.raycastTarget = false;
                    }
                    else if (myGroups && image.gameObject.name == "GroupsScrollView")
                    {
                        // On MyGroups the scroll view becomes a flat dark teal fill with an orange
                        // outline offset 3 pixels.
                        image.sprite = null; image.color = new Color(.025f,.160f,.170f,1); image.raycastTarget = true;
                        Outline outline = OutlineOf(image);
                        outline.enabled = true; outline.effectColor = new Color(.73f,.45f,.16f,1); outline.effectDistance = new Vector2(3,-3);
                    }
                    else if (image.gameObject.name == "GroupsScrollView")
                    {
                        image.sprite = LoadSprite("GameSelectionTheme/panel_group_management");
                        image.type = Image.Type.Simple; image.preserveAspect = false;
                        image.color = Color.white; image.raycastTarget = true;
                        Outline outline = OutlineOf(image);
                        outline.enabled = false;
                    }
                    else if (image.sprite == null && IsPanelName(image.gameObject.name))
                    {
                        image.color = walnutPanel;
                    }
                }
                foreach (Button button in root.GetComponentsInChildren<Button>(true))
                {
                    // Buttons anywhere under OkeyVariantPopup keep their own look.
                    if (IsInOkeyPopup(button.transform)) continue;
                    Image graphic = button.targetGraphic as Image;
                    if (graphic != null)
                    {
                        // On MyGroups every button takes the walnut-teal sprite. Rows (any name
                        // containing "Row") get a flat dark fill with a walnut border only outside
                        // gray scenes, which in practice means SignUp. All other buttons take the
                        // wood sprite, tinted only on GameSelection.
                        bool groupRow = button.gameObject.name.Contains("Row");
                        if (myGroupsButton != null)
                        {
                            graphic.sprite = myGroupsButton;
                            graphic.type = Image.Type.Simple; graphic.preserveAspect = false;
                            graphic.color = Color.white;
                            Outline panelEdge = graphic.GetComponent<Outline>();
                            if (panelEdge != null) panelEdge.enabled = false;
                        }
                        else if (groupRow && !backdropGray)
                        {
                            graphic.sprite = null;
                            graphic.color = new Color(.12f,.085f,.06f,.88f);
                            Outline outline = OutlineOf(graphic);
                            outline.effectColor = walnutBorder; outline.effectDistance = new Vector2(2,-2);
                        }
                        else
                        {
                            graphic.sprite = woodButton;
                            graphic.type = Image.Type.Simple; graphic.preserveAspect = false;
                            graphic.color = gameSelectionGray ? GameSelectionTheme.ButtonTint : Color.white;
                        }
                    }
                    // Only the first text found under the button is recolored, and this happens
                    // even when the target graphic is not an Image.
                    TMPro.TMP_Text label = button.GetComponentInChildren<TMPro.TMP_Text>(true);
                    if (label != null) label.color = (backdropGray || myGroups) ? Color.white : oatmeal;
                }
                foreach (TMPro.TMP_InputField input in root.GetComponentsInChildren<TMPro.TMP_InputField>(true))
                {
                    Image box = input.GetComponent<Image>();
                    if (box != null)
                    {
                        box.sprite = null; box.color = walnutPanel;
                        Outline outline = OutlineOf(box);
                        outline.effectColor = walnutBorder; outline.effectDistance = new Vector2(2,-2);
                    }
                    if (input.textComponent != null) input.textComponent.color = oatmeal;
                    TMPro.TMP_Text placeholder = input.placeholder as TMPro.TMP_Text;
                    // The placeholder uses the oatmeal color at 58% alpha so it reads as dimmer
                    // than typed text.
                    if (placeholder != null) placeholder.color = new Color(oatmeal.r, oatmeal.g, oatmeal.b, .58f);
                }
            }
        }

        private static bool IsTransparentCarrier(Scene scene, string name)
        {
            // "Panel" counts as a carrier only in CreateGroup; the other names are cleared in any
            // scene that reaches this check.
            return name == "Content" || name == "MenuFrame" || name == "SettingsPanel"
                || name == "FindGroupPanel" || (scene.name == "CreateGroup" && name == "Panel");
        }

        /// <summary>
        /// Unlike the neutral path, this styles every button, including those inside
        /// OkeyVariantPopup. GroupsScrollView is checked before the panel-name test, so it is made
        /// transparent instead of styled as a panel.
        /// </summary>
        private static void ApplyKingControls(Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (Image image in root.GetComponentsInChildren<Image>(true))
                {
                    string n = image.gameObject.name;
                    if (n == "GroupsScrollView")
                        KingBurgundyTheme.MakeContentTransparent(image.transform);
                    else if (IsPanelName(n))
                        KingBurgundyTheme.StylePanel(image);
                }
                foreach (Button button in root.GetComponentsInChildren<Button>(true))
                    KingBurgundyTheme.StyleButton(button);
            }
        }

        /// <summary>
        /// Tries a direct Sprite first, then the first sub-sprite of the asset, then builds a
        /// centered sprite at 100 pixels per unit from a Texture2D. Failed lookups are not cached,
        /// so each later call searches Resources again.
        /// </summary>
        private Sprite LoadSprite(string resourcePath)
        {
            Sprite cached;
            if (spriteCache.TryGetValue(resourcePath, out cached)) return cached;
            Sprite direct = Resources.Load<Sprite>(resourcePath);
            if (direct != null) { spriteCache[resourcePath] = direct; return direct; }
            Sprite[] subSprites = Resources.LoadAll<Sprite>(resourcePath);
            if (subSprites != null && subSprites.Length > 0) { spriteCache[resourcePath] = subSprites[0]; return subSprites[0]; }
            Texture2D texture = Resources.Load<Texture2D>(resourcePath);
            if (texture == null) return null;
            Sprite sprite = Sprite.Create(texture, new Rect(0,0,texture.width,texture.height), new Vector2(.5f,.5f), 100);
            sprite.name = resourcePath; spriteCache[resourcePath] = sprite; return sprite;
        }

        private static bool IsBackgroundName(string objectName)
        {
            // Matches the two exact names or any name starting with "BG_", such as "BG_Main".
            return objectName == "Background" || objectName == "BackgroundImage" || objectName.StartsWith("BG_");
        }

        private static bool IsInOkeyPopup(Transform target)
        {
            // Starts at the target itself, so a button named OkeyVariantPopup also counts as
            // inside the popup.
            for (Transform current = target; current != null; current = current.parent)
                if (current.name == "OkeyVariantPopup") return true;
            return false;
        }

        /// <summary>
        /// Compared with == rather than ??, because a missing component can be a fake null in the editor.
        /// </summary>
        private static Outline OutlineOf(Component target)
        {
            Outline outline = target.GetComponent<Outline>();
            // Reusing an existing Outline keeps repeated refresh passes from stacking Outline
            // components.
            return outline != null ? outline : target.gameObject.AddComponent<Outline>();
        }

        private static bool IsPanelName(string objectName)
        {
            // A case-sensitive substring test, so "SettingsPanel", "ContentArea" and "FriendList"
            // all match but "GroupsScrollView" does not.
            return objectName.Contains("Panel") || objectName.Contains("Content") || objectName.Contains("List");
        }
    }
}
