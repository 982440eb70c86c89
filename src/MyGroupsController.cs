/*
 * Shows the player's groups as a scrolling list that reloads from GroupApi every ten seconds,
 * rebuilding rows from a prefab after each successful reply. Start stops early when
 * GuestAccount.RequireRegisteredAccount returns true; otherwise it sets the title and status
 * label, and in management mode it attaches a GroupManagementOverlay and adds two navigation
 * buttons. Clicking a row saves the chosen group id and name to PlayerPrefs. In management mode
 * that opens the overlay; otherwise it loads the group lobby scene. The loadInProgress flag is
 * shared between the refresh loop and the request callback so that requests never overlap.
 */
using System.Collections;
using BradaRo.King;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MyGroupsController : MonoBehaviour
{
    /// <summary>
    /// The loop loads once right away and then waits, so the first list appears without a
    /// ten-second delay.
    /// </summary>
    private const float RefreshIntervalSeconds = 10f;
    /// <summary>
    /// Static so the sprite is loaded once and shared by every row and every scene instance; it
    /// stays null and is retried on later rows if loading fails.
    /// </summary>
    private static Sprite grayButtonSprite;

    [Header("List")]
    [SerializeField] private Transform contentParent;
    [SerializeField] private GameObject groupRowPrefab;
    private Coroutine refreshRoutine;
    private bool loadInProgress;
    private TMP_Text statusText;
    private GroupManagementOverlay managementOverlay;

    void Start()
    {
        if (GuestAccount.RequireRegisteredAccount(SelectedGameContext.MyGroupsScene)) return;

        TMP_Text title = GameObject.Find("TitleText")?.GetComponent<TMP_Text>();
        if (title != null)
        {
            title.text = GroupNavigationContext.IsManagement ? "GRUP YÖNETİMİ" : "GRUPLARIM";
            if (GroupNavigationContext.IsManagement)
            {
                title.enableAutoSizing = false;
                title.fontSize = 34f;
                title.fontStyle = FontStyles.Bold;
                title.color = new Color(0.96f, 0.90f, 0.76f, 1f);
            }
        }

        statusText = GameObject.Find("StatusText")?.GetComponent<TMP_Text>();
        if (GroupNavigationContext.IsManagement)
        {
            // Without a SafeArea object, the overlay is attached under this component's own
            // transform.
            Transform root = GameObject.Find("SafeArea")?.transform ?? transform;
            managementOverlay = GroupManagementOverlay.Attach(root);
            CreateManagementNavigationButtons();
        }

        refreshRoutine = StartCoroutine(RefreshGroupsLoop());
    }

    private IEnumerator RefreshGroupsLoop()
    {
        // One WaitForSeconds is reused for each iteration rather than allocating a new one each
        // tick.
        var wait = new WaitForSeconds(RefreshIntervalSeconds);
        while (true)
        {
            LoadMyGroups();
            yield return wait;
        }
    }

    void LoadMyGroups()
    {
        // Skips this tick while an earlier request has not returned, so slow replies don't stack
        // up duplicate requests.
        if (loadInProgress) return;

        string playerIdText = PlayerPrefs.GetString("PlayerId", "");
        if (!System.Guid.TryParse(playerIdText, out System.Guid playerId))
        {
            Debug.LogError("PlayerId yok veya hatalı: " + playerIdText);
            return;
        }

        if (GroupApi.Instance == null)
        {
            Debug.LogError("Sahnede GroupApi yok.");
            return;
        }

        loadInProgress = true;
        ShowStatus("Gruplar yükleniyor...");
        StartCoroutine(GroupApi.Instance.GetMyGroups(playerId, response =>
        {
            // The flag is cleared before the null check so that a failed load still lets the next
            // tick try again.
            loadInProgress = false;
            // On failure the old rows are kept and only the status text changes.
            if (response == null || response.groups == null)
            {
                ShowStatus("Gruplar yüklenemedi.");
                return;
            }

            // Destroy takes effect at the end of the frame, so the old rows are still children
            // while the new ones are added in this same callback.
            ClearRows();
            ShowStatus(response.groups.Length == 0 ? "Henüz bir grubunuz yok." : "");

            foreach (GroupDto group in response.groups)
                AddGroupRow(group.id, group.name, group.memberCount, group.notificationCount);
        }));
    }

    private void ShowStatus(string message)
    {
        if (statusText != null) statusText.text = message;
    }

    void OnDestroy()
    {
        if (refreshRoutine != null) StopCoroutine(refreshRoutine);
    }

    void ClearRows()
    {
        if (contentParent == null) return;
        for (int i = contentParent.childCount - 1; i >= 0; i--)
            Destroy(contentParent.GetChild(i).gameObject);
    }

    void AddGroupRow(string groupId, string groupName, int memberCount, int notificationCount)
    {
        GameObject row = Instantiate(groupRowPrefab, contentParent);
        var button = row.GetComponent<Button>();
        // The KingMyGroups scene gets the burgundy theme; every other scene gets the gray
        // game-selection style.
        if (SceneManager.GetActiveScene().name == "KingMyGroups") KingBurgundyTheme.StyleButton(button);
        else StyleGameSelectionGroupRow(button);

        foreach (var text in row.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.name == "GroupNameText") text.text = groupName;
            if (text.name == "MemberCountText") text.text = memberCount + " üye";
            // The badge text's parent object is the visible badge, hidden when the count is zero
            // or negative.
            if (text.name == "ChallengeBadgeText")
            {
                text.text = notificationCount.ToString();
                var badge = text.transform.parent;
                if (badge != null) badge.gameObject.SetActive(notificationCount > 0);
            }
        }

        if (button != null)
        {
            // Clears any listeners carried in from the prefab so a click runs only this row's
            // handler.
            button.onClick.RemoveAllListeners();
            // The lambda captures this row's groupId and groupName, so each row selects its own
            // group.
            button.onClick.AddListener(() =>
            {
                Debug.Log("===== GROUP TIKLANDI =====");
                Debug.Log("groupId = " + groupId);
                Debug.Log("groupName = " + groupName);

                PlayerPrefs.SetString("SelectedGroupId", groupId);
                PlayerPrefs.SetString("SelectedGroupName", groupName);
                // Saved before the scene load so the next scene can read the selection from
                // PlayerPrefs.
                PlayerPrefs.Save();

                if (GroupNavigationContext.IsManagement)
                {
                    managementOverlay?.Show();
                    return;
                }

                Debug.Log("PlayerPrefs SelectedGroupId = " + PlayerPrefs.GetString("SelectedGroupId"));
                SceneManager.LoadScene(SelectedGameContext.GroupLobbyScene);
            });
        }
    }

    public void BackToMainMenu()
    {
        if (GroupNavigationContext.IsManagement) SceneManager.LoadScene("GameSelection");
        else SceneManager.LoadScene(SelectedGameContext.MainMenuScene);
    }

    private void CreateManagementNavigationButtons()
    {
        Button back = GameObject.Find("BackButton")?.GetComponent<Button>();
        // Both extra buttons are clones of BackButton, so without it neither is created.
        if (back == null) return;

        // Both buttons are anchored at the top-left and are 129.6 high; y -350 and -520 are 170
        // apart, leaving a gap of about 40 between them.
        CreateNavigationButton(back, "CreateGroupCommonButton", "GRUP OLUŞTUR",
            new Vector2(170f, -350f), () => SceneManager.LoadScene("CreateGroup"));
        CreateNavigationButton(back, "FindGroupCommonButton", "GRUP BUL",
            new Vector2(170f, -520f), () => SceneManager.LoadScene("FindFriends"));
    }

    private static void CreateNavigationButton(Button template, string name, string caption,
        Vector2 position, UnityEngine.Events.UnityAction action)
    {
        GameObject go = Instantiate(template.gameObject, template.transform.parent, false);
        go.name = name;
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(504f, 129.6f);
        var button = go.GetComponent<Button>();
        // A fresh event replaces the one cloned from the back button, dropping its listeners,
        // including persistent ones, so the clone does not also navigate back.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
        var label = go.GetComponentInChildren<TMP_Text>(true);
        if (label != null) label.text = caption;
    }

    private static void StyleGameSelectionGroupRow(Button button)
    {
        if (button == null) return;
        if (grayButtonSprite == null) grayButtonSprite = LoadGrayButtonSprite();

        // Uses the button's target graphic if it is an Image, otherwise an Image on the same
        // object; with neither, only the label colors change.
        Image image = button.targetGraphic as Image ?? button.GetComponent<Image>();
        if (image != null)
        {
            image.sprite = grayButtonSprite;
            image.type = Image.Type.Simple;
            image.preserveAspect = false;
            image.color = Color.white;
            var outline = image.GetComponent<Outline>();
            if (outline != null) outline.enabled = false;
        }

        foreach (var label in button.GetComponentsInChildren<TMP_Text>(true))
            label.color = Color.white;
    }

    private static Sprite LoadGrayButtonSprite()
    {
        // Tries three ways in order: a single sprite asset, then the first sub-sprite of a sliced
        // asset, then a raw texture wrapped in a full-size sprite with a centered pivot at 100
        // pixels per unit. It returns null if none exists.
        Sprite sprite = Resources.Load<Sprite>("GameSelectionTheme/button_gray");
        if (sprite != null) return sprite;

        Sprite[] sprites = Resources.LoadAll<Sprite>("GameSelectionTheme/button_gray");
        if (sprites != null && sprites.Length > 0) return sprites[0];

        Texture2D texture = Resources.Load<Texture2D>("GameSelectionTheme/button_gray");
        if (texture == null) return null;

        sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                               new Vector2(0.5f, 0.5f), 100f);
        sprite.name = "MyGroupsGrayButton";
        return sprite;
    }
}
