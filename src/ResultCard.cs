/*
 * Composes a square 1080-pixel result card for a finished round and saves it as a PNG. Share calls
 * Render, which builds a hidden rig holding a disabled orthographic camera and a world-space
 * canvas. Build fills that canvas with framed boxes and text through the Box and Label helpers.
 * Render then draws the rig once into a temporary render texture and reads the pixels back into a
 * new texture. Share encodes that texture to the temporary cache and destroys it, while Render
 * destroys the rig itself.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the post-round score card as an ordinary PNG.
///
/// Deliberately NOT a screenshot of the live match: the card is composed from
/// scratch with the brand in it.
///
/// Rendered offscreen by a throwaway world-space canvas on its own camera, so
/// no live scene or HUD is touched. Everything is released when the rig goes.
/// </summary>
public static class ResultCard
{
    /// <summary>
    /// Edge length of the output in pixels. Render also uses it as the canvas size and as twice the
    /// orthographic size, so one canvas unit maps to one pixel.
    /// </summary>
    public const int Size = 1080;
    const string PlayUrl = "https://play.google.com/store/apps/details?id=com.lordanix.games";
    static readonly Color Brass = new Color(0.82f, 0.63f, 0.30f);
    static readonly Color Bone  = new Color(0.96f, 0.90f, 0.76f);
    static readonly Color Gold  = new Color(1.0f, 0.83f, 0.45f);
    /// <summary>
    /// Turkish month names, indexed in Build by DateTime.Month minus one.
    /// </summary>
    static readonly string[] Months =
        { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };
    /// <summary>
    /// Any game value other than Okey101, King or Okey falls through to TAVLA.
    /// </summary>
    public static string GameName(AppGameType game) => game switch
    {
        AppGameType.Okey101 => "101 OKEY",
        AppGameType.King    => "KING",
        _                   => game == AppGameType.Okey ? "OKEY" : "TAVLA",
    };

    /// <summary>
    /// King is matched first, then any game IsOkey accepts; everything else gets the last colour.
    /// </summary>
    static Color Background(AppGameType game)
    {
        if (game == AppGameType.King)  return new Color(0.14f, 0.022f, 0.036f);
        if (AppGameTypeRouting.IsOkey(game)) return new Color(0.065f, 0.085f, 0.080f);
        return new Color(0.020f, 0.105f, 0.115f);
    }

    /// <summary>Uppercases with the Turkish mapping of dotted and dotless I.</summary>
    public static string Upper(string text)
        => string.IsNullOrEmpty(text) ? "" : text.Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();

    /// <summary>
    /// Composes the card and writes it as a PNG to the temporary cache.
    /// savedPath is null when the card could not be written. Always returns false.
    /// </summary>
    public static bool Share(
        AppGameType game,
        string headline,
        string detail,
        IList<Row> rows,
        out string savedPath)
    {
        // savedPath starts null and is reset to null on failure, so callers can test it for
        // success. The fixed file name means each call overwrites the previous card.
        savedPath = null;
        Texture2D card = null;
        try
        {
            card = Render(game, headline, detail, rows);
            var dir = Path.Combine(Application.temporaryCachePath, "paylasim");
            Directory.CreateDirectory(dir);
            savedPath = Path.Combine(dir, "lordanix-sonuc.png");
            File.WriteAllBytes(savedPath, card.EncodeToPNG());
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("Sonuç kartı hazırlanamadı: " + e.Message);
            savedPath = null;
            return false;
        }
        finally
        {
            // The texture is destroyed whether or not writing succeeded; the bytes already on disk
            // don't depend on it.
            if (card != null) Discard(card);
        }

        return false;
    }

    /// <summary>
    /// One player line on the card: the name, preformatted score text, and whether the row gets the
    /// brass winner frame and gold text.
    /// </summary>
    public struct Row
    {
        public string name;
        public string score;
        public bool winner;
        public Row(string name, string score, bool winner) { this.name = name; this.score = score; this.winner = winner; }
    }

    public static Texture2D Render(AppGameType game, string headline, string detail, IList<Row> rows)
    {
        var bg = Background(game);
        var rig = new GameObject("ResultCardRig");
        // Places the rig far from the origin, away from scene content near it.
        rig.transform.position = new Vector3(40000f, 40000f, 0f);

        // Sized exactly Size by Size with a 24-bit depth buffer, and released in finally.
        var target = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var previous = RenderTexture.active;
        try
        {
            var cameraObject = new GameObject("Camera");
            cameraObject.transform.SetParent(rig.transform, false);
            cameraObject.transform.localPosition = new Vector3(0f, 0f, -10f);
            var camera = cameraObject.AddComponent<Camera>();
            // Disabled so it never renders on its own; the only render is the explicit
            // camera.Render call below.
            camera.enabled = false;
            camera.orthographic = true;
            // Half of 1080 gives a view 1080 units tall, which matches the unscaled 1080-unit
            // canvas pixel for pixel.
            camera.orthographicSize = Size * 0.5f;
            camera.aspect = 1f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 50f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = bg;
            // Sees layer 5 only, matching the layer given to every rig object after Build.
            camera.cullingMask = 1 << 5;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.targetTexture = target;

            var canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            canvasObject.transform.SetParent(rig.transform, false);
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.worldCamera = camera;
            var rect = (RectTransform)canvasObject.transform;
            rect.sizeDelta = new Vector2(Size, Size);
            rect.localPosition = Vector3.zero;
            rect.localScale = Vector3.one;

            Build(rect, game, bg, headline, detail, rows);

            // The card lives on layer 5 and its camera masks that layer alone.
            foreach (var t in rig.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 5;

            // Lay the canvas and every text mesh out before the single render.
            Canvas.ForceUpdateCanvases();
            foreach (var text in rig.GetComponentsInChildren<TMP_Text>(true))
                text.ForceMeshUpdate(false);
            // Runs again after the text meshes are rebuilt, so the canvas has their final geometry
            // before rendering.
            Canvas.ForceUpdateCanvases();

            camera.Render();
            // ReadPixels copies from the active render texture, so target must become active after
            // rendering and before the read.
            RenderTexture.active = target;
            var texture = new Texture2D(Size, Size, TextureFormat.RGB24, false);
            texture.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            texture.Apply();
            // Detaches the target before it is released in finally.
            camera.targetTexture = null;
            return texture;
        }
        finally
        {
            // Restores whatever render texture the caller had active.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            // In play mode Destroy is deferred to the end of the frame, so deactivating first
            // keeps the rig from showing or updating in the meantime.
            rig.SetActive(false);
            Discard(rig);
        }
    }

    /// <summary>
    /// Uses Destroy in play mode and DestroyImmediate in edit mode, where deferred destruction does
    /// not run.
    /// </summary>
    static void Discard(Object item)
    {
        if (Application.isPlaying) Object.Destroy(item);
        else Object.DestroyImmediate(item);
    }

    static void Build(
        RectTransform canvas,
        AppGameType game,
        Color bg,
        string headline,
        string detail,
        IList<Row> rows)
    {
        // Double frame reads as a gallery card rather than a screenshot.
        Box(canvas, "Frame", 0, 30, 1020, 1020, Brass);
        // Coordinates are pixels from the top centre of the card. The 1020 frame at 30 sits under
        // the 1010 fill at 35, which leaves a 5-pixel brass border. The 980 line under the 976
        // fill leaves 2 pixels.
        Box(canvas, "FrameFill", 0, 35, 1010, 1010, bg);
        Box(canvas, "InnerLine", 0, 50, 980, 980, Mix(bg, Brass, .5f));
        Box(canvas, "InnerFill", 0, 52, 976, 976, Mix(bg, Color.white, .03f));

        // The emblem is optional: if the resource is missing, the band from 84 to 244 stays empty.
        var emblem = Resources.Load<Texture2D>("Brand/lordanix_emblem");
        if (emblem != null)
        {
            var art = Box(canvas, "Emblem", 0, 84, 160, 160, Color.white);
            art.sprite = Sprite.Create(emblem,
                new Rect(0, 0, emblem.width, emblem.height), new Vector2(0.5f, 0.5f), 100f);
            art.preserveAspect = true;
        }

        var brand = Label(canvas, "Brand", "LORDANIX", 0, 258, 800, 70, 56, Brass);
        brand.characterSpacing = 16f;

        // Uses the local date.
        var now = System.DateTime.Now;
        Label(canvas, "Game", GameName(game) + "   •   " + now.Day + " " + Months[now.Month - 1] + " " + now.Year,
            0, 334, 860, 44, 30, Mix(bg, Bone, .8f));
        Box(canvas, "Divider", 0, 398, 760, 2, Mix(bg, Brass, .6f));

        var head = Label(canvas, "Headline", headline, 0, 418, 900, 104, 66, Gold);
        // The headline shrinks between 66 and 34 to fit its 900 by 104 box, because labels never
        // wrap.
        head.enableAutoSizing = true;
        head.fontSizeMax = 66;
        head.fontSizeMin = 34;
        if (!string.IsNullOrWhiteSpace(detail))
            Label(canvas, "Detail", detail, 0, 524, 900, 46, 31, Bone);

        // A null row list is treated as empty.
        int count = rows?.Count ?? 0;
        float rowHeight = count <= 2 ? 112f : 84f;
        float gap = 12f;
        float rowTop = 588f;
        float capacity = 372f;
        float total = count * rowHeight + Mathf.Max(0, count - 1) * gap;
        // Rows are centred vertically in the 372-pixel band that starts at 588. For 3 rows, total
        // = 3×84 + 2×12 = 276 and start = 588 + 48 = 636, which gives tops at 636, 732 and 828.
        // With no rows, total is 0 and nothing is drawn. A total above 372 puts start above 588.
        float start = rowTop + (capacity - total) * 0.5f;

        for (int i = 0; i < count; i++)
        {
            var row = rows[i];
            float y = start + i * (rowHeight + gap);
            // The winner frame is drawn first and is 2 pixels larger on each side, so the row box
            // drawn over it leaves a brass outline.
            if (row.winner) Box(canvas, "RowFrame" + i, 0, y - 2, 844, rowHeight + 4, Brass);
            Box(canvas, "Row" + i, 0, y, 840, rowHeight,
                row.winner ? Mix(bg, Brass, .28f) : Mix(bg, Color.white, .075f));

            var rowTextColor = row.winner ? Gold : Bone;
            float size = count <= 2 ? 46 : 38;
            // Rank, name and score share the row's top edge. Their x offsets are measured from the
            // card centre, so the rank sits at the left and the score is right-aligned near the
            // right edge.
            var rank = Label(canvas, "Rank" + i, (i + 1) + ".", -358, y, 80, rowHeight, size,
                Mix(bg, rowTextColor, .75f));
            rank.alignment = TextAlignmentOptions.Left;
            var name = Label(canvas, "Name" + i, row.name, -78, y, 496, rowHeight, size, rowTextColor);
            name.alignment = TextAlignmentOptions.Left;
            // Long names shrink down to 22 and then end in an ellipsis rather than running into
            // the score.
            name.enableAutoSizing = true;
            name.fontSizeMax = size;
            name.fontSizeMin = 22f;
            name.overflowMode = TextOverflowModes.Ellipsis;
            var value = Label(canvas, "Score" + i, row.score, 290, y, 210, rowHeight, size + 4, rowTextColor);
            value.alignment = TextAlignmentOptions.Right;
        }

        Label(canvas, "Footer", "Arkadaşlarınla tavla, King ve okey   •   Google Play'de LORDANIX",
            0, 982, 900, 40, 24, Mix(bg, Bone, .62f));
    }

    /// <summary>
    /// Alpha is forced to 1, so every mixed colour is opaque.
    /// </summary>
    static Color Mix(Color from, Color toward, float amount)
    {
        var c = Color.Lerp(from, toward, amount);
        c.a = 1f;
        return c;
    }

    static Image Box(RectTransform parent, string name, float x, float y, float width, float height, Color color)
    {
        // A top-centre anchor and pivot let callers place boxes by their top edge, with y growing
        // downward.
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        var image = go.GetComponent<Image>();
        image.color = color;
        // Raycasts are off because the card is never interactive.
        image.raycastTarget = false;
        return image;
    }

    static TMP_Text Label(RectTransform parent, string name, string text,
        float x, float y, float width, float height, float size, Color color)
    {
        // Uses the same top-centre placement as Box. Text is bold, centred and single-line unless
        // the caller changes it.
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        var tmp = go.GetComponent<TMP_Text>();
        UiFont.Apply(tmp);
        tmp.text = text;
        tmp.fontSize = size;
        tmp.color = color;
        tmp.fontStyle = FontStyles.Bold;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.raycastTarget = false;
        return tmp;
    }
}
