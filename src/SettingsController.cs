/*
 * Builds the settings screen at start. It rearranges the panel and back button, finds the audio,
 * notification and language controls by object name, loads their stored values from
 * AppPreferences, and wires changes and button clicks back into AppPreferences and
 * SettingsNavigationContext. After the scene loads, code forces layout and typography to fixed
 * sizes. Slider and toggle skinning cut sprites from one atlas loaded from Resources and cache
 * them in static fields shared by every instance.
 */
using UnityEngine;
using UnityEngine.SceneManagement; using UnityEngine.UI;
using TMPro;
public sealed class SettingsController : MonoBehaviour
{
    /// <summary>
    /// The order matches AppPreferences' clamped language range of 0 to 2, so a stored index maps
    /// straight to an entry here.
    /// </summary>
    private readonly string[] languages = { "Türkçe", "English", "Azərbaycan dili" };
    private Slider music; private Slider effects; private Toggle notifications;
    private TMP_Text languageLabel; private int languageIndex;
    /// <summary>
    /// Stored values are pushed with the non-notifying setters before any listener is attached.
    /// Reversed, merely opening the screen would save preferences and fire the change events. If
    /// any of the three controls is missing, the component disables itself and binds no buttons.
    /// </summary>
    void Start()
    {
        CenterSettingsContent();
        music=Find<Slider>("MusicSlider");
        effects=Find<Slider>("EffectsSlider");
        notifications=Find<Toggle>("NotificationsToggle");
        // The language label is optional; RefreshLanguage skips it when it is null.
        languageLabel=GameObject.Find("LanguageValue")?.GetComponent<TMP_Text>();
        if(music==null||effects==null||notifications==null){ Debug.LogError("Settings sahnesindeki bir veya daha fazla kontrol bulunamadı."); enabled=false; return; }
        music.SetValueWithoutNotify(AppPreferences.MusicVolume);
        effects.SetValueWithoutNotify(AppPreferences.EffectsVolume);
        notifications.SetIsOnWithoutNotify(AppPreferences.NotificationsEnabled);
        languageIndex=AppPreferences.LanguageIndex; RefreshLanguage();
        music.onValueChanged.AddListener(AppPreferences.SetMusicVolume);
        effects.onValueChanged.AddListener(AppPreferences.SetEffectsVolume);
        notifications.onValueChanged.AddListener(AppPreferences.SetNotifications);
        Bind("BackButton",SettingsNavigationContext.ReturnToSource); Bind("LanguageButton",NextLanguage);
        Bind("PrivacyButton",()=>Application.OpenURL("https://www.publisher.example/privacy/")); Bind("SupportButton",()=>Application.OpenURL("https://www.publisher.example/support/"));
        NormalizeSettingsButtons();
        gameObject.AddComponent<SettingsAccountController>();
    }

    private static void CenterSettingsContent()
    {
        var panel = GameObject.Find("SettingsPanel")?.GetComponent<RectTransform>();
        var back = GameObject.Find("BackButton")?.GetComponent<RectTransform>();
        if (panel == null) return;
        var canvas = panel.GetComponentInParent<Canvas>();
        Canvas.ForceUpdateCanvases();

        // Move the back control out of the panel onto the canvas so it is laid
        // out against the canvas rather than the panel.
        if (back != null && canvas != null && back.parent == panel)
        {
            // Passing true keeps the button's world position, which is why the canvases are
            // force-updated first; SetAsLastSibling then draws it above the other canvas children.
            back.SetParent(canvas.transform, true);
            back.SetAsLastSibling();
        }

        // With centered anchors and pivot, anchoredPosition becomes an offset from the parent's
        // center, here 260 right and 60 up.
        panel.anchorMin = panel.anchorMax = new Vector2(.5f,.5f);
        panel.pivot = new Vector2(.5f,.5f); panel.anchoredPosition = new Vector2(260f,60f); panel.localScale = Vector3.one;
    }

    /// <summary>
    /// Returns null both when no active object has the name and when the object lacks a T, since
    /// GameObject.Find skips inactive objects.
    /// </summary>
    private static T Find<T>(string name) where T : Component
    {
        var go = GameObject.Find(name);
        return go != null ? go.GetComponent<T>() : null;
    }
    private static void NormalizeSettingsButtons()
    {
        NormalizeSettingsTypography();
        // Each button found gets a fixed 280x136 size and 26pt bold centered text, with
        // auto-sizing off so those sizes hold. Names not found are skipped silently, unlike in
        // Bind.
        foreach(string name in new[]{"BackButton","LanguageButton","PrivacyButton","SupportButton","DeleteAccountButton"})
        {
            var button = Find<Button>(name);
            if(button==null)continue;
            var rect=button.GetComponent<RectTransform>(); rect.sizeDelta=new Vector2(280,136);
            if(name=="LanguageButton")rect.anchoredPosition=new Vector2(180,-70);
            foreach(var text in button.GetComponentsInChildren<TMP_Text>(true)){
                text.rectTransform.localScale=Vector3.one; text.enableAutoSizing=false;
                text.fontSize=26; text.fontSizeMin=26; text.fontSizeMax=26; text.fontStyle=FontStyles.Bold; text.alignment=TextAlignmentOptions.Center;
            }
        }
        // The language label shares the language button's row at y -70.
        var languageLabel=GameObject.Find("LanguageLabel")?.GetComponent<RectTransform>(); if(languageLabel!=null)languageLabel.anchoredPosition=new Vector2(-300,-70);
    }
    private static void NormalizeSettingsTypography()
    {
        foreach(string name in new[]{"MusicLabel","EffectsLabel","NotificationsLabel","LanguageLabel"})
        {
            var label=GameObject.Find(name)?.GetComponent<TMP_Text>();
            if(label==null)continue;
            label.rectTransform.localScale=Vector3.one; label.enableAutoSizing=false; label.fontSize=34; label.fontStyle=FontStyles.Bold;
        }
    }

