/*
 * Builds and drives a group members panel: each host object gets one component, and Start creates
 * an open button and a hidden overlay under the parent canvas. The overlay holds a title, an
 * invite button, a close button, a removal dialog and a scrolling list of rows. Opening it loads
 * the member panel from GroupApi using the group and player ids in PlayerPrefs, then reloads every
 * five seconds while it stays visible. Rows are rebuilt only when a signature of the response
 * changes. Owners also see join requests with accept and reject buttons, and can remove non-owner
 * members through a confirmation dialog.
 */
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class GroupManagementOverlay : MonoBehaviour
{
    /// <summary>
    /// Returns the component already on the host, or adds one, so repeated calls never stack a
    /// second overlay on the same object; a null host gives null.
    /// </summary>
    public static GroupManagementOverlay Attach(Transform host)
    {
        if (host == null) return null;
        var existing = host.GetComponent<GroupManagementOverlay>();
        return existing != null ? existing : host.gameObject.AddComponent<GroupManagementOverlay>();
    }

    private GameObject overlay;
    private Transform rowsContent;
    private TMP_Text titleText;
    /// <summary>
    /// Handle of the polling coroutine. While it is non-null, Open does not start a second one;
    /// Close clears it, and so does the coroutine when its loop ends on its own.
    /// </summary>
    private Coroutine refreshRoutine;
    /// <summary>
    /// Set by Show when it is called before Start has built the overlay; Start then opens the
    /// overlay once it exists.
    /// </summary>
    private bool openWhenReady;
    private GameObject removalConfirmation;
    private TMP_Text removalConfirmationText;
    /// <summary>
    /// The member picked for removal in the dialog; it is null whenever the dialog is hidden.
    /// </summary>
    private GroupMemberDto pendingRemoval;
    /// <summary>
    /// Stops a second RemoveMember request while one is still waiting for its callback.
    /// </summary>
    private bool removalInProgress;
    private Button inviteButton;
    private TMP_Text inviteCaption;
    /// <summary>
    /// Stops a second invite link from being requested while one is still pending.
    /// </summary>
    private bool inviteBusy;
    private const string InviteCaption = "DAVET BAĞLANTISI GÖNDER";

    /// <summary>
    /// Order matters: GroupApi must exist before any load, and Open touches the overlay, so it can
    /// only run after BuildOverlay.
    /// </summary>
    private void Start()
    {
        EnsureGroupApi();
        BuildOpenButton();
        BuildOverlay();
        if (openWhenReady) Open();
    }

    private void OnDestroy()
    {
        if (refreshRoutine != null) StopCoroutine(refreshRoutine);
    }

    /// <summary>
    /// Resets the caption first, because an earlier share may have left a status text on the invite
    /// button.
    /// </summary>
    private void Open()
    {
        SetInviteCaption(InviteCaption);
        overlay.SetActive(true);
        // Moving the overlay to the last sibling draws it above everything else under the canvas.
        overlay.transform.SetAsLastSibling();
        // Clearing the signature makes the next response rebuild the rows, even if the content
        // matches what was shown before the last close.
        lastContentSignature = string.Empty;
        LoadMembers();
        // Open loads at once, so the first poll reload comes five seconds after opening.
        if (refreshRoutine == null) refreshRoutine = StartCoroutine(RefreshWhileOpen());
    }

    public void Show()
    {
        if (overlay == null) { openWhenReady = true; return; }
        Open();
    }

    private void Close()
    {
        HideRemovalConfirmation();
        overlay.SetActive(false);
        if (refreshRoutine != null)
        {
            StopCoroutine(refreshRoutine);
            refreshRoutine = null;
        }
    }

    private IEnumerator RefreshWhileOpen()
    {
        // The same wait object is reused on each pass. The loop stops once the overlay is
        // deactivated or destroyed; it then clears the handle so a later Open can start polling
        // again.
        var wait = new WaitForSeconds(5f);
        while (overlay != null && overlay.activeSelf)
        {
            yield return wait;
            LoadMembers();
        }
        refreshRoutine = null;
    }

    private void LoadMembers()
    {
        // Both stored ids must parse as Guids and GroupApi must exist; otherwise only the title
        // changes and any existing rows stay as they were.
        if (!System.Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out var groupId) ||
            !System.Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out var playerId) ||
            GroupApi.Instance == null)
        {
            SetTitle("GRUP ÜYELERİ • BİLGİ ALINAMADI");
            return;
        }

        StartCoroutine(GroupApi.Instance.GetMemberPanel(groupId, playerId, (response, error) =>
        {
            if (response == null)
            {
                // After a failed load the signature is cleared, so the next successful response
                // redraws the rows even if its content is unchanged. The current rows stay on
                // screen in the meantime.
                lastContentSignature = string.Empty;
                SetTitle("GRUP ÜYELERİ • ŞU ANDA ALINAMADI");
                return;
            }

            // Null arrays are treated as empty, so the signature and the row loops work on a
            // response with no members or requests.
            var requests = response.requests ?? System.Array.Empty<JoinRequestDto>();
            var members = response.members ?? System.Array.Empty<GroupMemberDto>();
            var contentSignature = BuildContentSignature(response.isOwner, members, requests);
            // Identical content skips the rebuild, so a five-second poll that brings nothing new
            // does not destroy and recreate every row.
            if (contentSignature == lastContentSignature) return;
            lastContentSignature = contentSignature;
            // The invite button starts hidden at build time and is shown only when a response
            // marks the viewer as owner.
            if (inviteButton != null) inviteButton.gameObject.SetActive(response.isOwner);

            ClearRows();
            // For example, an owner with 3 pending requests sees the count in the title. A
            // non-owner never sees a count, even if the response carries requests.
            SetTitle(response.isOwner && requests.Length > 0
                ? $"GRUP ÜYELERİ • {requests.Length} BEKLEYEN İSTEK"
                : "GRUP ÜYELERİ");

            // Request rows come first and only for owners; member rows follow for everyone.
            if (response.isOwner)
                foreach (var request in requests) AddRequestRow(request);
            foreach (var member in members) AddMemberRow(member, response.isOwner);
        }));
    }

    private void ShareInviteLink()
    {
        var groupValue = PlayerPrefs.GetString("SelectedGroupId", "");
        // The id must parse as a Guid, but the raw string is what goes to CreateLink. A click
        // while a request is pending does nothing.
        if (inviteBusy || !System.Guid.TryParse(groupValue, out _)) return;
        inviteBusy = true;
        SetInviteCaption("HAZIRLANIYOR...");
        StartCoroutine(GroupInviteLinks.CreateLink(groupValue, false, (link, error) =>
        {
            // The busy flag is cleared before the outcome is checked, so a failure still allows a
            // retry.
            inviteBusy = false;
            if (link == null) { SetInviteCaption("ALINAMADI • YENİDEN DENE"); return; }
            var shared = GroupInviteLinks.Share(GroupInviteLinks.ShareText(link.groupName, link.url));
            // The normal caption comes back when Share returns true; otherwise the caption
            // switches to the other status text.
            SetInviteCaption(shared ? InviteCaption : "PANOYA KOPYALANDI");
        }));
    }

    private void SetInviteCaption(string value)
    {
        if (inviteCaption != null) inviteCaption.text = value;
    }

    /// <summary>
    /// The signature is the owner flag, then the member entries, then the request entries,
    /// separated by '#'. For example, an owner with one member "p1:Name:Owner" and no requests
    /// gives "1#p1:Name:Owner#". Any change of id, name, role, order or owner flag changes the
    /// string.
    /// </summary>
    private static string BuildContentSignature(bool isOwner,
        GroupMemberDto[] members, JoinRequestDto[] requests)
    {
        var memberKey = string.Join("|", members.Select(member =>
            $"{member.playerId}:{member.displayName}:{member.role}"));
        var requestKey = string.Join("|", requests.Select(request =>
            $"{request.requestId}:{request.playerId}:{request.displayName}"));
        return $"{(isOwner ? "1" : "0")}#{memberKey}#{requestKey}";
    }

    private void AddRequestRow(JoinRequestDto request)
    {
        var row = CreateRow(request.displayName + " • KATILMA İSTEĞİ");
        // Both buttons are right-anchored and 135 wide. At offsets -175 and -25 they span -310 to
        // -175 and -160 to -25, leaving a 15 px gap.
        CreateRowButton(row.transform, "KABUL", new Vector2(-175, 0), () => ActOnRequest(request.requestId, true));
        CreateRowButton(row.transform, "REDDET", new Vector2(-25, 0), () => ActOnRequest(request.requestId, false));
    }

    private void AddMemberRow(GroupMemberDto member, bool currentPlayerIsOwner)
    {
        // The role is compared to "Owner" without regard to case. Owner rows get a label suffix
        // and never get a remove button.
        var isOwner = string.Equals(member.role, "Owner", System.StringComparison.OrdinalIgnoreCase);
        var row = CreateRow(isOwner ? member.displayName + " • GRUP SAHİBİ" : member.displayName);
        // A remove button appears only when the viewer is the owner and the row is not. It opens
        // the confirmation dialog rather than removing the member directly.
        if (currentPlayerIsOwner && !isOwner)
            CreateRowButton(row.transform, "ÇIKAR", new Vector2(-25, 0),
                () => ShowRemovalConfirmation(member));
    }

    private void ShowRemovalConfirmation(GroupMemberDto member)
    {
        pendingRemoval = member;
        // The one dialog is reused, and its message is overwritten for each member.
        removalConfirmationText.text = $"{member.displayName} gruptan çıkarılsın mı?";
        removalConfirmation.SetActive(true);
        // The dialog was built before the scroll view, so it has to be moved to the last sibling
        // to draw above the rows.
        removalConfirmation.transform.SetAsLastSibling();
    }

    private void HideRemovalConfirmation()
    {
        // The cancel button and Close both come here, so hiding also drops the pending member and
        // the in-progress flag.
        removalInProgress = false;
        pendingRemoval = null;
        if (removalConfirmation != null) removalConfirmation.SetActive(false);
    }

    private void ConfirmMemberRemoval()
    {
        // Does nothing when a removal is already running, no member is pending, any of the three
        // ids fails to parse as a Guid, or GroupApi is missing.
        if (removalInProgress || pendingRemoval == null ||
            !System.Guid.TryParse(pendingRemoval.playerId, out var targetId) ||
            !System.Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out var groupId) ||
            !System.Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out var currentPlayerId) ||
            GroupApi.Instance == null) return;

        removalInProgress = true;
        removalConfirmationText.text = "Üye gruptan çıkarılıyor...";
        StartCoroutine(GroupApi.Instance.RemoveMember(groupId, currentPlayerId, targetId, (success, message) =>
        {
            // On failure the dialog stays open and shows the returned message, or a fallback if
            // the message is blank. The flag is cleared so the user can try again.
            if (!success)
            {
                removalInProgress = false;
                removalConfirmationText.text = string.IsNullOrWhiteSpace(message)
                    ? "İşlem tamamlanamadı." : message;
                return;
            }
            // On success the dialog closes and the list reloads.
            HideRemovalConfirmation();
            LoadMembers();
        }));
    }

    /// <summary>
    /// The request id comes from the row's data and the owner id from the stored player id. Approve
    /// and reject share one callback: success reloads the list, and failure only changes the title.
    /// </summary>
    private void ActOnRequest(string requestIdText, bool approve)
    {
        if (!System.Guid.TryParse(requestIdText, out var requestId) ||
            !System.Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out var ownerId) ||
            GroupApi.Instance == null) return;
        System.Action<bool, string> done = (success, message) =>
        {
            if (success) LoadMembers();
            else SetTitle("GRUP ÜYELERİ • İŞLEM TAMAMLANAMADI");
        };
        StartCoroutine(approve
            ? GroupApi.Instance.ApproveJoinRequest(requestId, ownerId, done)
            : GroupApi.Instance.RejectJoinRequest(requestId, ownerId, done));
    }

    private void BuildOpenButton()
    {
        // In management mode no open button is made, so the overlay can only be opened through
        // Show.
        if (GroupNavigationContext.IsManagement) return;

        var button = CreateButton("GroupManagementButton", transform, "ÜYELER VE İSTEKLER",
            new Color(0.25f, 0.1f, 0.12f, 0.98f));
        var rect = button.transform as RectTransform;
        // Pins a 350 by 72 button to the top-right corner, inset 30 px on each side.
        rect.anchorMin = rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(1, 1);
        rect.anchoredPosition = new Vector2(-30, -30);
        rect.sizeDelta = new Vector2(350, 72);
        button.onClick.AddListener(Open);
    }

    private void BuildOverlay()
    {
        // The overlay hangs from the nearest parent canvas, not from this object, so it covers the
        // whole canvas. Without a canvas nothing is built and the overlay stays null.
        var canvas = GetComponentInParent<Canvas>();
        if (canvas == null) return;
        overlay = CreateUi("GroupManagementOverlay", canvas.transform, typeof(Image));
        Stretch(overlay.transform as RectTransform);
        overlay.GetComponent<Image>().color = new Color(0, 0, 0, 0.72f);
        var panel = CreateUi("GroupManagementPanel", overlay.transform, typeof(Image));
        var panelRect = panel.transform as RectTransform;
        // The panel fills the middle 76% of the width and 80% of the height.
        panelRect.anchorMin = new Vector2(0.12f, 0.1f);
        panelRect.anchorMax = new Vector2(0.88f, 0.9f);
        panelRect.offsetMin = panelRect.offsetMax = Vector2.zero;
        panel.GetComponent<Image>().color = new Color(0.105f, 0.075f, 0.055f, 0.94f);
        titleText = CreateText(panel.transform, "Title", "GRUP ÜYELERİ", 34);
        var titleRect = titleText.rectTransform;
        // The title, invite and close controls share one horizontal band from 0.88 to 0.98 of the
        // panel height, split left to right.
        titleRect.anchorMin = new Vector2(0.05f, 0.88f);
        titleRect.anchorMax = new Vector2(0.45f, 0.98f);
        titleRect.offsetMin = titleRect.offsetMax = Vector2.zero;
        titleText.alignment = TextAlignmentOptions.Left;
        titleText.enableAutoSizing = true;
        titleText.fontSizeMin = 20;
        titleText.fontSizeMax = 34;
        titleText.textWrappingMode = TextWrappingModes.NoWrap;

        inviteButton = CreateButton("InviteLinkButton", panel.transform, InviteCaption,
            new Color(0.62f, 0.4f, 0.14f, 1));
        var inviteRect = inviteButton.transform as RectTransform;
        inviteRect.anchorMin = new Vector2(0.46f, 0.88f);
        inviteRect.anchorMax = new Vector2(0.765f, 0.98f);
        inviteRect.offsetMin = inviteRect.offsetMax = Vector2.zero;
        // The search includes inactive children, so the caption is found even though the button is
        // deactivated just below.
        inviteCaption = inviteButton.GetComponentInChildren<TMP_Text>(true);
        inviteCaption.enableAutoSizing = true;
        inviteCaption.fontSizeMin = 16;
        inviteCaption.fontSizeMax = 24;
        inviteCaption.textWrappingMode = TextWrappingModes.NoWrap;
        inviteCaption.margin = new Vector4(10, 0, 10, 0);
        inviteButton.onClick.AddListener(ShareInviteLink);
        inviteButton.gameObject.SetActive(false);

        var close = CreateButton("CloseButton", panel.transform, "KAPAT", new Color(0.28f, 0.29f, 0.32f, 1));
        var closeRect = close.transform as RectTransform;
        closeRect.anchorMin = new Vector2(0.78f, 0.88f);
        closeRect.anchorMax = new Vector2(0.95f, 0.98f);
        closeRect.offsetMin = closeRect.offsetMax = Vector2.zero;
        close.onClick.AddListener(Close);

        BuildRemovalConfirmation(panel.transform);

        var scroll = CreateUi("MembersScroll", panel.transform, typeof(Image), typeof(ScrollRect));
        var scrollRect = scroll.transform as RectTransform;
        scrollRect.anchorMin = new Vector2(0.05f, 0.06f);
        scrollRect.anchorMax = new Vector2(0.95f, 0.85f);
        scrollRect.offsetMin = scrollRect.offsetMax = Vector2.zero;
        scroll.GetComponent<Image>().color = new Color(1, 1, 1, 0.04f);
        var viewport = CreateUi("Viewport", scroll.transform, typeof(Image), typeof(Mask));
        Stretch(viewport.transform as RectTransform);
        viewport.GetComponent<Image>().color = Color.white;
        // With the mask graphic hidden, the viewport image still clips the rows but is not drawn
        // itself.
        viewport.GetComponent<Mask>().showMaskGraphic = false;
        var rows = CreateUi("Rows", viewport.transform, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        var rowsRect = rows.transform as RectTransform;
        // The rows are anchored to the top with a top pivot, and the size fitter grows them to
        // their preferred height. The list therefore extends downward and the scroll rect can
        // scroll it once it is taller than the viewport.
        rowsRect.anchorMin = new Vector2(0, 1);
        rowsRect.anchorMax = new Vector2(1, 1);
        rowsRect.pivot = new Vector2(0.5f, 1);
        rowsRect.anchoredPosition = Vector2.zero;
        rowsRect.sizeDelta = Vector2.zero;
        var layout = rows.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 10;
        layout.padding = new RectOffset(12, 12, 12, 12);
        layout.childControlHeight = layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        rows.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        rowsContent = rows.transform;
        var scrollComponent = scroll.GetComponent<ScrollRect>();
        scrollComponent.viewport = viewport.transform as RectTransform;
        scrollComponent.content = rowsRect;
        scrollComponent.horizontal = false;
        scrollComponent.vertical = true;
        // Everything is built while active, then hidden until Open.
        overlay.SetActive(false);
    }

    private void BuildRemovalConfirmation(Transform panel)
    {
        removalConfirmation = CreateUi("RemoveMemberConfirmation", panel, typeof(Image));
        var rect = removalConfirmation.transform as RectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(660, 260);
        removalConfirmation.GetComponent<Image>().color = new Color(0.12f, 0.08f, 0.06f, 0.99f);

        removalConfirmationText = CreateText(removalConfirmation.transform, "Message",
            "Üye gruptan çıkarılsın mı?", 28);
        var textRect = removalConfirmationText.rectTransform;
        textRect.anchorMin = new Vector2(0.08f, 0.5f);
        textRect.anchorMax = new Vector2(0.92f, 0.9f);
        textRect.offsetMin = textRect.offsetMax = Vector2.zero;
        removalConfirmationText.alignment = TextAlignmentOptions.Center;

        var confirm = CreateButton("ConfirmRemoveButton", removalConfirmation.transform,
            "EVET", new Color(0.45f, 0.14f, 0.16f, 1));
        var confirmRect = confirm.transform as RectTransform;
        confirmRect.anchorMin = confirmRect.anchorMax = new Vector2(0.35f, 0.25f);
        confirmRect.sizeDelta = new Vector2(180, 62);
        confirm.onClick.AddListener(ConfirmMemberRemoval);

        var cancel = CreateButton("CancelRemoveButton", removalConfirmation.transform,
            "İPTAL", new Color(0.28f, 0.29f, 0.32f, 1));
        var cancelRect = cancel.transform as RectTransform;
        cancelRect.anchorMin = cancelRect.anchorMax = new Vector2(0.65f, 0.25f);
        cancelRect.sizeDelta = new Vector2(180, 62);
        cancel.onClick.AddListener(HideRemovalConfirmation);

        removalConfirmation.SetActive(false);
    }

    private GameObject CreateRow(string label)
    {
        // Each row is 76 high. Its label takes the left 62%, leaving room on the right for up to
        // two buttons.
        var row = CreateUi("GroupMemberRow", rowsContent, typeof(Image), typeof(LayoutElement));
        row.GetComponent<Image>().color = new Color(0.2f, 0.21f, 0.24f, 1);
        row.GetComponent<LayoutElement>().preferredHeight = 76;
        var text = CreateText(row.transform, "PlayerNameText", label, 26);
        var textRect = text.rectTransform;
        textRect.anchorMin = new Vector2(0, 0);
        textRect.anchorMax = new Vector2(0.62f, 1);
        textRect.offsetMin = new Vector2(20, 0);
        textRect.offsetMax = Vector2.zero;
        text.alignment = TextAlignmentOptions.Left;
        return row;
    }

    private void CreateRowButton(Transform parent, string label, Vector2 position,
        UnityEngine.Events.UnityAction action)
    {
        // The colour is chosen by label text: "KABUL" gets green and every other label gets red.
        var button = CreateButton(label + "Button", parent, label,
            label == "KABUL" ? new Color(0.16f, 0.38f, 0.25f, 1f)
                             : new Color(0.45f, 0.14f, 0.16f, 1f));
        var rect = button.transform as RectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(1, 0.5f);
        rect.pivot = new Vector2(1, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(135, 56);
        button.onClick.AddListener(action);
    }

    private static Button CreateButton(string name, Transform parent, string label, Color color)
    {
        var root = CreateUi(name, parent, typeof(Image), typeof(Button));
        root.GetComponent<Image>().color = color;
        var button = root.GetComponent<Button>();
        var text = CreateText(root.transform, "Text (TMP)", label, 24);
        Stretch(text.rectTransform);
        text.alignment = TextAlignmentOptions.Center;
        return button;
    }

    private static TMP_Text CreateText(Transform parent, string name, string value, float size)
    {
        var text = CreateUi(name, parent, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        UiFont.Apply(text);
        text.text = value;
        text.fontSize = size;
        text.color = new Color(0.94f, 0.91f, 0.82f, 1);
        // The text ignores raycasts, so clicks on a label reach the button beneath it.
        text.raycastTarget = false;
        return text;
    }

    private static GameObject CreateUi(string name, Transform parent, params System.Type[] components)
    {
        // The RectTransform is added at construction. SetParent with false keeps local values
        // instead of the world position.
        var go = new GameObject(name, new System.Type[] { typeof(RectTransform) });
        foreach (var component in components) go.AddComponent(component);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    private void ClearRows()
    {
        if (rowsContent == null) return;
        // Destroy takes effect at the end of the frame, so the old rows still count as children
        // now. New rows are appended after them and the old ones disappear before the next render.
        for (var index = rowsContent.childCount - 1; index >= 0; index--)
            Destroy(rowsContent.GetChild(index).gameObject);
    }

    private void SetTitle(string value)
    {
        if (titleText != null) titleText.text = value;
    }

    private static void EnsureGroupApi()
    {
        // Creates a new GroupApi object only when no instance exists.
        if (GroupApi.Instance == null) new GameObject("GroupApi").AddComponent<GroupApi>();
    }

    /// <summary>
    /// Signature of the content last drawn; an empty value forces the next response to rebuild the
    /// rows.
    /// </summary>
    private string lastContentSignature = string.Empty;
}
