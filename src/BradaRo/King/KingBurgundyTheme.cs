/*
 * Restyles an existing UI hierarchy in one of two palettes, checked on each access from the
 * selected game context: teal when AppGameTypeRouting reports Okey, burgundy otherwise. Apply
 * walks every Image and Button under the scene root, recolouring surfaces by GameObject name,
 * swapping button sprites and tints, and recolouring text under the given content. Sprites come
 * from Resources through a shared path-keyed cache that falls back from a single sprite to any
 * sprite at the path, then to a raw texture.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BradaRo.King
{
    public static class KingBurgundyTheme
    {
        static readonly Color Bone = new Color(.96f, .90f, .76f, 1f);
        static readonly Color Brass = new Color(.72f, .48f, .18f, 1f);
        /// <summary>
        /// Read on every access, so a context change shows on the next styling call; Panel and
        /// Table follow it.
        /// </summary>
        static bool OkeySkin
        {
            get { return AppGameTypeRouting.IsOkey(SelectedGameContext.Current); }
        }
        static Color Panel
        {
            get { return OkeySkin ? new Color(.015f, .075f, .085f, .88f) : new Color(.13f, .018f, .032f, .88f); }
        }
        static Color Table
        {
            get { return OkeySkin ? new Color(.04f, .19f, .21f, .98f) : new Color(.34f, .045f, .075f, .98f); }
        }
        /// <summary>
        /// Sprites keyed by resource path; entries are never removed, and failed loads are not
        /// stored.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Sprite> Sprites = new System.Collections.Generic.Dictionary<string, Sprite>();

        /// <summary>Applies the burgundy (or Okey) palette to an existing scene hierarchy.</summary>
        public static void Apply(Transform sceneContent, string backgroundResource = "SceneThemes/KingSocial")
        {
            if (sceneContent == null) return;
            // Images and buttons are styled across the whole root, but text only under
            // sceneContent.
            Transform root = sceneContent.root;
            foreach (Image img in root.GetComponentsInChildren<Image>(true)) ApplySurface(img, backgroundResource);
            foreach (Button button in root.GetComponentsInChildren<Button>(true)) StyleButton(button);
            foreach (TMP_Text text in sceneContent.GetComponentsInChildren<TMP_Text>(true))
                text.color = text.gameObject.name == "Title" ? Brass : Bone;
        }

        public static void StyleButton(Button button)
        {
            if (button == null) return;
            // Prefers the button's target graphic, then an Image on the same object.
            Image image = button.targetGraphic as Image;
            if (image == null) image = button.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = OkeySkin ? LoadResourceSprite("OkeyTheme/button_blue") : LoadSprite("button_burgundy");
                image.type = Image.Type.Simple;
                image.preserveAspect = false;
                // A white tint shows the sprite unaltered, and the ColorBlock below supplies the
                // state tints.
                image.color = Color.white;
            }
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text != null) text.color = Bone;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = OkeySkin ? new Color(.86f, 1f, 1f, 1f) : new Color(1f, .88f, .88f, 1f);
            colors.pressedColor = new Color(.72f, .72f, .72f, 1f);
            // A selected button looks the same as a hovered one.
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(.42f, .42f, .42f, .70f);
            button.colors = colors;
        }

        public static void StylePanel(Image image)
        {
            if (image == null) return;
            image.sprite = null;
            image.type = Image.Type.Simple;
            image.color = Panel;
            EnsureOutline(image, Brass, 2f);
        }

        /// <summary>Clears the content panel's fill, raycasting and outline.</summary>
        public static void MakeContentTransparent(Transform content)
        {
            if (content == null) return;
            Image image = content.GetComponent<Image>(); if (image == null) return;
            // With raycasting off, clicks pass through to what lies behind.
            image.sprite = null; image.color = Color.clear; image.raycastTarget = false;
            Outline outline = image.GetComponent<Outline>(); if (outline != null) outline.enabled = false;
        }

        /// <summary>
        /// Only objects with the names below are changed; all others keep their look.
        /// </summary>
        static void ApplySurface(Image image, string backgroundResource)
        {
            string name = image.gameObject.name;
            if (name == "Background")
            {
                image.sprite = LoadResourceSprite(backgroundResource); image.type = Image.Type.Simple; image.preserveAspect = true;
                image.color = Color.white;
                // EnvelopeParent with the sprite's own ratio makes the background cover the
                // parent, cropping any overflow.
                if (image.sprite != null)
                {
                    AspectRatioFitter fitter = image.GetComponent<AspectRatioFitter>();
                    if (fitter == null) fitter = image.gameObject.AddComponent<AspectRatioFitter>();
                    fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                    fitter.aspectRatio = image.sprite.rect.width / image.sprite.rect.height;
                }
            }
            else if (name == "Content")
            {
                image.sprite = null; image.preserveAspect = false; image.color = Panel; EnsureOutline(image, Brass, 3f);
            }
            else if (name == "CardTable")
            {
                image.sprite = null; image.color = Table; EnsureOutline(image, Brass, 3f);
            }
            else if (name == "TablesContent" || name == "ContractPanel" || name == "TrumpSuitPanel" || name == "ScorePanel")
            {
                // TablesContent gets alpha .82, and the other named panels get .98.
                image.sprite = null; image.color = new Color(Panel.r, Panel.g, Panel.b, name == "TablesContent" ? .82f : .98f);
                EnsureOutline(image, Brass, 2f);
            }
            else if (name.StartsWith("Seat") || name.StartsWith("Player"))
            {
                image.sprite = null; image.color = Panel; EnsureOutline(image, Brass, 2f);
            }
        }

        static Sprite LoadSprite(string assetName)
        {
            return LoadResourceSprite("KingTheme/" + assetName);
        }

        static Sprite LoadResourceSprite(string resourcePath)
        {
            // Lookup order: cache, a single Sprite, the first sprite at the path, then a wrapped
            // Texture2D.
            if (Sprites.TryGetValue(resourcePath, out Sprite remembered)) return remembered;
            Sprite found = Resources.Load<Sprite>(resourcePath);
            if (found != null) { Sprites[resourcePath] = found; return found; }
            Sprite[] all = Resources.LoadAll<Sprite>(resourcePath);
            if (all != null && all.Length > 0) { Sprites[resourcePath] = all[0]; return all[0]; }
            Texture2D texture = Resources.Load<Texture2D>(resourcePath);
            if (texture == null) return null;
            // Wraps the whole texture with a centre pivot at 100 pixels per unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
            sprite.name = resourcePath;
            Sprites[resourcePath] = sprite;
            return sprite;
        }

        static void EnsureOutline(Image image, Color color, float distance)
        {
            // An existing Outline is reused, and the offset (distance, -distance) shifts it right
            // and down.
            Outline outline = image.GetComponent<Outline>();
            if (outline == null) outline = image.gameObject.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(distance, -distance);
            outline.useGraphicAlpha = true;
        }
    }
}
