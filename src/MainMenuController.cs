/*
 * Drives the backgammon main menu. Awake sends players without a valid stored GUID to the SignUp
 * scene, and Start skips all setup in that case. Otherwise Start clones existing scene buttons to
 * add random-match, vs-computer and back-to-selection buttons, hides the general social buttons,
 * and starts three coroutines: a connection watchdog, the binding to ServerConnection's
 * matchmaking event, and a groups-badge poll. The random button's label is driven only by
 * OnRandomMatchmakingStateChanged, which both the event and local code call. OnDestroy stops the
 * poll, unsubscribes, and cancels any search still running.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MainMenuController : MonoBehaviour
{
    private const float BadgeRefreshIntervalSeconds = 10f;

    [Header("Badge")]
    [SerializeField] private GameObject groupsBadgeObject;
    [SerializeField] private TMP_Text groupsBadgeText;

    private bool redirectingToSignUp;
    private Coroutine badgeRefreshRoutine;
    private Coroutine randomButtonMessageRoutine;
    private Button randomOpponentButton;
    private TMP_Text randomOpponentButtonText;
    private ServerConnection subscribedServerConnection;
    private GameObject internetWarningPanel;

    private void Awake()
    {
        // The empty default fails to parse, so a missing or malformed id both lead to sign-up.
        if (Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out _))
            return;

        // LoadScene does not take effect immediately, so Start can still run on this object; this
        // flag makes it bail out.
        redirectingToSignUp = true;
        PlayerPrefs.DeleteKey("PlayerId");
        PlayerPrefs.Save();
        SceneManager.LoadScene("SignUp");
    }

    void Start()
    {
        if (redirectingToSignUp)
            return;

        SelectedGameContext.Select(AppGameType.Backgammon);
        GroupNavigationContext.OpenForGame();
        // Zero hides the badge and clears the app badge until the first fetch completes.
        UpdateGroupsBadge(0);

        // The dedicated menu PLAY-vs-COMPUTER button is the only explicit bot start.
        TavlaBotContext.Clear();
        // Both Create methods find CreateGroupButton with GameObject.Find, which ignores inactive
        // objects, so they must run before HideGeneralSocialButtons deactivates it.
        CreateRandomOpponentButton();
        CreateComputerOpponentButton();
        HideGeneralSocialButtons();
        CreateBackToGameSelectionButton();
        StartCoroutine(MonitorInitialConnection());
        StartCoroutine(BindRandomMatchmakingConnection());

        // The handle is kept so OnDestroy can stop the poll.
        badgeRefreshRoutine = StartCoroutine(RefreshBadgeLoop());
    }

    private static void HideGeneralSocialButtons()
    {
        GameObject findFriends = GameObject.Find("FindFriendsButton");
        if (findFriends != null)
            Destroy(findFriends);

        GameObject createGroup = GameObject.Find("CreateGroupButton");
        if (createGroup != null)
            createGroup.SetActive(false);
    }

    private IEnumerator MonitorInitialConnection()
    {
        TMP_Text status = GameObject.Find("renk")?.GetComponent<TMP_Text>();
        if (status != null)
            status.text = string.Empty;

        // Unscaled time keeps the 3-second grace period real-time even if timeScale changes.
        // Connecting within that window ends the coroutine without ever showing the warning.
        float elapsed = 0f;
        while (elapsed < 3f)
        {
            if (ServerConnection.Instance != null && ServerConnection.Instance.IsConnected)
                yield break;

            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        EnsureInternetWarningPanel();
        if (internetWarningPanel == null)
            yield break;

        internetWarningPanel.SetActive(true);
        internetWarningPanel.transform.SetAsLastSibling();

        // The loop polls every frame until a connection exists and then hides the panel. Each
        // Start shows the warning at most once.
        while (ServerConnection.Instance == null || !ServerConnection.Instance.IsConnected)
            yield return null;

        if (internetWarningPanel != null)
            internetWarningPanel.SetActive(false);
    }

    private void EnsureInternetWarningPanel()
    {
        if (internetWarningPanel != null)
            return;

        Canvas canvas = FindObjectOfType<Canvas>();
        if (canvas == null)
            return;

        // The panel is parented to the first Canvas found.
        internetWarningPanel = new GameObject(
            "InternetWarningPanel",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Outline), typeof(CanvasGroup));
        internetWarningPanel.transform.SetParent(canvas.transform, false);

        RectTransform panelRect = internetWarningPanel.GetComponent<RectTransform>();
        panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.anchoredPosition = Vector2.zero;
        panelRect.sizeDelta = new Vector2(660, 170);
        internetWarningPanel.GetComponent<Image>().color = new Color(0.025f, 0.16f, 0.17f, 0.97f);
        Outline border = internetWarningPanel.GetComponent<Outline>();
        border.effectColor = new Color(0.73f, 0.45f, 0.16f, 1f);
        border.effectDistance = new Vector2(3, -3);

        CanvasGroup canvasGroup = internetWarningPanel.GetComponent<CanvasGroup>();
        // Turning off raycast blocking keeps the warning from stopping clicks on the menu
        // underneath it.
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;

        GameObject message = new GameObject("Message", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        message.transform.SetParent(internetWarningPanel.transform, false);
        RectTransform messageRect = message.GetComponent<RectTransform>();
        messageRect.anchorMin = Vector2.zero;
        messageRect.anchorMax = Vector2.one;
        // Insets of 35 horizontally and 20 vertically leave a 590x130 text area inside the 660x170
        // panel.
        messageRect.offsetMin = new Vector2(35, 20);
        messageRect.offsetMax = new Vector2(-35, -20);

        TMP_Text text = message.GetComponent<TMP_Text>();
        text.text = "İnternet bağlantınızı kontrol edin.";
        text.fontSize = 31;
        text.fontStyle = FontStyles.Bold;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
    }

    private IEnumerator RefreshBadgeLoop()
    {
        // A single WaitForSeconds is reused. The 10 seconds count from when a fetch finishes, so a
        // slow request pushes back the next poll.
        WaitForSeconds wait = new WaitForSeconds(BadgeRefreshIntervalSeconds);

        while (true)
        {
            yield return LoadGroupsBadge();
            yield return wait;
        }
    }

    private void OnDestroy()
    {
        if (badgeRefreshRoutine != null)
            StopCoroutine(badgeRefreshRoutine);

        if (subscribedServerConnection != null)
        {
            // Unsubscribing stops the connection object from calling back into this destroyed
            // menu. The cancel call is fire-and-forget and is not awaited.
            subscribedServerConnection.RandomMatchmakingStateChanged -= OnRandomMatchmakingStateChanged;
            if (subscribedServerConnection.IsRandomMatchmaking)
                subscribedServerConnection.CancelRandomMatchmakingAsync();
        }
    }

    private void CreateRandomOpponentButton()
    {
        GameObject createGroupButton = GameObject.Find("CreateGroupButton");
        if (createGroupButton == null)
        {
            Debug.LogError("Rastgele Rakip Bul düğmesi oluşturulamadı: CreateGroupButton bulunamadı.");
            return;
        }

        GameObject buttonObject = Instantiate(createGroupButton, createGroupButton.transform.parent, false);
        buttonObject.name = "RandomOpponentButton";
        // Sibling index 0 puts the random button first, and the computer button is later placed at
        // index 1, just after it.
        buttonObject.transform.SetSiblingIndex(0);

        randomOpponentButton = buttonObject.GetComponent<Button>();
        randomOpponentButtonText = buttonObject.GetComponentInChildren<TMP_Text>(true);
        if (randomOpponentButton == null || randomOpponentButtonText == null)
        {
            Debug.LogError("Rastgele Rakip Bul düğmesinin Button veya TMP_Text bileşeni yok.");
            Destroy(buttonObject);
            return;
        }

        // Replacing the cloned event removes CreateGroupButton's original click handler.
        randomOpponentButton.onClick = new Button.ButtonClickedEvent();
        randomOpponentButton.onClick.AddListener(ToggleRandomMatchmaking);
        randomOpponentButtonText.text = "RASTGELE RAKİP BUL";
    }

    private void CreateComputerOpponentButton()
    {
        GameObject groupButton = GameObject.Find("CreateGroupButton");
        // The name check keeps a second computer button from being added if this runs again.
        if (groupButton == null || GameObject.Find("ComputerOpponentButton") != null)
            return;

        GameObject button = Instantiate(groupButton, groupButton.transform.parent, false);
        button.name = "ComputerOpponentButton";
        button.transform.SetSiblingIndex(1);
        Button buttonComponent = button.GetComponent<Button>();
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (buttonComponent == null || label == null)
        {
            Destroy(button);
            return;
        }

        buttonComponent.onClick = new Button.ButtonClickedEvent();
        buttonComponent.onClick.AddListener(PlayAgainstComputer);
        label.text = "BİLGİSAYARA KARŞI OYNA";
        label.enableAutoSizing = true;
        // Setting the maximum to the current size means auto-sizing only shrinks the label, down
        // to 14, so the long single-line text fits the cloned button.
        label.fontSizeMax = label.fontSize;
        label.fontSizeMin = 14f;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.margin = new Vector4(10f, 0f, 10f, 0f);
    }

    private void PlayAgainstComputer()
    {
        // A running random search is cancelled, without awaiting, so the player isn't matched
        // while starting a bot game.
        if (ServerConnection.Instance != null && ServerConnection.Instance.IsRandomMatchmaking)
            ServerConnection.Instance.CancelRandomMatchmakingAsync();

        TavlaBotContext.Begin();
        SceneManager.LoadScene("BackgammonGame");
    }

    private void CreateBackToGameSelectionButton()
    {
        if (GameObject.Find("BackToGameSelectionButton") != null)
            return;

        GameObject settingsButton = GameObject.Find("SettingsButton");
        if (settingsButton == null)
        {
            Debug.LogError("Oyun seçimine dönüş düğmesi oluşturulamadı: SettingsButton bulunamadı.");
            return;
        }

        GameObject backButton = Instantiate(settingsButton, settingsButton.transform.parent, false);
        backButton.name = "BackToGameSelectionButton";
        backButton.transform.SetAsLastSibling();

        Button button = backButton.GetComponent<Button>();
        TMP_Text label = backButton.GetComponentInChildren<TMP_Text>(true);
        if (button == null || label == null)
        {
            Debug.LogError("Oyun seçimine dönüş düğmesinin bileşenleri eksik.");
            Destroy(backButton);
            return;
        }

        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(BackToGameSelection);
        label.text = "ANA MENÜ";

        // After the extra button is added, spacing is reduced to 15, and the loop gives each
        // direct child a height of 85.
        VerticalLayoutGroup layout = backButton.transform.parent.GetComponent<VerticalLayoutGroup>();
        if (layout != null)
            layout.spacing = 15f;

        // Give every direct child of the menu the same height after adding the extra button.
        foreach (RectTransform child in backButton.transform.parent.GetComponentsInChildren<RectTransform>(true))
        {
            // GetComponentsInChildren returns every descendant and the parent itself; keeping only
            // transforms whose parent is the menu container leaves just its direct children.
            if (child.parent != backButton.transform.parent)
                continue;

            child.sizeDelta = new Vector2(child.sizeDelta.x, 85f);
        }
    }

    private IEnumerator BindRandomMatchmakingConnection()
    {
        // The loop polls each frame until the singleton exists. The label is then synced
        // immediately, so a search already running shows the searching text.
        while (ServerConnection.Instance == null)
            yield return null;

        subscribedServerConnection = ServerConnection.Instance;
        subscribedServerConnection.RandomMatchmakingStateChanged += OnRandomMatchmakingStateChanged;
        OnRandomMatchmakingStateChanged(
            subscribedServerConnection.IsRandomMatchmaking,
            subscribedServerConnection.IsRandomMatchmaking ? "RAKİP ARANIYOR...\nİPTAL" : "RASTGELE RAKİP BUL");
    }

    private async void ToggleRandomMatchmaking()
    {
        if (ServerConnection.Instance == null)
        {
            // No connection yet: the message is not one of the two kept labels, so it reverts to
            // the idle text after 2.5 seconds.
            OnRandomMatchmakingStateChanged(false, "SUNUCUYA BAĞLANILIYOR...");
            return;
        }

        if (ServerConnection.Instance.IsRandomMatchmaking)
            await ServerConnection.Instance.CancelRandomMatchmakingAsync();
        else
            await ServerConnection.Instance.StartRandomMatchmakingAsync();
    }

    private void OnRandomMatchmakingStateChanged(bool searching, string message)
    {
        if (randomOpponentButtonText == null)
            return;

        // Stopping a pending restore keeps an older timer from overwriting a newer message.
        if (randomButtonMessageRoutine != null)
        {
            StopCoroutine(randomButtonMessageRoutine);
            randomButtonMessageRoutine = null;
        }

        // While searching, the incoming message is ignored and a fixed searching/cancel label is
        // shown.
        randomOpponentButtonText.text = searching ? "RAKİP ARANIYOR...\nİPTAL" : message;
        // Transient messages such as errors revert after 2.5 seconds, while the idle label and the
        // match-found label stay until the next state change.
        if (!searching && message != "RASTGELE RAKİP BUL" && message != "EŞLEŞME BULUNDU")
            randomButtonMessageRoutine = StartCoroutine(RestoreRandomButtonLabel());
    }

    private IEnumerator RestoreRandomButtonLabel()
    {
        yield return new WaitForSeconds(2.5f);
        // The idle label is restored only if no search has started in the meantime.
        if (randomOpponentButtonText != null && (ServerConnection.Instance == null || !ServerConnection.Instance.IsRandomMatchmaking))
            randomOpponentButtonText.text = "RASTGELE RAKİP BUL";
        randomButtonMessageRoutine = null;
    }

    private IEnumerator LoadGroupsBadge()
    {
        // The id is re-validated on every poll, so an id cleared elsewhere stops requests and only
        // logs a warning.
        if (!Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out Guid _))
        {
            Debug.LogWarning("MyGroups bildirimi alınamadı: PlayerId yok.");
            yield break;
        }

        // A valid GUID contains only hex digits and hyphens, so it can be appended to the query
        // without escaping.
        string url =
            ServerConfig.BaseUrl +
            "/api/groups/my?playerId=" +
            PlayerPrefs.GetString("PlayerId", "");

        using UnityWebRequest request = UnityWebRequest.Get(url);
        ServerConfig.AddSession(request);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("MyGroups bildirimi alınamadı: " + request.error);
            yield break;
        }

        GroupListResponse response =
            JsonUtility.FromJson<GroupListResponse>(request.downloadHandler.text);

        if (response == null)
            yield break;

        // The response's totalNotificationCount becomes both the in-menu badge and the app icon
        // badge.
        UpdateGroupsBadge(response.totalNotificationCount);
    }

    public void OpenMyGroups()
    {
        // The game context is set before the registration check, so it is updated even when a
        // guest is stopped there.
        GroupNavigationContext.OpenForGame();
        // A true result means the guest check handled the request, and the scene is not loaded.
        if (GuestAccount.RequireRegisteredAccount("MyGroups")) return;
        SceneManager.LoadScene("MyGroups");
    }

    public void CreateGroup()
    {
        if (GuestAccount.RequireRegisteredAccount("CreateGroup")) return;
        SceneManager.LoadScene("CreateGroup");
    }

    public void OpenSettings()
    {
        SettingsNavigationContext.Open();
    }

    public void BackToGameSelection()
    {
        SceneManager.LoadScene("GameSelection");
    }

    public void UpdateGroupsBadge(int count)
    {
        // The app icon badge is updated even when the badge UI references are unassigned.
        PushNotificationManager.SetApplicationBadgeCount(count);

        if (groupsBadgeObject == null || groupsBadgeText == null)
            return;

        // Zero or negative counts hide the badge object, while its text is still set to the
        // number.
        groupsBadgeObject.SetActive(count > 0);
        groupsBadgeText.text = count.ToString();
    }

}
