/*
 * Restyles a game-selection screen at runtime. The Background image gets a gray sprite sized to
 * cover its parent. The menu frame is made invisible and lets clicks pass through. Text under the
 * content turns white, and four named game buttons plus a settings button get a gray button
 * sprite. Each lookup searches the whole hierarchy under the content's root by GameObject name,
 * including inactive objects, and takes the first match. Sprites are built from Resources textures
 * once per path and kept in a static cache that every call shares.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameSelectionTheme
{
    private static readonly Color TextColor = Color.white;
    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
    public static readonly Color ButtonTint = new Color(0.5f, 0.5f, 0.5f, 1f);

    public static void Apply(Transform content)
    {
        if (content == null)
            return;

        // Searching from the top of the hierarchy lets Background and the buttons be found even
        // when they sit outside the content subtree.
        Transform root = content.root;
        Image background = FindImage(root, "Background");
        if (background != null)
        {
            background.sprite = Load("GameSelectionTheme/game_selection_gray");
            background.type = Image.Type.Simple;
            background.preserveAspect = true;
            background.color = Color.white;

            AspectRatioFitter fitter = background.GetComponent<AspectRatioFitter>();
            if (fitter == null)
                fitter = background.gameObject.AddComponent<AspectRatioFitter>();
            // EnvelopeParent keeps the sprite's proportions while covering the parent. For
            // example, a 1920x1080 sprite gives a ratio of about 1.78. If the sprite failed to
            // load, the earlier ratio is left as it was.
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            if (background.sprite != null)
                fitter.aspectRatio = background.sprite.rect.width / background.sprite.rect.height;
        }

        Image menuFrame = FindImage(root, "MenuFrame");
        // If no image is named MenuFrame, the image named Content is restyled in its place.
        if (menuFrame == null)
            menuFrame = FindImage(root, "Content");
        if (menuFrame != null)
        {
            menuFrame.sprite = null;
            menuFrame.type = Image.Type.Simple;
            menuFrame.preserveAspect = false;
            // The frame keeps its place in the layout but draws nothing. With raycastTarget off,
            // it no longer catches clicks meant for elements beneath it.
            menuFrame.color = Color.clear;
            menuFrame.raycastTarget = false;
        }

        foreach (TMP_Text text in content.GetComponentsInChildren<TMP_Text>(true))
            text.color = TextColor;

        StyleGameButton(FindButton(root, "BackgammonButton"), Load("GameSelectionTheme/button_gray"));
        StyleGameButton(FindButton(root, "KingButton"), Load("GameSelectionTheme/button_gray"));
        StyleGameButton(FindButton(root, "OkeyButton"), Load("GameSelectionTheme/button_gray"));
        StyleGameButton(FindButton(root, "GroupsButton"), Load("GameSelectionTheme/button_gray"));

        Button settings = FindButton(root, "SettingsButton");
        if (settings != null)
        {
            // Settings uses the same sprite as the game buttons but a white color instead of
            // ButtonTint, so it draws at full brightness.
            Image image = settings.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = Load("GameSelectionTheme/button_gray");
                image.type = Image.Type.Simple;
                image.preserveAspect = false;
                image.color = Color.white;
            }
            TMP_Text text = settings.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
                text.color = TextColor;
        }
    }

    private static void StyleGameButton(Button button, Sprite sprite)
    {
        if (button == null)
            return;

        Image image = button.GetComponent<Image>();
        if (image != null)
        {
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.preserveAspect = false;
            // ButtonTint multiplies the sprite's color channels by 0.5, so game buttons render at
            // half brightness.
            image.color = ButtonTint;
        }
        TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
            text.color = TextColor;
    }

    private static Button FindButton(Transform root, string name)
    {
        foreach (Button button in root.GetComponentsInChildren<Button>(true))
        {
            if (button.gameObject.name == name)
                return button;
        }
        return null;
    }

    private static Image FindImage(Transform root, string name)
    {
        foreach (Image image in root.GetComponentsInChildren<Image>(true))
        {
            if (image.gameObject.name == name)
                return image;
        }
        return null;
    }

    private static Sprite Load(string resourcePath)
    {
        Sprite cached;
        // A texture that failed to load is never cached, so that path is loaded again on the next
        // call.
        if (Cache.TryGetValue(resourcePath, out cached))
            return cached;

        Texture2D texture = Resources.Load<Texture2D>(resourcePath);
        if (texture == null)
            return null;

        // The rect spans the whole texture, with the pivot at the center and 100 pixels per unit.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        Cache[resourcePath] = sprite;
        return sprite;
    }
}
