/*
 * Drives the account screen through four modes stored in mode: register, request a login code, and
 * verify a code for either path. Start routes by stored session. An unexpired non-guest session
 * goes straight to GameSelection. A guest session shows registration. Anything else clears stored
 * identity and requests a guest session. SignUp (the primary button) and SecondaryAction act on
 * the current mode, and ShowMode rewires the visible fields, button texts and layout to match it.
 * Awake must build the cloned code field, label and buttons first, because ShowMode and
 * SetSubmitting use them directly.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using System;
using System.Globalization;

public sealed class SignUpController : MonoBehaviour
{
    /// <summary>
    /// Register and LoginEmail collect an email (and a name for Register); the two Verify modes
    /// collect the emailed 6-digit code.
    /// </summary>
    private enum AccountMode { Register, LoginEmail, VerifyRegistration, VerifyLogin }

    [SerializeField] private TMP_InputField emailInput;
    [SerializeField] private TMP_InputField displayNameInput;
    [SerializeField] private TMP_Text messageText;

    private TMP_Text privacyText;
    private TMP_InputField codeInput;
    private GameObject nameLabel;
    private GameObject codeLabel;
    private Button primaryButton;
    private Button secondaryButton;
    private Button mainMenuButton;
    /// <summary>
    /// True while a request is running; SignUp ignores clicks until SetSubmitting(false) clears it.
    /// </summary>
    private bool requestInProgress;
    private AccountMode mode = AccountMode.Register;

    private void Awake()
    {
        // Found by scene object name; if it is absent, no code field or cloned buttons are built.
        primaryButton = GameObject.Find("SignUpButton")?.GetComponent<Button>();
        EnsureMessageText();
        EnsurePrivacyText();
        BuildCodeFieldAndSecondaryButton();
        BuildMainMenuButton();
    }

    private void Start()
    {
        string playerId = PlayerPrefs.GetString("PlayerId", string.Empty);
        string sessionToken = PlayerPrefs.GetString("AccountSessionToken", string.Empty);
        string sessionExpiresAt = PlayerPrefs.GetString("AccountSessionExpiresAt", string.Empty);
        // A session counts only if id and token are non-blank and the stored expiry parses to a
        // time later than now in UTC. RoundtripKind keeps a trailing Z or offset, so
        // ToUniversalTime converts it correctly. An empty expiry fails TryParse and counts as no
        // session.
        bool hasValidSession = !string.IsNullOrWhiteSpace(playerId)
            && !string.IsNullOrWhiteSpace(sessionToken)
            && DateTime.TryParse(sessionExpiresAt, null, DateTimeStyles.RoundtripKind, out DateTime expiresAt)
            && expiresAt.ToUniversalTime() > DateTime.UtcNow;

        if (hasValidSession && !GuestAccount.IsGuest)
        {
            if (ServerConnection.Instance != null)
                ServerConnection.Instance.RegisterConnectedPlayer();
            SceneManager.LoadScene("GameSelection");
            return;
        }

        // A guest with a live session stays on this screen so it can register. It shows the
        // GuestAccount requirement text when there is one, or a default prompt otherwise.
        if (hasValidSession && GuestAccount.IsGuest)
        {
            ShowMode(AccountMode.Register);
            string requirement = GuestAccount.GetRequirementMessage();
            SetMessage(string.IsNullOrWhiteSpace(requirement) ? "Hesabını başka cihazlarda da kullanmak için kayıt ol." : requirement);
            return;
        }

        // Stale keys are removed before the guest request, so a partly stored identity is not
        // reused.
        ClearOldAccountIdentity();
        StartCoroutine(CreateGuestAccount());
    }

    public void SignUp()
    {
        // Clicks are ignored while a request runs or before PlayerApi exists.
        if (requestInProgress || PlayerApi.Instance == null)
            return;

        switch (mode)
        {
            case AccountMode.Register:
                Register();
                break;
            case AccountMode.LoginEmail:
                RequestLoginCode();
                break;
            case AccountMode.VerifyRegistration:
                VerifyCode(false);
                break;
            case AccountMode.VerifyLogin:
                VerifyCode(true);
                break;
        }
    }

    private void Register()
    {
        string displayName = displayNameInput.text.Trim();
        if (!ValidateEmail(Email) || string.IsNullOrWhiteSpace(displayName))
        {
            SetMessage("E-posta adresinizi ve oyuncu adınızı girin.", true);
            return;
        }

        SetSubmitting(true, "Doğrulama kodu gönderiliyor...");
        // Only a guest sends its stored id and token with the registration; otherwise both
        // arguments are empty strings.
        bool claimGuest = GuestAccount.IsGuest;
        StartCoroutine(PlayerApi.Instance.Register(Email, displayName, claimGuest ? PlayerPrefs.GetString("PlayerId", string.Empty) : string.Empty, claimGuest ? PlayerPrefs.GetString("AccountSessionToken", string.Empty) : string.Empty, (success, error, response) =>
        {
            SetSubmitting(false);
            if (!success)
            {
                SetMessage(error, true);
                return;
            }

            // A response that already carries a session skips code entry and goes through the same
            // handler as a verified code. Because mode is still Register here,
            // HandleAuthentication treats it as not registered.
            if (response.HasSession)
            {
                HandleAuthentication(true, string.Empty, response.ToAuthResponse());
                return;
            }

            // The field takes the email returned by the server, and later calls read Email from
            // this field.
            emailInput.text = response.email;
            ShowMode(AccountMode.VerifyRegistration);
            SetCodeInstruction(response.email, false);
        }));
    }

    private void RequestLoginCode()
    {
        if (!ValidateEmail(Email))
        {
            SetMessage("Geçerli bir e-posta adresi girin.", true);
            return;
        }

        SetSubmitting(true, "Giriş kodu gönderiliyor...");
        StartCoroutine(PlayerApi.Instance.RequestLoginCode(Email, (success, error, response) =>
        {
            SetSubmitting(false);
            if (!success)
            {
                SetMessage(error, true);
                return;
            }

            emailInput.text = response.email;
            ShowMode(AccountMode.VerifyLogin);
            SetCodeInstruction(response.email, true);
        }));
    }

    private void VerifyCode(bool login)
    {
        string code = codeInput.text.Trim();
        // Only the length is checked here. The field's integer content type and 6-character limit,
        // set when it is cloned, restrict what can be typed.
        if (code.Length != 6)
        {
            SetMessage("E-postanıza gelen 6 haneli kodu girin.", true);
            return;
        }

        SetSubmitting(true, login ? "Oturum açılıyor..." : "E-posta doğrulanıyor...");
        if (login)
        {
            // Both verify paths report to HandleAuthentication, which reads mode to tell a
            // registration from a login.
            StartCoroutine(PlayerApi.Instance.VerifyLogin(Email, code, HandleAuthentication));
        }
        else
        {
            StartCoroutine(PlayerApi.Instance.VerifyRegistration(Email, code, HandleAuthentication));
        }
    }

    private void HandleAuthentication(bool success, string error, PlayerAuthResponse response)
    {
        // Read at callback time. It is true only after a code was verified in VerifyRegistration
        // mode.
        bool registered = mode == AccountMode.VerifyRegistration;
        SetSubmitting(false);
        if (!success)
        {
            SetMessage(error, true);
            return;
        }

        // These keys are the ones Start reads, so a stored unexpired session skips this screen on
        // the next launch.
        PlayerPrefs.SetString("PlayerId", response.playerId);
        PlayerPrefs.SetString("PlayerEmail", response.email);
        PlayerPrefs.SetString("PlayerDisplayName", response.displayName);
        PlayerPrefs.SetString("AccountSessionToken", response.sessionToken);
        PlayerPrefs.SetString("AccountSessionExpiresAt", response.sessionExpiresAt);
        GuestAccount.CompleteRegistration();
        // Flushes the keys together with the guest state change made just above.
        PlayerPrefs.Save();
        // Registration tracking runs only for a verified registration, never for a login.
        if (registered)
            TikTokAppEventsInitializer.TrackRegistration(response.playerId);
        if (ServerConnection.Instance != null)
            ServerConnection.Instance.RegisterConnectedPlayer();
        PushNotificationManager.Instance?.RegisterCurrentDevice();
        // A return scene recorded by GuestAccount takes priority; a blank one falls back to
        // GameSelection.
        string returnScene = GuestAccount.ConsumeReturnScene();
        SceneManager.LoadScene(string.IsNullOrWhiteSpace(returnScene) ? "GameSelection" : returnScene);
    }

    private void ShowMode(AccountMode newMode)
    {
        mode = newMode;
        bool showName = mode == AccountMode.Register;
        bool showCode = mode == AccountMode.VerifyRegistration || mode == AccountMode.VerifyLogin;

        SetActive(displayNameInput.gameObject, showName);
        SetActive(nameLabel, showName);
        SetActive(codeInput.gameObject, showCode);
        SetActive(codeLabel, showCode);
        // The email is locked while a code is expected, because verify and resend both read Email
        // from this field.
        emailInput.interactable = !showCode;

        switch (mode)
        {
            case AccountMode.Register:
                SetButtonText(primaryButton, "KAYIT OL");
                ConfigureButton(secondaryButton, "ZATEN HESABIM VAR", SecondaryAction);
                break;
            case AccountMode.LoginEmail:
                SetButtonText(primaryButton, "KOD GÖNDER");
                ConfigureButton(secondaryButton, "YENİ HESAP OLUŞTUR", SecondaryAction);
                break;
            default:
                SetButtonText(primaryButton, "KODU DOĞRULA");
                ConfigureButton(secondaryButton,
                    mode == AccountMode.VerifyLogin ? "YENİ HESAP OLUŞTUR" : "KODU TEKRAR GÖNDER",
                    SecondaryAction);
                break;
        }

        // Clears the old message; callers that need text, such as SetCodeInstruction, set it after
        // ShowMode returns.
        SetMessage(string.Empty);
        if (privacyText != null)
            privacyText.gameObject.SetActive(!showCode);

        // Widens the secondary button by mode: 1.30 for Register, 1.40 for LoginEmail and
        // VerifyLogin, 1 for VerifyRegistration. The layout is then reapplied immediately.
        SignUpResponsiveLayout layout = UnityEngine.Object.FindFirstObjectByType<SignUpResponsiveLayout>();
        if (layout != null)
        {
            layout.SetSecondaryButtonWidthMultiplier(mode == AccountMode.Register ? 1.30f : mode == AccountMode.LoginEmail ? 1.40f : mode == AccountMode.VerifyLogin ? 1.40f : 1f);
            layout.ApplyNow();
        }
    }

    /// <summary>
    /// Register and LoginEmail switch to each other. VerifyLogin goes back to Register.
    /// VerifyRegistration stays in its mode and resends the code.
    /// </summary>
    private void SecondaryAction()
    {
        switch (mode)
        {
            case AccountMode.Register:
                ShowMode(AccountMode.LoginEmail);
                break;
            case AccountMode.LoginEmail:
                ShowMode(AccountMode.Register);
                break;
            case AccountMode.VerifyRegistration:
                ResendRegistrationCode();
                break;
            case AccountMode.VerifyLogin:
                ShowMode(AccountMode.Register);
                break;
        }
    }

    /// <summary>
    /// The mode is unchanged. On success the instruction is shown again for the same Email; on
    /// failure the error is shown instead.
    /// </summary>
    private void ResendRegistrationCode()
    {
        SetSubmitting(true, "Yeni kod gönderiliyor...");
        StartCoroutine(PlayerApi.Instance.ResendRegistrationCode(Email, (success, error, response) =>
        {
            SetSubmitting(false);
            if (success)
                SetCodeInstruction(Email, false);
            else
                SetMessage(error, true);
        }));
    }

    private void SetCodeInstruction(string email, bool existingAccount)
    {
        SetMessage(existingAccount
            ? "6 haneli giriş kodunu " + email + " adresine gönderdik. E-postadaki kodu aşağıdaki alana yazın."
            : "6 haneli doğrulama kodunu " + email + " adresine gönderdik. E-postadaki kodu aşağıdaki alana yazın.");
    }

    private void BuildCodeFieldAndSecondaryButton()
    {
        if (emailInput == null || displayNameInput == null || primaryButton == null)
            return;

        Transform panel = displayNameInput.transform.parent;
        nameLabel = GameObject.Find("NameText");

        // Cloning the name input copies its look and parent. It is then cleared and turned into a
        // 6-character integer field.
        codeInput = Instantiate(displayNameInput, panel);
        codeInput.name = "VerificationCodeInput";
        codeInput.text = string.Empty;
        codeInput.contentType = TMP_InputField.ContentType.IntegerNumber;
        codeInput.characterLimit = 6;
        if (codeInput.placeholder is TMP_Text placeholder)
            placeholder.text = "6 haneli kod";

        codeLabel = Instantiate(nameLabel, panel);
        codeLabel.name = "VerificationCodeText";
        TMP_Text label = codeLabel.GetComponent<TMP_Text>();
        if (label != null)
            label.text = "Kod:";

        secondaryButton = Instantiate(primaryButton, panel);
        secondaryButton.name = "AccountSecondaryButton";
        // A fresh event drops any listeners that came with the clone, so the secondary button does
        // not also trigger SignUp. ShowMode attaches its real action.
        secondaryButton.onClick = new Button.ButtonClickedEvent();
        MatchButtonTextStyle(primaryButton, secondaryButton);
    }

    private void BuildMainMenuButton()
    {
        // Guards against building a second menu button.
        if (mainMenuButton != null || primaryButton == null)
            return;

        Transform panel = primaryButton.transform.parent;
        mainMenuButton = Instantiate(primaryButton, panel);
        mainMenuButton.name = "MainMenuButton";
        mainMenuButton.onClick = new Button.ButtonClickedEvent();
        mainMenuButton.onClick.AddListener(OpenMainMenu);
        SetButtonText(mainMenuButton, "ANA MENÜ");

        RectTransform rect = mainMenuButton.GetComponent<RectTransform>();
        // The button is pinned at 79% across and 9% up its parent and shrunk to 48%.
        Vector2 corner = new Vector2(0.79f, 0.09f);
        rect.anchorMin = corner;
        rect.anchorMax = corner;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.localScale = new Vector3(0.48f, 0.48f, 1f);
    }

    private void OpenMainMenu()
    {
        SceneManager.LoadScene("GameSelection");
    }

    private static void ConfigureButton(Button button, string text, UnityEngine.Events.UnityAction action)
    {
        button.gameObject.SetActive(true);
        // Clearing listeners before adding means repeated ShowMode calls leave exactly one runtime
        // listener.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(action);
        SetButtonText(button, text);
    }

    /// <summary>
    /// Copies the font settings from the original button's text, so the cloned secondary button's
    /// text matches it.
    /// </summary>
    private static void MatchButtonTextStyle(Button source, Button target)
    {
        TMP_Text sourceText = source.GetComponentInChildren<TMP_Text>(true);
        TMP_Text targetText = target.GetComponentInChildren<TMP_Text>(true);
        if (sourceText == null || targetText == null)
            return;

        targetText.font = sourceText.font;
        targetText.fontSharedMaterial = sourceText.fontSharedMaterial;
        targetText.fontSize = sourceText.fontSize;
        targetText.enableAutoSizing = sourceText.enableAutoSizing;
        targetText.fontSizeMin = sourceText.fontSizeMin;
        targetText.fontSizeMax = sourceText.fontSizeMax;
        targetText.fontStyle = sourceText.fontStyle;
        targetText.alignment = sourceText.alignment;
    }

    private static void SetButtonText(Button button, string value)
    {
        TMP_Text text = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
        if (text != null)
            text.text = value;
    }

    /// <summary>
    /// This is a loose check: any non-blank text containing "@" and "." passes, including "a@b.".
    /// </summary>
    private static bool ValidateEmail(string email)
    {
        return !string.IsNullOrWhiteSpace(email) && email.Contains("@") && email.Contains(".");
    }

    private string Email => emailInput.text.Trim().ToLowerInvariant();

    private void SetSubmitting(bool submitting, string message = "")
    {
        requestInProgress = submitting;
        primaryButton.interactable = !submitting;
        secondaryButton.interactable = !submitting;
        // An empty or blank message leaves the current text as it is.
        if (!string.IsNullOrWhiteSpace(message))
            SetMessage(message);
    }

    private void SetMessage(string message, bool isError = false)
    {
        EnsureMessageText();
        if (messageText != null)
        {
            messageText.text = message;
            // Errors are tinted a light red; any other message is white.
            messageText.color = isError ? new Color(1f, 0.72f, 0.62f) : Color.white;
        }

        if (isError && !string.IsNullOrWhiteSpace(message))
            Debug.LogWarning("Hesap: " + message);
    }

    /// <summary>
    /// Builds a runtime label only if none was assigned in the inspector. The label goes into a
    /// band near the top of the canvas, spanning 8–76% across and 84–96% up.
    /// </summary>
    private void EnsureMessageText()
    {
        if (messageText != null)
            return;

        // Prefers the canvas that holds the email field and falls back to the first canvas in the
        // scene.
        Canvas canvas = emailInput != null ? emailInput.GetComponentInParent<Canvas>() : UnityEngine.Object.FindFirstObjectByType<Canvas>();
        if (canvas == null)
            return;

        GameObject labelObject = new GameObject("SignUpMessageText", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(canvas.transform, false);

        RectTransform rect = labelObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.08f, 0.84f);
        rect.anchorMax = new Vector2(0.76f, 0.96f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
        UiFont.Apply(label);
        label.fontSize = 56f;
        label.enableAutoSizing = true;
        label.fontSizeMin = 32f;
        label.fontSizeMax = 56f;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.raycastTarget = false;
        messageText = label;
    }

    /// <summary>
    /// Builds a fixed privacy note in a band near the bottom of the canvas; ShowMode hides it while
    /// a code is expected.
    /// </summary>
    private void EnsurePrivacyText()
    {
        if (privacyText != null)
            return;

        Canvas canvas = emailInput != null ? emailInput.GetComponentInParent<Canvas>() : UnityEngine.Object.FindFirstObjectByType<Canvas>();
        if (canvas == null)
            return;

        GameObject textObject = new GameObject("EmailPrivacyText", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(canvas.transform, false);

        RectTransform rect = textObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.08f, 0.03f);
        rect.anchorMax = new Vector2(0.76f, 0.16f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        TextMeshProUGUI label = textObject.GetComponent<TextMeshProUGUI>();
        UiFont.Apply(label);
        label.fontSize = 40f;
        label.enableAutoSizing = true;
        label.fontSizeMin = 28f;
        label.fontSizeMax = 40f;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.raycastTarget = false;
        label.color = new Color(0.88f, 0.92f, 0.9f, 1f);
        label.text = "E-posta adresin yalnızca hesabını başka cihazlarda da kullanabilmen için gerekir.\nKimseyle paylaşılmaz ve reklam göndermek için kullanılmaz.";
        privacyText = label;
    }

    private System.Collections.IEnumerator CreateGuestAccount()
    {
        // Without PlayerApi, no guest session can be made, so only a waiting message is shown.
        if (PlayerApi.Instance == null)
        {
            SetMessage("Oyuna hazırlanılıyor...");
            yield break;
        }

        // The install id is generated once as a 32-digit hex Guid and persisted; later launches
        // reuse it.
        if (string.IsNullOrWhiteSpace(PlayerPrefs.GetString("GuestInstallId", string.Empty)))
        {
            PlayerPrefs.SetString("GuestInstallId", Guid.NewGuid().ToString("N"));
            PlayerPrefs.Save();
        }

        SetMessage("Misafir oyun profili hazırlanıyor...");
        yield return StartCoroutine(PlayerApi.Instance.CreateGuestSession((success, error, response) =>
        {
            if (!success || response == null)
            {
                // On failure the screen falls back to registration, showing the server error or a
                // default message.
                ShowMode(AccountMode.Register);
                SetMessage(string.IsNullOrWhiteSpace(error) ? "Misafir profili oluşturulamadı. Kayıt olarak devam edebilirsin." : error, true);
                return;
            }

            // Stores the session through GuestAccount, then registers with the server connection
            // and leaves for GameSelection.
            GuestAccount.StoreGuestSession(response);
            if (ServerConnection.Instance != null)
                ServerConnection.Instance.RegisterConnectedPlayer();
            SceneManager.LoadScene("GameSelection");
        }));
    }

    private static void SetActive(GameObject target, bool active)
    {
        if (target != null)
            target.SetActive(active);
    }

    /// <summary>
    /// Removes the five keys HandleAuthentication writes and clears the GuestAccount state, then
    /// saves.
    /// </summary>
    private static void ClearOldAccountIdentity()
    {
        PlayerPrefs.DeleteKey("PlayerId");
        PlayerPrefs.DeleteKey("PlayerEmail");
        PlayerPrefs.DeleteKey("PlayerDisplayName");
        PlayerPrefs.DeleteKey("AccountSessionToken");
        PlayerPrefs.DeleteKey("AccountSessionExpiresAt");
        GuestAccount.Clear();
        PlayerPrefs.Save();
    }
}
