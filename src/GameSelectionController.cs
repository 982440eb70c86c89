/*
 * Builds and runs the game-selection screen at runtime. It moves scene objects into place, clones
 * existing buttons to add an Okey entry and extra common buttons, then hands the hierarchy to the
 * theme. The Okey button opens a full-screen popup that is built once and has two pages (mode and
 * variant) toggled by ShowOkeyPage. Picking a variant starts a coroutine that polls the server for
 * a random opponent and falls back to a local Okey game when polling fails. A second coroutine
 * refreshes a red join-request badge on the groups button, and screen input stays blocked until a
 * stored or new guest session exists.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Controls the game selection screen.
/// </summary>
public class GameSelectionController : MonoBehaviour
{
    /// <summary>
    /// Caption and search-text colour for the Okey popup; the popup title uses OkeyBrass instead.
    /// </summary>
    static readonly Color OkeyBone = new Color(0.96f, 0.90f, 0.76f, 1f);
    static readonly Color OkeyBrass = new Color(0.86f, 0.66f, 0.32f, 1f);
    /// <summary>
    /// Static, so the cache outlives this screen and is shared by every instance; LoadThemeSprite
    /// reloads any entry whose sprite has since been destroyed.
    /// </summary>
    static readonly Dictionary<string, Sprite> ThemeSprites = new Dictionary<string, Sprite>();

    /// <summary>
    /// Found or added on the canvas by SetScreenInteraction the first time it is needed, then
    /// reused.
    /// </summary>
    CanvasGroup screenCanvasGroup;
    /// <summary>
    /// Built on the first OpenOkeyVariants and afterwards only hidden, never destroyed, so the
    /// button arrays and text fields below keep pointing at live objects.
    /// </summary>
    GameObject okeyPopup;
    GameObject[] okeyModeButtons;
    GameObject[] okeyVariantButtons;
    TMP_Text okeyPopupTitle;
    TMP_Text okeySearchText;
    TMP_Text okeyBackLabel;
    /// <summary>
    /// Non-null exactly while a random search runs; BackInOkeyPopup reads it to decide whether the
    /// back button cancels a search, and both StopRandomSearch and RandomSearch clear it.
    /// </summary>
    Coroutine okeySearchRoutine;
    /// <summary>
    /// Lets the back button step from the variant page to the mode page before closing the popup.
    /// </summary>
    bool okeyPopupOnVariants;
    /// <summary>
    /// Delay between search polls, and also the period of the animated dots in the search text.
    /// </summary>
    const float RandomPollSeconds = 1.5f;
    /// <summary>
    /// Created lazily on the first positive count and parented to the groups button.
    /// </summary>
    GameObject joinBadge;
    TMP_Text joinBadgeText;
    /// <summary>
    /// Generated once by CircleSprite and shared by all instances.
    /// </summary>
    static Sprite circleSprite;

    /// <summary>
    /// JSON body for both the search and cancel calls; cancel always sends variant 0.
    /// </summary>
    [Serializable]
    class OkeyRandomRequest
    {
        public string playerId;
        public int variant;
    }

    /// <summary>
    /// RandomSearch reads only ok, status and matchId from this response.
    /// </summary>
    [Serializable]
    class OkeyRandomResponse
    {
        public bool ok;
        public string status;
        public string matchId;
        public int variant;
        public int waited;
        public int waitSeconds;
        public int searching;
    }

    /// <summary>
    /// Awake runs before the first frame, so the screen is blocked from the start when no stored
    /// session passes HasValidSession; CreateGuestSession, started in Start, unblocks it.
    /// </summary>
    void Awake()
    {
        if (!HasValidSession())
        {
            SetScreenInteraction(false);
        }
    }

    /// <summary>
    /// The buttons are created before GameSelectionTheme.Apply receives the transform, so they
    /// already exist under it when it runs. CreateCommonButton clones SettingsButton and then sets
    /// each clone's own position.
    /// </summary>
    void Start()
    {
        ArrangeContent();
        CreateOkeyButton();
        CreateCommonButton("GroupsButton", "GRUPLAR", new Vector2(178f, -299.1f), OpenGroups);
        CreateCommonButton("HowToPlayButton", "NASIL OYNANIR", new Vector2(-178f, -410f), OpenHowToPlay);
        CreateCommonButton("ExitButton", "OYUNDAN ÇIK", new Vector2(178f, -410f), QuitGame);
        GameSelectionTheme.Apply(transform);
        StartCoroutine(JoinRequestBadgeLoop());
        // Uses the same check as Awake, so a guest session is requested only when the screen was
        // blocked.
        if (!HasValidSession()) StartCoroutine(CreateGuestSession());
        // The how-to-play panel opens by itself only until it has been shown once.
        if (!HowToPlayPanel.ShownBefore) OpenHowToPlay();
    }

    /// <summary>
    /// Values are anchoredPosition units. Move keeps x at 0 and sets only y, while Place sets both.
    /// A name that is missing, or that is not a RectTransform, is skipped.
    /// </summary>
    void ArrangeContent()
    {
        Move("Title", 300f);
        Move("Subtitle", 220f);
        Move("BackgammonButton", 145f);
        Move("KingButton", -9.9f);
        Place("SettingsButton", new Vector2(-178f, -299.1f));
    }

    /// <summary>
    /// Clones BackgammonButton so the Okey entry shares its look. The early return stops a second
    /// copy when an OkeyButton already exists.
    /// </summary>
    void CreateOkeyButton()
    {
        if (transform.Find("OkeyButton") != null) return;
        Transform template = transform.Find("BackgammonButton");
        if (template == null) return;
        GameObject copy = Instantiate(template.gameObject, template.parent, false);
        copy.name = "OkeyButton";
        RectTransform rect = copy.GetComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(0f, -164.8f);
        rect.sizeDelta = new Vector2(496f, 148.2f);
        Button button = copy.GetComponent<Button>();
        // A fresh event drops the listeners copied from the template, which would otherwise still
        // run the template's action alongside OpenOkeyVariants.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(OpenOkeyVariants);
        TMP_Text text = copy.GetComponentInChildren<TMP_Text>(true);
        if (text != null) text.text = "OKEY";
    }

    /// <summary>
    /// Without a BackgammonButton the build returns null and the click does nothing.
    /// SetAsLastSibling draws the popup above its siblings.
    /// </summary>
    void OpenOkeyVariants()
    {
        if (okeyPopup == null) okeyPopup = BuildOkeyPopup();
        if (okeyPopup == null) return;
        okeyPopup.transform.SetAsLastSibling();
        okeyPopup.SetActive(true);
        // The popup always opens on the mode page.
        ShowOkeyPage(false);
    }

    /// <summary>
    /// Cancels any running search and tells the server before hiding the popup.
    /// </summary>
    void CloseOkeyVariants()
    {
        StopRandomSearch(true);
        if (okeyPopup != null) okeyPopup.SetActive(false);
    }

    /// <summary>
    /// Clones three scene objects: BackgammonButton for the large buttons (required),
    /// SettingsButton for the back button, and Title for the title and search text. The layer
    /// stretches over the whole parent and has an opaque black Image, which takes pointer hits away
    /// from the screen behind. Mode and variant buttons share the same two positions, and
    /// ShowOkeyPage shows one pair at a time.
    /// </summary>
    GameObject BuildOkeyPopup()
    {
        Transform template = transform.Find("BackgammonButton");
        Transform closeTemplate = transform.Find("SettingsButton");
        Transform titleTemplate = transform.Find("Title");
        if (template == null) return null;
        Canvas canvas = GetComponentInParent<Canvas>();
        // Parents to the canvas rather than this object, so the stretched anchors cover the whole
        // canvas.
        Transform parent = canvas != null ? canvas.transform : transform;
        GameObject popup = new GameObject("OkeyVariantPopup", typeof(RectTransform));
        popup.transform.SetParent(parent, false);
        RectTransform layer = popup.GetComponent<RectTransform>();
        layer.anchorMin = Vector2.zero;
        layer.anchorMax = Vector2.one;
        layer.offsetMin = Vector2.zero;
        layer.offsetMax = Vector2.zero;
        popup.AddComponent<Image>().color = new Color(0f, 0f, 0f, 1f);
        Sprite entry = LoadThemeSprite("SceneThemes/OkeyEntry");
        if (entry != null)
        {
            GameObject bg = new GameObject("OkeyBackground", typeof(RectTransform));
            bg.transform.SetParent(popup.transform, false);
            RectTransform bgRect = bg.GetComponent<RectTransform>();
            // Centred anchors plus EnvelopeParent make the fitter cover the popup while keeping
            // the texture's aspect. For example, a 1920 by 1080 texture gives a ratio of about
            // 1.78.
            bgRect.anchorMin = bgRect.anchorMax = new Vector2(.5f, .5f);
            Image bgImage = bg.AddComponent<Image>();
            bgImage.sprite = entry;
            bgImage.raycastTarget = false;
            AspectRatioFitter fitter = bg.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fitter.aspectRatio = entry.rect.width / entry.rect.height;
        }
        GameObject panel = new GameObject("Panel", typeof(RectTransform));
        panel.transform.SetParent(popup.transform, false);
        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(680f, 700f);
        Image panelImage = panel.AddComponent<Image>();
        // Falls back to the gray panel texture when the blue one cannot be loaded; when neither
        // loads, a dark tint is used instead.
        Texture2D panelTexture = Resources.Load<Texture2D>("OkeyTheme/menu_panel_blue") ?? Resources.Load<Texture2D>("GameSelectionTheme/panel_gray");
        if (panelTexture != null)
        {
            // Uses the whole texture with a centre pivot and 100 pixels per unit; unlike
            // LoadThemeSprite, this sprite is not cached.
            panelImage.sprite = Sprite.Create(panelTexture, new Rect(0, 0, panelTexture.width, panelTexture.height), new Vector2(0.5f, 0.5f), 100f);
            panelImage.color = Color.white;
        }
        else panelImage.color = new Color(0.08f, 0.08f, 0.08f, 0.98f);
        if (titleTemplate != null)
        {
            GameObject title = Instantiate(titleTemplate.gameObject, panel.transform, false);
            title.name = "Title";
            title.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 250f);
            TMP_Text titleText = title.GetComponent<TMP_Text>();
            if (titleText != null) { titleText.text = "OKEY"; titleText.color = OkeyBrass; }
        }
        // Looks the clone up by name; the result stays null when there was no Title template.
        okeyPopupTitle = panel.transform.Find("Title") != null ? panel.transform.Find("Title").GetComponent<TMP_Text>() : null;
        // Mode page: the groups button, and a button that only switches to the variant page.
        okeyModeButtons = new[]
        {
            CreatePopupButton(template, panel.transform, "GroupsButton", "GRUPLAR", new Vector2(0f, 95f), new Vector2(496f, 148.2f), OpenOkeyGroups),
            CreatePopupButton(template, panel.transform, "BotsButton", "RASTGELE RAKİP BUL", new Vector2(0f, -70f), new Vector2(496f, 148.2f), () => ShowOkeyPage(true))
        };
        // Variant page at the same two positions; each button starts a search for its own variant.
        okeyVariantButtons = new[]
        {
            CreatePopupButton(template, panel.transform, "StandardButton", "STANDART", new Vector2(0f, 95f), new Vector2(496f, 148.2f), () => StartRandomSearch(BradaRo.Okey.OkeyVariant.Standard)),
            CreatePopupButton(template, panel.transform, "YuzBirButton", "101", new Vector2(0f, -70f), new Vector2(496f, 148.2f), () => StartRandomSearch(BradaRo.Okey.OkeyVariant.YuzBir))
        };
        // A second Title clone serves as the multi-line status text. It is centred, enlarged and
        // hidden until a search starts.
        if (titleTemplate != null)
        {
            GameObject title = Instantiate(titleTemplate.gameObject, panel.transform, false);
            title.name = "SearchText";
            RectTransform titleRect = title.GetComponent<RectTransform>();
            titleRect.anchorMin = titleRect.anchorMax = new Vector2(0.5f, 0.5f);
            titleRect.anchoredPosition = new Vector2(0f, 20f);
            titleRect.sizeDelta = new Vector2(600f, 330f);
            okeySearchText = title.GetComponent<TMP_Text>();
            if (okeySearchText != null)
            {
                okeySearchText.enableAutoSizing = false;
                okeySearchText.fontSize = 38f;
                okeySearchText.alignment = TextAlignmentOptions.Center;
                okeySearchText.textWrappingMode = TextWrappingModes.Normal;
                okeySearchText.text = "";
                okeySearchText.color = OkeyBone;
            }
            title.SetActive(false);
        }
        if (closeTemplate != null)
        {
            // The back button is cloned from SettingsButton at its smaller size. Its label is kept
            // so that ShowOkeyPage and StartRandomSearch can switch it between GERİ and VAZGEÇ.
            CreatePopupButton(closeTemplate, panel.transform, "CloseButton", "GERİ", new Vector2(0f, -240f), new Vector2(336f, 106.08f), BackInOkeyPopup);
            okeyBackLabel = panel.transform.Find("CloseButton")?.GetComponentInChildren<TMP_Text>(true);
        }
        return popup;
    }

    /// <summary>
    /// The cached entry must also be non-null, because a destroyed Unity object compares equal to
    /// null; such entries are reloaded and overwritten. A texture that is missing is not cached, so
    /// later calls try to load it again.
    /// </summary>
    static Sprite LoadThemeSprite(string path)
    {
        if (ThemeSprites.TryGetValue(path, out Sprite cached) && cached != null) return cached;
        Texture2D texture = Resources.Load<Texture2D>(path);
        if (texture == null) return null;
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        ThemeSprites[path] = sprite;
        return sprite;
    }

    /// <summary>
    /// Centres the anchors so positions are measured from the panel centre, replaces onClick, and
    /// forces interactable on whatever state the template had. The blue button sprite is applied
    /// when it loads.
    /// </summary>
    static GameObject CreatePopupButton(Transform template, Transform parent, string objectName, string caption, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction action)
    {
        GameObject copy = Instantiate(template.gameObject, parent, false);
        copy.name = objectName;
        RectTransform rect = copy.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        Button button = copy.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
        button.interactable = true;
        Image image = copy.GetComponent<Image>();
        Sprite buttonSprite = LoadThemeSprite("OkeyTheme/button_blue");
        if (image != null && buttonSprite != null)
        {
            image.sprite = buttonSprite;
            image.type = Image.Type.Simple;
            image.color = Color.white;
        }
        TMP_Text text = copy.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.text = caption;
            text.color = OkeyBone;
            text.enableAutoSizing = true;
            // Autosizing keeps the template's font size as the maximum and shrinks to 18, or to
            // the template size if that is smaller. This lets long captions stay on one line
            // inside the 64-unit side margins.
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = Mathf.Min(18f, text.fontSize);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.margin = new Vector4(64f, 0f, 64f, 0f);
        }
        return copy;
    }

    /// <summary>
    /// Also hides the search text and resets the back label, so calling it after a cancel restores
    /// the idle layout of the chosen page.
    /// </summary>
    void ShowOkeyPage(bool variants)
    {
        okeyPopupOnVariants = variants;
        if (okeyModeButtons != null)
            foreach (GameObject button in okeyModeButtons) button.SetActive(!variants);
        if (okeyVariantButtons != null)
            foreach (GameObject button in okeyVariantButtons) button.SetActive(variants);
        if (okeyPopupTitle != null) okeyPopupTitle.text = variants ? "RASTGELE OKEY" : "OKEY";
        if (okeySearchText != null) okeySearchText.gameObject.SetActive(false);
        if (okeyBackLabel != null) okeyBackLabel.text = "GERİ";
    }

    /// <summary>
    /// Back has three outcomes. During a search it cancels, notifies the server and returns to the
    /// variant page. On the variant page it returns to the mode page. On the mode page it closes
    /// the popup.
    /// </summary>
    void BackInOkeyPopup()
    {
        if (okeySearchRoutine != null)
        {
            StopRandomSearch(true);
            ShowOkeyPage(true);
            return;
        }
        if (okeyPopupOnVariants) ShowOkeyPage(false);
        else CloseOkeyVariants();
    }

    /// <summary>
    /// Okey is recorded as the selected game first. If RequireRegisteredAccount returns true, the
    /// scene load is skipped.
    /// </summary>
    void OpenOkeyGroups()
    {
        SelectedGameContext.Select(AppGameType.Okey);
        GroupNavigationContext.OpenForGame();
        if (GuestAccount.RequireRegisteredAccount(SelectedGameContext.MyGroupsScene))
            return;
        SceneManager.LoadScene(SelectedGameContext.MyGroupsScene);
    }

    /// <summary>
    /// Any earlier search is stopped without a cancel request, since this one replaces it. Without
    /// a GUID player id and a non-blank token, the server is skipped and SelectOkey loads a local
    /// game; the session expiry is not checked here.
    /// </summary>
    void StartRandomSearch(BradaRo.Okey.OkeyVariant variant)
    {
        StopRandomSearch(false);
        string playerId = PlayerPrefs.GetString("PlayerId", "");
        if (!Guid.TryParse(playerId, out _) || string.IsNullOrWhiteSpace(PlayerPrefs.GetString("AccountSessionToken", "")))
        {
            SelectOkey(variant);
            return;
        }
        // Hides both pages' buttons, so only the title, the search text and VAZGEÇ remain.
        if (okeyModeButtons != null)
            foreach (GameObject button in okeyModeButtons) button.SetActive(false);
        if (okeyVariantButtons != null)
            foreach (GameObject button in okeyVariantButtons) button.SetActive(false);
        if (okeyPopupTitle != null) okeyPopupTitle.text = variant == BradaRo.Okey.OkeyVariant.YuzBir ? "101 OKEY" : "OKEY";
        if (okeySearchText != null)
        {
            okeySearchText.gameObject.SetActive(true);
            okeySearchText.text = "Rakip aranıyor.";
        }
        if (okeyBackLabel != null) okeyBackLabel.text = "VAZGEÇ";
        okeySearchRoutine = StartCoroutine(RandomSearch(playerId, variant));
    }

    /// <summary>
    /// Returns at once when no search is running, so a cancel request goes out only for an active
    /// search. The cancel has no callback and uses the PlayerId stored at that moment.
    /// </summary>
    void StopRandomSearch(bool notifyServer)
    {
        if (okeySearchRoutine == null) return;
        StopCoroutine(okeySearchRoutine);
        okeySearchRoutine = null;
        if (notifyServer) StartCoroutine(PostRandom("cancel", PlayerPrefs.GetString("PlayerId", ""), 0, null));
    }

    /// <summary>
    /// Polls every RandomPollSeconds until a match is found or it gives up. A failed poll is a null
    /// response (network error, HTTP error or bad JSON) or ok false. Three failures in a row, or a
    /// single 401 or 404, end the search with a local game. Any ok response that is not a match
    /// resets the failure count.
    /// </summary>
    IEnumerator RandomSearch(string playerId, BradaRo.Okey.OkeyVariant variant)
    {
        int failures = 0;
        while (true)
        {
            OkeyRandomResponse response = null;
            long code = 0;
            // Yielding the nested enumerator runs PostRandom to completion inside this coroutine;
            // the callback copies its results into the locals.
            yield return PostRandom("search", playerId, (int)variant, (result, status) =>
            {
                response = result;
                code = status;
            });
            if (response == null || !response.ok)
            {
                if (++failures >= 3 || code == 401 || code == 404)
                {
                    okeySearchRoutine = null;
                    SelectOkey(variant);
                    yield break;
                }
            }
            else if (response.status == "matched" && !string.IsNullOrEmpty(response.matchId))
            {
                // Cleared before the scene load so the field no longer marks a running search.
                okeySearchRoutine = null;
                BradaRo.Okey.OkeyVariantContext.Select(variant);
                BradaRo.Okey.OkeyPlayContext.BeginRandom(response.matchId, variant);
                SceneManager.LoadScene("OkeyGame");
                yield break;
            }
            else
            {
                failures = 0;
                if (okeySearchText != null)
                {
                    // Dots cycle through 1 to 3 on unscaled time. At 4.6 s, 4.6 / 1.5 gives 3, 3 %
                    // 3 is 0, so one dot shows; at 6.1 s the result is 4 % 3 = 1, so two dots. A
                    // poll takes 1.5 s plus request time, so counts can be skipped.
                    int dots = 1 + ((int)(Time.unscaledTime / RandomPollSeconds) % 3);
                    okeySearchText.text = "Rakip aranıyor" + new string('.', dots);
                }
            }
            yield return new WaitForSecondsRealtime(RandomPollSeconds);
        }
    }

    /// <summary>
    /// Posts JSON with the session added by ServerConfig.AddSession and a 10-second timeout. A
    /// non-null callback is always invoked with the parsed response, or null, plus the HTTP status
    /// code.
    /// </summary>
    IEnumerator PostRandom(string action, string playerId, int variant, Action<OkeyRandomResponse, long> done)
    {
        string body = JsonUtility.ToJson(new OkeyRandomRequest { playerId = playerId, variant = variant });
        using var request = new UnityWebRequest("https://www.game-studio.example/api/okey-random/" + action, "POST");
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.timeout = 10;
        request.SetRequestHeader("Content-Type", "application/json");
        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();
        OkeyRandomResponse response = null;
        if (request.result == UnityWebRequest.Result.Success)
        {
            // JsonUtility throws ArgumentException on malformed JSON, and that counts as a failed
            // poll.
            try { response = JsonUtility.FromJson<OkeyRandomResponse>(request.downloadHandler.text); }
            catch (ArgumentException) { response = null; }
        }
        done?.Invoke(response, request.responseCode);
    }

    /// <summary>
    /// Clears the play context before selecting the variant, unlike the matched path, which calls
    /// BeginRandom with the match id.
    /// </summary>
    void SelectOkey(BradaRo.Okey.OkeyVariant variant)
    {
        BradaRo.Okey.OkeyPlayContext.Clear();
        BradaRo.Okey.OkeyVariantContext.Select(variant);
        SceneManager.LoadScene("OkeyGame");
    }

    /// <summary>
    /// Hosts the panel on the canvas when there is one, and passes the title, subtitle and settings
    /// button.
    /// </summary>
    void OpenHowToPlay()
    {
        Canvas canvas = GetComponentInParent<Canvas>();
        HowToPlayPanel.Show(canvas != null ? canvas.transform : transform, transform.Find("Title"), transform.Find("Subtitle"), transform.Find("SettingsButton"));
    }

    void Move(string objectName, float y)
    {
        if (transform.Find(objectName) is RectTransform rect)
            rect.anchoredPosition = new Vector2(0f, y);
    }

    void Place(string objectName, Vector2 position)
    {
        if (transform.Find(objectName) is RectTransform rect)
            rect.anchoredPosition = position;
    }

    /// <summary>
    /// Clones SettingsButton into the same parent at a fixed 336 by 106.08 size. It is skipped when
    /// the name already exists or the template is missing.
    /// </summary>
    void CreateCommonButton(string objectName, string caption, Vector2 position, UnityEngine.Events.UnityAction action)
    {
        if (transform.Find(objectName) != null) return;
        Transform template = transform.Find("SettingsButton");
        if (template == null) return;
        GameObject copy = Instantiate(template.gameObject, template.parent, false);
        copy.name = objectName;
        RectTransform rect = copy.GetComponent<RectTransform>();
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(336f, 106.08f);
        Button button = copy.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
        TMP_Text text = copy.GetComponentInChildren<TMP_Text>(true);
        if (text != null) text.text = caption;
    }

    /// <summary>
    /// Refreshes at once and then every 20 seconds of real time for as long as the coroutine lives.
    /// One wait object is reused for every cycle.
    /// </summary>
    IEnumerator JoinRequestBadgeLoop()
    {
        var wait = new WaitForSecondsRealtime(20f);
        while (true)
        {
            yield return RefreshJoinRequestBadge();
            yield return wait;
        }
    }

    /// <summary>
    /// Adds a refresh when the app regains focus. The isActiveAndEnabled check matters because
    /// StartCoroutine cannot run on an inactive behaviour.
    /// </summary>
    void OnApplicationFocus(bool focus)
    {
        if (focus && isActiveAndEnabled) StartCoroutine(RefreshJoinRequestBadge());
    }

    /// <summary>
    /// Guests, an invalid session or a non-GUID id hide the badge. A failed request or parse leaves
    /// the badge unchanged. Negative counts are clamped before summing; for example, counts 3, -1
    /// and 2 give 5.
    /// </summary>
    IEnumerator RefreshJoinRequestBadge()
    {
        string playerId = PlayerPrefs.GetString("PlayerId", "");
        if (GuestAccount.IsGuest || !HasValidSession() || !Guid.TryParse(playerId, out _))
        {
            SetJoinBadge(0);
            yield break;
        }
        using var request = UnityWebRequest.Get("https://www.game-studio.example/api/groups/my?playerId=" + playerId);
        request.timeout = 10;
        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success) yield break;
        GroupListResponse response = null;
        try { response = JsonUtility.FromJson<GroupListResponse>(request.downloadHandler.text); } catch (Exception) { }
        if (response == null || response.groups == null) yield break;
        int pending = 0;
        foreach (var group in response.groups) pending += Mathf.Max(0, group.pendingApprovalCount);
        SetJoinBadge(pending);
    }

    /// <summary>
    /// A zero or negative count hides the badge. On first use it picks the first GroupsButton under
    /// a canvas that is not inside the Okey popup, since the popup's mode page has its own
    /// GroupsButton.
    /// </summary>
    void SetJoinBadge(int count)
    {
        if (count <= 0)
        {
            if (joinBadge != null) joinBadge.SetActive(false);
            return;
        }
        if (joinBadge == null)
        {
            Transform groupsButton = null;
            foreach (var item in GetComponentsInChildren<Transform>(true))
            {
                if (item.name != "GroupsButton" || item.GetComponentInParent<Canvas>() == null) continue;
                if (okeyPopup != null && item.IsChildOf(okeyPopup.transform)) continue;
                groupsButton = item;
                break;
            }
            if (groupsButton == null) return;
            joinBadge = new GameObject("JoinRequestBadge", typeof(RectTransform), typeof(Image));
            joinBadge.transform.SetParent(groupsButton, false);
            var rect = (RectTransform)joinBadge.transform;
            // Anchored to the button's top-right corner and shifted 10 units inward and down.
            rect.anchorMax = rect.anchorMin = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(-10f, -10f);
            rect.sizeDelta = new Vector2(52f, 52f);
            var image = joinBadge.GetComponent<Image>();
            image.sprite = CircleSprite();
            image.color = new Color(0.86f, 0.13f, 0.13f, 1f);
            image.raycastTarget = false;
            var label = new GameObject("Count", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(joinBadge.transform, false);
            var labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMax = labelRect.offsetMin = Vector2.zero;
            joinBadgeText = label.GetComponent<TextMeshProUGUI>();
            if (UiFont.RobotoBold != null) joinBadgeText.font = UiFont.RobotoBold;
            joinBadgeText.fontSize = 30f;
            joinBadgeText.fontStyle = FontStyles.Bold;
            joinBadgeText.color = Color.white;
            joinBadgeText.alignment = TextAlignmentOptions.Center;
            joinBadgeText.raycastTarget = false;
        }
        joinBadge.SetActive(true);
        // Last sibling draws the badge above the button's other children.
        joinBadge.transform.SetAsLastSibling();
        // Counts above 99 are capped; for example, 150 shows 99+.
        joinBadgeText.text = count > 99 ? "99+" : count.ToString();
    }

    /// <summary>
    /// Draws a 64 by 64 white disc whose alpha fades over about one pixel at the rim, using alpha =
    /// radius - distance clamped to 0..1. A pixel centre at distance 31.7 gets alpha 0.3, and
    /// anything within 31 is opaque.
    /// </summary>
    static Sprite CircleSprite()
    {
        if (circleSprite != null) return circleSprite;
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        float radius = 32f;
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(radius, radius));
                float alpha = Mathf.Clamp01(radius - distance);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        texture.Apply();
        circleSprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        return circleSprite;
    }

    /// <summary>
    /// A session counts as valid only with a GUID id, a non-blank token, and an expiry that parses
    /// and lies after the current UTC time. The expiry string is parsed with the current culture.
    /// </summary>
    static bool HasValidSession()
    {
        string playerId = PlayerPrefs.GetString("PlayerId", "");
        string token = PlayerPrefs.GetString("AccountSessionToken", "");
        string expiresAt = PlayerPrefs.GetString("AccountSessionExpiresAt", "");
        return Guid.TryParse(playerId, out _) &&
               !string.IsNullOrWhiteSpace(token) &&
               DateTime.TryParse(expiresAt, out DateTime expires) &&
               expires.ToUniversalTime() > DateTime.UtcNow;
    }

    /// <summary>
    /// A GUID install id is created once and saved. PlayerApi.Instance is reused, or a host object
    /// is created for it. The screen is unblocked only if the callback ran before the nested
    /// coroutine ended; after a failure a warning is logged and the screen is still unblocked.
    /// </summary>
    IEnumerator CreateGuestSession()
    {
        string installId = PlayerPrefs.GetString("GuestInstallId", "");
        if (!Guid.TryParse(installId, out _))
        {
            installId = Guid.NewGuid().ToString();
            PlayerPrefs.SetString("GuestInstallId", installId);
            PlayerPrefs.Save();
        }
        PlayerApi player = PlayerApi.Instance;
        if (player == null)
        {
            var playerObject = new GameObject("GuestPlayerApi");
            player = playerObject.AddComponent<PlayerApi>();
        }
        bool completed = false;
        yield return player.CreateGuestSession((success, error, response) =>
        {
            if (success && response != null)
            {
                GuestAccount.StoreGuestSession(response);
                ServerConnection.Instance?.RegisterConnectedPlayer();
            }
            else Debug.LogWarning("Misafir hesabı oluşturulamadı: " + error);
            completed = true;
        });
        if (completed) SetScreenInteraction(true);
    }

    /// <summary>
    /// Uses the parent canvas, or else the first canvas in the scene, adding a CanvasGroup if it
    /// has none. Without any canvas the call does nothing.
    /// </summary>
    void SetScreenInteraction(bool enabled)
    {
        if (screenCanvasGroup == null)
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null) canvas = FindFirstObjectByType<Canvas>();
            if (canvas != null)
            {
                screenCanvasGroup = canvas.GetComponent<CanvasGroup>();
                if (screenCanvasGroup == null) screenCanvasGroup = canvas.gameObject.AddComponent<CanvasGroup>();
            }
        }
        if (screenCanvasGroup == null) return;
        screenCanvasGroup.interactable = enabled;
        screenCanvasGroup.blocksRaycasts = enabled;
    }

    /// <summary>
    /// Records backgammon as the selected game, then loads MainMenu.
    /// </summary>
    public void SelectBackgammon()
    {
        SelectedGameContext.Select(AppGameType.Backgammon);
        SceneManager.LoadScene("MainMenu");
    }

    public void SelectKing()
    {
        SelectedGameContext.Select(AppGameType.King);
        SceneManager.LoadScene("KingMainMenu");
    }

    public void OpenSettings()
    {
        SettingsNavigationContext.Open();
    }

    /// <summary>
    /// Unlike OpenOkeyGroups, this selects no game, uses OpenManagement and loads the fixed
    /// MyGroups scene.
    /// </summary>
    public void OpenGroups()
    {
        GroupNavigationContext.OpenManagement();
        if (GuestAccount.RequireRegisteredAccount("MyGroups"))
            return;
        SceneManager.LoadScene("MyGroups");
    }

    /// <summary>
    /// Application.Quit has no effect when running in the editor.
    /// </summary>
    public void QuitGame()
    {
        Application.Quit();
    }
}
