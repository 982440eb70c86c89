/*
 * Adds account switching, account deletion and an ad-privacy entry to buttons already in the
 * Settings screen, and builds one reusable modal dialog in code to drive them. Start finds and
 * lays out the buttons, then builds the dialog, hidden. A button opens the dialog, which sets its
 * text and rebinds the single primary button to the next step. Deletion takes two steps: request a
 * code, then confirm it. Server calls run as PlayerApi coroutines that report back through
 * callbacks. The busy and codeSent flags are shared across these steps so that steps can't overlap
 * or be skipped. Both switching and deletion end by clearing PlayerPrefs and loading the SignUp
 * scene.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Wires account management and legal actions on the existing Settings screen.
/// </summary>
public sealed class SettingsAccountController : MonoBehaviour
{
    /// <summary>
    /// Set once in Start by EnsurePlayerApi, so every request method can use it without a null
    /// check.
    /// </summary>
    private PlayerApi playerApi;
    /// <summary>
    /// Stays null when no Canvas exists, and both Open*Dialog methods then do nothing.
    /// </summary>
    private GameObject dialog;
    private TMP_Text titleText;
    private TMP_Text messageText;
    private TMP_Text statusText;
    private TMP_InputField codeInput;
    /// <summary>
    /// Shared by both flows. Each flow removes its listeners before adding its own handler, so only
    /// one step is ever bound to it.
    /// </summary>
    private Button primaryButton;
    /// <summary>
    /// Becomes true only after a code request succeeds. It is reset each time a dialog opens, so
    /// ConfirmDeletion can't run on a stale request.
    /// </summary>
    private bool codeSent;
    /// <summary>
    /// Set through SetBusy while a request is in flight. It blocks new requests and blocks
    /// CloseDialog, because the cancel button itself stays interactable.
    /// </summary>
    private bool busy;

    private void Start()
    {
        EnsurePlayerApi();
        // Layout depends on whether privacy options are required, so the buttons are laid out
        // again whenever that status changes. OnDestroy removes this handler.
        GoogleTestBannerController.PrivacyOptionsStatusChanged += ConfigureButtons;
        GoogleTestBannerController.EnsureConsentFlowStarted();
        // Runs before BuildDialog. The button handlers check for a null dialog, so a click before
        // it exists is harmless.
        ConfigureButtons();
        BuildDialog();
    }

    private void OnDestroy()
    {
        GoogleTestBannerController.PrivacyOptionsStatusChanged -= ConfigureButtons;
    }

    private void EnsurePlayerApi()
    {
        // Reuses the existing instance when one exists. Otherwise a new GameObject is created to
        // host a PlayerApi component.
        playerApi = PlayerApi.Instance;
        if (playerApi != null)
        {
            return;
        }

        var apiObject = new GameObject("SettingsPlayerApi");
        playerApi = apiObject.AddComponent<PlayerApi>();
    }

    /// <summary>
    /// Can run many times through the status event. Existing buttons are found again and their
    /// listeners cleared, so repeated runs neither duplicate the switch button nor stack handlers.
    /// </summary>
    private void ConfigureButtons()
    {
        // GameObject.Find returns only active objects, so a hidden button comes back null.
        // SetButtonRect and SetButtonLabel then skip it, and only a missing delete button stops
        // the layout.
        Button privacy = FindButton("PrivacyButton");
        Button support = FindButton("SupportButton");
        Button delete = FindButton("DeleteAccountButton");
        if (delete == null)
        {
            Debug.LogError("Settings düğmesi bulunamadı: DeleteAccountButton");
            return;
        }

        SetButtonRect(privacy, new Vector2(-220f, -210f));
        SetButtonRect(support, new Vector2(220f, -210f));
        // Default layout: privacy and support in a row at y -210, and switch and delete below at y
        // -350, with x at ±220.
        SetButtonRect(delete, new Vector2(220f, -350f));
        SetButtonLabel(delete, "HESABI SİL");
        delete.onClick.RemoveAllListeners();
        delete.onClick.AddListener(OpenDeleteDialog);

        Transform parent = delete.transform.parent;
        Button switchButton = parent.Find("SwitchAccountButton")?.GetComponent<Button>();
        if (switchButton == null)
        {
            // The switch button is cloned from the delete button as a template, so it shares the
            // same look and parent.
            switchButton = Instantiate(delete, parent);
            switchButton.name = "SwitchAccountButton";
        }

        SetButtonRect(switchButton, new Vector2(-220f, -350f));
        SetButtonLabel(switchButton, "HESAP DEĞİŞTİR");
        switchButton.onClick.RemoveAllListeners();
        switchButton.onClick.AddListener(OpenSwitchDialog);
        ConfigureAdPrivacyButton(parent, privacy, support, delete, switchButton);
    }

    private static void ConfigureAdPrivacyButton(
        Transform parent,
        Button privacy,
        Button support,
        Button delete,
        Button switchButton)
    {
        // Transform.Find also finds inactive children, so a button hidden earlier is found and
        // reused rather than cloned again.
        Transform existing = parent.Find("AdPrivacyButton");
        Button adPrivacy = existing != null ? existing.GetComponent<Button>() : null;
        // When options aren't required, an existing ad-privacy button is hidden and the default
        // layout from ConfigureButtons stays in place.
        if (!GoogleTestBannerController.PrivacyOptionsRequired)
        {
            if (adPrivacy != null)
            {
                adPrivacy.gameObject.SetActive(false);
            }

            return;
        }

        // Moves both rows up, to y -170 and y -300, to make room for the centered ad-privacy
        // button at y -410.
        SetButtonRect(privacy, new Vector2(-220f, -170f));
        SetButtonRect(support, new Vector2(220f, -170f));
        SetButtonRect(switchButton, new Vector2(-220f, -300f));
        SetButtonRect(delete, new Vector2(220f, -300f));

        if (adPrivacy == null && privacy != null)
        {
            // Cloned from the privacy button when one was found. Without that template, the error
            // below is logged and the button is left out.
            adPrivacy = Instantiate(privacy, parent);
            adPrivacy.name = "AdPrivacyButton";
        }

        if (adPrivacy == null)
        {
            Debug.LogError("Reklam gizlilik düğmesi için şablon bulunamadı.");
            return;
        }

        adPrivacy.gameObject.SetActive(true);
        SetButtonRect(adPrivacy, new Vector2(0f, -410f));
        // Set after SetButtonRect on purpose: it overrides that method's 136 height with 160.
        adPrivacy.GetComponent<RectTransform>().sizeDelta = new Vector2(280f, 160f);
        SetButtonLabel(adPrivacy, "REKLAM GİZLİLİĞİ");
        adPrivacy.onClick.RemoveAllListeners();
        adPrivacy.onClick.AddListener(GoogleTestBannerController.ShowPrivacyOptions);
    }

    private void BuildDialog()
    {
        // Uses the first Canvas found. The dialog becomes a child of it, so it renders in that
        // canvas's space.
        Canvas canvas = FindFirstObjectByType<Canvas>();
        if (canvas == null)
        {
            Debug.LogError("Hesap penceresi için Canvas bulunamadı.");
            return;
        }

        // Anchors at 0 and 1 with zero offsets stretch the dark overlay over the whole canvas.
        // Because it is an Image, it also catches clicks meant for the settings buttons behind it.
        dialog = CreateImageObject("AccountActionDialog", canvas.transform, new Color(0f, 0f, 0f, 0.82f));
        RectTransform dialogRect = dialog.GetComponent<RectTransform>();
        dialogRect.anchorMin = Vector2.zero;
        dialogRect.anchorMax = Vector2.one;
        dialogRect.offsetMin = Vector2.zero;
        dialogRect.offsetMax = Vector2.zero;

        GameObject panel = CreateImageObject("Panel", dialog.transform, new Color(0.035f, 0.19f, 0.19f, 1f));
        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(820f, 560f);
        Outline panelOutline = panel.AddComponent<Outline>();
        panelOutline.effectColor = new Color(0.68f, 0.37f, 0.17f, 1f);
        panelOutline.effectDistance = new Vector2(5f, -5f);

        titleText = CreateText("Title", panel.transform, new Vector2(0f, 205f), new Vector2(720f, 70f), 38f, FontStyles.Bold);
        messageText = CreateText("Message", panel.transform, new Vector2(0f, 92f), new Vector2(700f, 150f), 26f, FontStyles.Normal);
        // Auto-sizing between 18 and 26 lets the longer deletion message fit the fixed 700×150
        // box.
        messageText.enableAutoSizing = true;
        messageText.fontSizeMin = 18f;
        messageText.fontSizeMax = 26f;

        statusText = CreateText("Status", panel.transform, new Vector2(0f, -32f), new Vector2(690f, 55f), 22f, FontStyles.Normal);
        statusText.color = new Color(1f, 0.84f, 0.5f);

        codeInput = CreateCodeInput(panel.transform);

        primaryButton = CreateDialogButton("PrimaryButton", panel.transform, new Vector2(-190f, -205f));
        Button cancel = CreateDialogButton("CancelButton", panel.transform, new Vector2(190f, -205f));
        SetButtonLabel(cancel, "İPTAL");
        // Only the cancel button gets a fixed listener. The primary button is rebound each time a
        // dialog opens.
        cancel.onClick.AddListener(CloseDialog);

        // Built hidden. ShowDialog makes it visible.
        dialog.SetActive(false);
    }

    private void OpenSwitchDialog()
    {
        if (dialog == null)
        {
            return;
        }

        codeSent = false;
        titleText.text = "HESAP DEĞİŞTİR";
        messageText.text = "Bu cihazdaki mevcut oturum kapatılacak. Diğer cihazlardaki oturumlarınız ve oyun ayarlarınız etkilenmeyecek.";
        // Clears any status left from an earlier attempt, because the dialog objects are reused.
        statusText.text = string.Empty;
        codeInput.gameObject.SetActive(false);
        SetButtonLabel(primaryButton, "DEVAM ET");
        primaryButton.onClick.RemoveAllListeners();
        primaryButton.onClick.AddListener(SwitchAccount);
        ShowDialog();
    }

    private void OpenDeleteDialog()
    {
        if (dialog == null)
        {
            return;
        }

        codeSent = false;
        // When no email is stored, the message leaves out the address line. The code request
        // itself doesn't read this value.
        string email = PlayerPrefs.GetString("PlayerEmail", string.Empty);
        titleText.text = "HESABI KALICI OLARAK SİL";
        messageText.text = string.IsNullOrWhiteSpace(email)
            ? "Hesabınız ve ona bağlı kişisel bilgiler kalıcı olarak silinecek. Sahibi olduğunuz gruplar başka bir üyeye devredilecek; üyesi olmayan gruplar silinecektir. Bu işlem geri alınamaz."
            : "Doğrulama kodu " + email + " adresine gönderilecek. Hesabınız ve kişisel bilgileriniz kalıcı olarak silinecek. Sahibi olduğunuz gruplar başka bir üyeye devredilecek; üyesi olmayan gruplar silinecektir. Bu işlem geri alınamaz.";
        statusText.text = string.Empty;
        codeInput.text = string.Empty;
        codeInput.gameObject.SetActive(false);
        SetButtonLabel(primaryButton, "KOD GÖNDER");
        primaryButton.onClick.RemoveAllListeners();
        primaryButton.onClick.AddListener(RequestDeletionCode);
        ShowDialog();
    }

    private void ShowDialog()
    {
        // Moves the overlay to the end of its sibling list so it draws above any UI added to the
        // canvas after BuildDialog.
        dialog.transform.SetAsLastSibling();
        dialog.SetActive(true);
    }

    private void CloseDialog()
    {
        // While a request is running, cancel does nothing, so a callback can't update a hidden
        // dialog.
        if (!busy && dialog != null)
        {
            dialog.SetActive(false);
        }
    }

    private void SwitchAccount()
    {
        if (busy)
        {
            return;
        }

        string playerId = PlayerPrefs.GetString("PlayerId", string.Empty);
        string token = PlayerPrefs.GetString("AccountSessionToken", string.Empty);
        // Busy is never reset on this path, because every outcome ends in a scene load.
        SetBusy(true, "Oturum kapatılıyor...");

        // With no stored session there is nothing to log out on the server, so only local data is
        // cleared, and no warning is logged.
        if (string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(token))
        {
            CompleteLocalAccountSwitch(false);
            return;
        }

        StartCoroutine(playerApi.Logout(playerId, token, (success, message, response) =>
        {
            // The device is signed out locally even when the server logout fails. Failure only
            // adds a warning.
            CompleteLocalAccountSwitch(!success);
        }));
    }

    private void RequestDeletionCode()
    {
        if (busy || !TryGetCredentials(out string playerId, out string token))
        {
            return;
        }

        SetBusy(true, "Doğrulama kodu gönderiliyor...");
        StartCoroutine(playerApi.RequestAccountDeletion(playerId, token, (success, message, response) =>
        {
            // On failure the server message is shown. A null message becomes empty text in
            // SetBusy.
            SetBusy(false, success
                ? "Kod e-posta adresinize gönderildi."
                : message);
            if (!success)
            {
                return;
            }

            // Turns the dialog into its second step: the code field appears and the primary button
            // now confirms the deletion.
            codeSent = true;
            codeInput.gameObject.SetActive(true);
            codeInput.ActivateInputField();
            SetButtonLabel(primaryButton, "HESABI SİL");
            primaryButton.onClick.RemoveAllListeners();
            primaryButton.onClick.AddListener(ConfirmDeletion);
        }));
    }

    private void ConfirmDeletion()
    {
        if (busy || !codeSent)
        {
            return;
        }

        // The code is trimmed before the length check. For example, " 123456 " becomes six
        // characters and passes, while "12345" shows a prompt and sends nothing.
        string code = codeInput.text.Trim();
        if (code.Length != 6)
        {
            statusText.text = "E-postanıza gelen 6 haneli kodu yazın.";
            return;
        }

        if (!TryGetCredentials(out string playerId, out string token))
        {
            return;
        }

        SetBusy(true, "Hesap kalıcı olarak siliniyor...");
        StartCoroutine(playerApi.ConfirmAccountDeletion(playerId, token, code, (success, message, response) =>
        {
            if (!success)
            {
                SetBusy(false, message);
                return;
            }

            // Unlike an account switch, success wipes every PlayerPrefs key, not only the account
            // keys.
            CloseOnlineConnection();
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
            SceneManager.LoadScene("SignUp");
        }));
    }

    /// <summary>
    /// Reads the stored id and session token. If either is blank it shows a re-login prompt and
    /// returns false, so the caller stops before setting busy.
    /// </summary>
    private bool TryGetCredentials(out string playerId, out string token)
    {
        playerId = PlayerPrefs.GetString("PlayerId", string.Empty);
        token = PlayerPrefs.GetString("AccountSessionToken", string.Empty);
        if (!string.IsNullOrWhiteSpace(playerId) && !string.IsNullOrWhiteSpace(token))
        {
            return true;
        }

        statusText.text = "Aktif hesap oturumu bulunamadı. Lütfen yeniden giriş yapın.";
        return false;
    }

    /// <summary>
    /// Disconnects before clearing data and loading SignUp, so the new scene starts without the old
    /// connection or session.
    /// </summary>
    private void CompleteLocalAccountSwitch(bool serverLogoutFailed)
    {
        CloseOnlineConnection();
        ClearLocalAccountData();
        if (serverLogoutFailed)
        {
            Debug.LogWarning("Sunucu oturumu kapatılamadı; bu cihazdaki oturum yine de temizlendi.");
        }

        SceneManager.LoadScene("SignUp");
    }

    /// <summary>
    /// Removes only the listed account, match and group keys, and PlayerPrefs keys not on the list
    /// remain. Save writes the deletions at once rather than waiting until the app exits.
    /// </summary>
    private static void ClearLocalAccountData()
    {
        string[] keys =
        {
            "PlayerId", "PlayerEmail", "PlayerDisplayName",
            "AccountSessionToken", "AccountSessionExpiresAt",
            "CurrentMatchId", "WhitePlayerId", "BlackPlayerId",
            "IsSpectator", "IsRandomMatch", "MyOnlineColor",
            "MatchPlayerA", "MatchPlayerB",
            "SelectedGroupId", "SelectedGroupName"
        };

        foreach (string key in keys)
        {
            PlayerPrefs.DeleteKey(key);
        }

        PlayerPrefs.Save();
    }

    private static void CloseOnlineConnection()
    {
        // Destroys the whole GameObject that holds the connection singleton, not just the
        // component.
        if (ServerConnection.Instance != null)
        {
            Destroy(ServerConnection.Instance.gameObject);
        }
    }

    /// <summary>
    /// Disables the primary button while busy. The null checks let it run even when BuildDialog
    /// exited early.
    /// </summary>
    private void SetBusy(bool value, string status)
    {
        busy = value;
        if (primaryButton != null)
        {
            primaryButton.interactable = !value;
        }

        if (statusText != null)
        {
            statusText.text = status ?? string.Empty;
        }
    }

    private static Button FindButton(string name)
    {
        return GameObject.Find(name)?.GetComponent<Button>();
    }

    private static void SetButtonRect(Button button, Vector2 position)
    {
        if (button == null)
        {
            return;
        }

        RectTransform rect = button.GetComponent<RectTransform>();
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(280f, 136f);
    }

    private static void SetButtonLabel(Button button, string label)
    {
        // The true argument also searches inactive children, so a hidden label is still found.
        TMP_Text text = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
        if (text == null)
        {
            return;
        }

        text.text = label;
        // Turns off auto-sizing and fixes the size at 26, so every relabeled button matches,
        // whatever the template's original text settings were.
        text.enableAutoSizing = false;
        text.fontSize = 26f;
        text.fontSizeMin = 26f;
        text.fontSizeMax = 26f;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.Center;
    }

    private static GameObject CreateImageObject(string name, Transform parent, Color color)
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        // Passing false keeps local position and scale instead of preserving the world position,
        // so sizes apply in the parent canvas's units.
        obj.transform.SetParent(parent, false);
        RectTransform rect = obj.GetComponent<RectTransform>();
        // Anchors at the parent's center, so anchoredPosition values below act as offsets from
        // that center.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        obj.GetComponent<Image>().color = color;
        return obj;
    }

    private static TMP_Text CreateText(string name, Transform parent, Vector2 position, Vector2 size, float fontSize, FontStyles style)
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        obj.transform.SetParent(parent, false);
        RectTransform rect = obj.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        TMP_Text text = obj.GetComponent<TMP_Text>();
        text.fontSize = fontSize;
        text.fontStyle = style;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.Normal;
        return text;
    }

    private static Button CreateDialogButton(string name, Transform parent, Vector2 position)
    {
        GameObject obj = CreateImageObject(name, parent, new Color(0.05f, 0.32f, 0.31f, 1f));
        RectTransform rect = obj.GetComponent<RectTransform>();
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(300f, 72f);
        Button button = obj.AddComponent<Button>();
        // The label is created as a child that fills most of the button. SetButtonLabel later
        // finds it and replaces its text and size settings.
        TMP_Text label = CreateText("Text", obj.transform, Vector2.zero, new Vector2(280f, 64f), 27f, FontStyles.Bold);
        label.enableAutoSizing = true;
        label.fontSizeMin = 18f;
        label.fontSizeMax = 27f;
        return button;
    }

    private static TMP_InputField CreateCodeInput(Transform parent)
    {
        GameObject obj = CreateImageObject("DeletionCodeInput", parent, Color.white);
        RectTransform rect = obj.GetComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(0f, -92f);
        rect.sizeDelta = new Vector2(420f, 72f);

        // The text and placeholder components must exist before the input field is added, so they
        // can be assigned to it right away.
        TMP_Text textUI = CreateText("Text", obj.transform, Vector2.zero, new Vector2(380f, 62f), 30f, FontStyles.Bold);
        textUI.color = new Color(0.06f, 0.12f, 0.12f, 1f);
        TMP_Text placeholder = CreateText("Placeholder", obj.transform, Vector2.zero, new Vector2(380f, 62f), 24f, FontStyles.Normal);
        placeholder.text = "6 HANELİ KOD";
        placeholder.color = new Color(0.25f, 0.25f, 0.25f, 0.55f);

        TMP_InputField input = obj.AddComponent<TMP_InputField>();
        input.textComponent = textUI;
        input.placeholder = placeholder;
        // The six-character limit and integer content type bound what ConfirmDeletion's length
        // check has to reject.
        input.contentType = TMP_InputField.ContentType.IntegerNumber;
        input.characterLimit = 6;
        return input;
    }
}