    /// <summary>
    /// The track stretches across the slider's width at a fixed height of 24 and is drawn sliced,
    /// so its ends keep their shape. Clearing fillRect stops the slider from resizing a fill
    /// graphic as the value changes.
    /// </summary>
    private static void StyleSlider(Slider slider)
    {
        EnsureControlSprites();
        // Prefer the textured "Background" track, falling back to "Fill", and
        // activate it even when it was serialized inactive.
        Image track=FindChildImage(slider.transform,"Background")??FindChildImage(slider.transform,"Fill");
        if(track!=null)
        {
            track.gameObject.SetActive(true); track.sprite=sliderTrackSprite; track.type=Image.Type.Sliced;
            track.preserveAspect=false; track.color=Color.white;
            var rect=track.rectTransform; rect.anchorMin=new Vector2(0,.5f); rect.anchorMax=new Vector2(1,.5f);
            rect.pivot=new Vector2(0,.5f); rect.anchoredPosition=Vector2.zero; rect.sizeDelta=new Vector2(0,24);
        }
        slider.fillRect=null;
        if(slider.handleRect!=null)
        {
            var handle=slider.handleRect.GetComponent<Image>();
            if(handle!=null) { handle.sprite=sliderHandleSprite; handle.type=Image.Type.Simple; handle.preserveAspect=true; handle.color=Color.white; }
            slider.handleRect.sizeDelta=new Vector2(48,48);
        }
        // ColorBlock is a struct, so it is edited as a copy and assigned back.
        var colors=slider.colors;
        colors.normalColor=Color.white;
        colors.highlightedColor=new Color(.9f,.92f,.95f,1);
        colors.pressedColor=new Color(.58f,.62f,.68f,1);
        colors.selectedColor=colors.highlightedColor;
        slider.colors=colors;
    }
    /// <summary>
    /// Centers a 48x48 frame with a 25x25 thumb inside it, both keeping their aspect ratio.
    /// </summary>
    private static void StyleToggle(Toggle toggle)
    {
        EnsureControlSprites();
        // The frame goes on the toggle's target graphic and the circular thumb
        // on its child graphic.
        var track=toggle.targetGraphic as Image;
        if(track!=null)
        {
            track.sprite=toggleFrameSprite; track.type=Image.Type.Simple; track.preserveAspect=true; track.color=Color.white;
            var rect=track.rectTransform; rect.anchorMax=rect.anchorMin=new Vector2(.5f,.5f); rect.pivot=new Vector2(.5f,.5f); rect.anchoredPosition=Vector2.zero; rect.sizeDelta=new Vector2(48,48);
        }
        var thumb=toggle.graphic as Image;
        if(thumb!=null)
        {
            thumb.sprite=sliderHandleSprite; thumb.type=Image.Type.Simple; thumb.preserveAspect=true; thumb.color=Color.white;
            var rect=thumb.rectTransform; rect.anchorMax=rect.anchorMin=new Vector2(.5f,.5f); thumb.rectTransform.pivot=new Vector2(.5f,.5f); thumb.rectTransform.anchoredPosition=Vector2.zero; thumb.rectTransform.sizeDelta=new Vector2(25,25);
        }
    }
    private static Sprite sliderTrackSprite;
    private static Sprite sliderHandleSprite;
    private static Sprite toggleFrameSprite;
    /// <summary>
    /// Sprites are created once and cached. When the atlas is missing, nothing is cached and the
    /// next call tries the load again.
    /// </summary>
    private static void EnsureControlSprites()
    {
        if(sliderTrackSprite!=null)return;
        var atlas=Resources.Load<Texture2D>("GameSelectionTheme/settings_controls_atlas");
        if(atlas==null)return;
        // The track is the lower pill, occupying y 745..1055 in the atlas.
        sliderTrackSprite=Sprite.Create(atlas,new Rect(25,745,1205,310),new Vector2(.5f,.5f),100f,0,SpriteMeshType.FullRect,new Vector4(105,90,105,90));
        // Only the track above carries a slicing border: 105 on the left and right, 90 at the
        // bottom and top. The handle and the toggle frame are plain sprites drawn Simple.
        sliderHandleSprite=Sprite.Create(atlas,new Rect(120,175,395,395),new Vector2(.5f,.5f),100f);
        toggleFrameSprite=Sprite.Create(atlas,new Rect(705,175,405,395),new Vector2(.5f,.5f),100f);
    }
    private static Image FindChildImage(Transform root, string objectName)
    {
        // GameObject.Find ignores inactive hierarchies, so enumerate every child
        // image, inactive ones included, and match its exact name.
        foreach(var image in root.GetComponentsInChildren<Image>(true))
        {
            if(image.gameObject.name==objectName)return image;
        }
        return null;
    }
    /// <summary>
    /// A missing button is logged, not thrown, so the rest of Start still runs.
    /// </summary>
    private static void Bind(string name, UnityEngine.Events.UnityAction action)
    {
        var button = GameObject.Find(name)?.GetComponent<Button>();
        if (button != null) button.onClick.AddListener(action);
        else Debug.LogError("Settings düğmesi bulunamadı: " + name);
    }
    /// <summary>
    /// Wraps past the last entry: from index 2, (2+1)%3 gives 0. SetLanguage notifies
    /// LanguageChanged listeners before the label is refreshed.
    /// </summary>
    private void NextLanguage(){ languageIndex=(languageIndex+1)%languages.Length; AppPreferences.SetLanguage(languageIndex); RefreshLanguage(); }
    private void RefreshLanguage(){ if(languageLabel!=null)languageLabel.text=languages[languageIndex]; }
}
