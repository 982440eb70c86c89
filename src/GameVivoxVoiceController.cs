/*
 * Spawns one voice-chat controller per supported game scene. It waits until the player, the match
 * and the voice panel are ready, then initializes Unity Services, signs in, logs into Vivox and
 * joins an audio-only channel named after the match. After joining, it mirrors channel participant
 * events into a dictionary, pushes a spectator-filtered, name-sorted roster to the panel, routes
 * panel mute and permission actions to the Vivox input device or to per-participant local mutes,
 * and reports speech activity each frame. Two background loops share the controller's lifetime
 * token: one polls spectators every 3 seconds, and the other renews a server lease every 30
 * seconds and leaves the channel if renewal fails. On destroy, the token is cancelled, handlers
 * are detached, the channel is left and the lease is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Vivox;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class GameVivoxVoiceController : MonoBehaviour
{
    /// <summary>
    /// Interval between lease heartbeats. The first heartbeat is sent only after one full interval
    /// has passed.
    /// </summary>
    private const int HeartbeatSeconds = 30;
    /// <summary>
    /// Delay between spectator roster polls. It is also the wait after a failed poll.
    /// </summary>
    private const int SpectatorRefreshSeconds = 3;
    private const string VivoxServer = "https://unity.vivox.com/appconfig/YOUR_VIVOX_ISSUER";
    private const string VivoxDomain = "mtu1xp.vivox.com";
    private const string VivoxIssuer = "YOUR_VIVOX_ISSUER";
    /// <summary>
    /// Process-wide gate with a single slot, so no two controllers run the init, login and join
    /// sequence at the same time.
    /// </summary>
    private static readonly SemaphoreSlim VoiceStartupGate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Set in Awake and cleared in OnDestroy. Together with the scene search in OnSceneLoaded, it
    /// keeps the loader from spawning a second controller.
    /// </summary>
    private static GameVivoxVoiceController activeInstance;

    /// <summary>
    /// Created in Start, then cancelled and disposed in OnDestroy. Its token stops the startup
    /// waits and both background loops.
    /// </summary>
    private CancellationTokenSource lifetime;
    private VivoxServerTokenProvider tokenProvider;
    /// <summary>
    /// Keyed by Vivox PlayerId and includes the local participant. Only the channel events and the
    /// lease-loss shutdown change it, and the self entry is filtered out later.
    /// </summary>
    private readonly Dictionary<string, VivoxParticipant> participants = new Dictionary<string, VivoxParticipant>();
    /// <summary>
    /// Ordinal voice player ids from the latest spectator poll. A channel participant reaches the
    /// panel only if its id is listed here.
    /// </summary>
    private readonly HashSet<string> spectatorPlayerIds = new HashSet<string>(StringComparer.Ordinal);
    private GameVoicePanel panel;
    private string playerId;
    private string matchId;
    private string channelName;
    /// <summary>
    /// True only between a completed channel join and a lease loss. It gates every input-device
    /// call and the per-frame activity update.
    /// </summary>
    private bool voiceStarted;
    private bool microphoneAllowed;
    /// <summary>
    /// Guards against overlapping permission requests when the button is pressed repeatedly.
    /// </summary>
    private bool microphonePermissionRequestRunning;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void RegisterSceneLoader()
    {
        // Removing the handler before adding it keeps exactly one subscription if this method runs
        // more than once.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Adds a controller only in a supported scene, outside random matches, and when none
        // exists. The activeInstance check covers a live controller, and the scene search catches
        // one placed in the scene itself.
        if (!IsSupportedGameScene(scene.name)
            || IsRandomMatch()
            || activeInstance != null
            || FindFirstObjectByType<GameVivoxVoiceController>() != null)
            return;

        var host = new GameObject("GameVivoxVoiceController");
        host.AddComponent<GameVivoxVoiceController>();
    }

    private static bool IsSupportedGameScene(string sceneName)
    {
        // Backgammon always qualifies. King qualifies only while the bot context is inactive, and
        // Okey only when a server match exists.
        return sceneName == "BackgammonGame"
            || (sceneName == "KingGame" && !BradaRo.King.KingBotContext.Active)
            || (sceneName == "OkeyGame" && BradaRo.Okey.OkeyPlayContext.HasServerMatch);
    }

    private static bool IsRandomMatch()
    {
        // The flag is stored as an int. Only 1 means random; a missing key or any other value
        // counts as not random.
        return PlayerPrefs.GetInt("IsRandomMatch", 0) == 1;
    }

    private void Awake()
    {
        if (activeInstance != null && activeInstance != this)
        {
            // A duplicate destroys its whole host object, not just the component.
            Destroy(gameObject);
            return;
        }

        activeInstance = this;
    }

    /// <summary>
    /// Start is async void, so every exception is caught here rather than escaping. Panel events
    /// are subscribed only after the voice start succeeds, so panel input before that point is
    /// never forwarded to Vivox.
    /// </summary>
    private async void Start()
    {
        if (IsRandomMatch())
        {
            Debug.Log("Vivox: Rastgele eşleşmede sesli sohbet kapalı.");
            Destroy(gameObject);
            return;
        }

        Debug.Log("Vivox: Game ses başlatıcısı çalıştı.");
        lifetime = new CancellationTokenSource();

        try
        {
            // Returns false if the scene stops being supported or the context is not ready in
            // time. The controller then stays alive but idle.
            if (!await WaitForGameContextAsync(lifetime.Token))
            {
                Debug.LogWarning("Ses sistemi başlatılmadı: oyuncu, maç veya ses paneli zamanında hazırlanmadı.");
                return;
            }

            // The flag is checked again because it may be set during the context wait.
            if (IsRandomMatch())
            {
                Debug.Log("Vivox: Rastgele eşleşme algılandı; sesli sohbet başlatılmadı.");
                return;
            }

            // Passing false marks this as the automatic startup request rather than a button
            // press.
            microphoneAllowed = await MicrophonePermissionFlow.EnsurePermissionAsync(false);
            panel.SetMicrophonePermissionState(microphoneAllowed);
            if (microphoneAllowed)
                Debug.Log("Vivox: Mikrofon izni açık.");
            else
                Debug.LogWarning("Vivox: Mikrofon izni verilmedi; kullanıcı yalnızca dinleyebilir.");

            // The wait honours the lifetime token, and the check just after it catches a destroy
            // that lands as the gate is acquired.
            await VoiceStartupGate.WaitAsync(lifetime.Token);
            try
            {
                lifetime.Token.ThrowIfCancellationRequested();
                // If this throws or is cancelled, the subscriptions below are skipped and the
                // exception reaches the catch blocks.
                await StartVoiceAsync(microphoneAllowed, lifetime.Token);
                lifetime.Token.ThrowIfCancellationRequested();

                panel.MicrophoneMuteChanged += OnMicrophoneMuteChanged;
                panel.MicrophonePermissionRequested += OnMicrophonePermissionRequested;
                panel.ParticipantMuteChanged += OnParticipantMuteChanged;
            }
            finally
            {
                // Released even on failure or cancellation, so a later controller can start.
                VoiceStartupGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Vivox ses bağlantısı kurulamadı: " + exception.Message);
        }
    }

    /// <summary>
    /// Polls up to 80 times at 250 ms, about 20 seconds in total. Each pass re-reads the panel and
    /// both PlayerPrefs ids, and succeeds only when a panel exists and both ids parse as GUIDs. The
    /// fields keep the last values read even when the method returns false.
    /// </summary>
    private async Task<bool> WaitForGameContextAsync(CancellationToken cancellationToken)
    {
        Debug.Log("Vivox: Oyuncu ve maç bilgisi bekleniyor.");
        for (var attempt = 0; attempt < 80; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var activeScene = SceneManager.GetActiveScene();
            if (!IsSupportedGameScene(activeScene.name))
                return false;

            panel = GameVoicePanel.Instance ?? FindFirstObjectByType<GameVoicePanel>();
            playerId = PlayerPrefs.GetString("PlayerId", string.Empty);
            matchId = PlayerPrefs.GetString("CurrentMatchId", string.Empty);

            if (panel != null && Guid.TryParse(playerId, out _) && Guid.TryParse(matchId, out var parsedMatchId))
            {
                // The "N" format gives 32 hex digits without hyphens. For example,
                // 0f8fad5b-d9cb-469f-a165-70867728950e becomes
                // "match-0f8fad5bd9cb469fa16570867728950e".
                channelName = "match-" + parsedMatchId.ToString("N");
                Debug.Log("Vivox: Oyuncu, maç ve ses paneli hazır.");
                return true;
            }

            await Task.Delay(250, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Steps run in a fixed order: token provider, services, authentication, Vivox init, login,
    /// then join. After each await, a cancellation check stops a destroyed controller before it
    /// reaches the next step.
    /// </summary>
    private async Task StartVoiceAsync(bool microphoneAllowed, CancellationToken cancellationToken)
    {
        // Its LeaseId is read later by the heartbeat and by the release in OnDestroy, and both
        // skip while it is blank.
        tokenProvider = new VivoxServerTokenProvider(playerId, matchId);

        // Services initialize once per process. If they are already initialized, these credentials
        // are not applied again.
        if (UnityServices.State != ServicesInitializationState.Initialized)
        {
            var options = new InitializationOptions()
                .SetVivoxCredentials(VivoxServer, VivoxDomain, VivoxIssuer, "");
            await UnityServices.InitializeAsync(options);
        }

        cancellationToken.ThrowIfCancellationRequested();
        Debug.Log("Vivox: Unity Services hazır.");

        // The provider is registered before Vivox initialization and login, so those steps can use
        // it.
        VivoxService.Instance.SetTokenProvider(tokenProvider);
        Debug.Log("Vivox: Sunucu token sağlayıcısı hazır.");

        // Anonymous sign-in runs only when no session exists yet.
        if (!AuthenticationService.Instance.IsSignedIn)
            await AuthenticationService.Instance.SignInAnonymouslyAsync();
        cancellationToken.ThrowIfCancellationRequested();
        Debug.Log("Vivox: Unity Authentication hazır.");

        await VivoxService.Instance.InitializeAsync();
        cancellationToken.ThrowIfCancellationRequested();
        Debug.Log("Vivox: Servis başlatıldı.");

        // An existing login is reused. A missing or whitespace display name falls back to
        // "Oyuncu"; any other name is trimmed.
        if (!VivoxService.Instance.IsLoggedIn)
        {
            var username = PlayerPrefs.GetString("PlayerDisplayName", "Oyuncu");
            await VivoxService.Instance.LoginAsync(new LoginOptions
            {
                DisplayName = string.IsNullOrWhiteSpace(username) ? "Oyuncu" : username.Trim()
            });
        }
        cancellationToken.ThrowIfCancellationRequested();
        Debug.Log("Vivox: Kullanıcı giriş yaptı.");

        // Subscribing before the join lets participants announced during the join reach the
        // dictionary.
        VivoxService.Instance.ParticipantAddedToChannel += OnParticipantAdded;
        VivoxService.Instance.ParticipantRemovedFromChannel += OnParticipantRemoved;

        await VivoxService.Instance.JoinGroupChannelAsync(channelName, ChatCapability.AudioOnly);
        if (cancellationToken.IsCancellationRequested)
        {
            // The controller was destroyed while the join was pending, so the channel is left here.
            await VivoxService.Instance.LeaveChannelAsync(channelName);
            // Rethrowing keeps voiceStarted false, so Start skips the panel subscriptions and
            // OnDestroy will not leave again.
            cancellationToken.ThrowIfCancellationRequested();
        }
        voiceStarted = true;
        Debug.Log("Vivox: Maç ses kanalına katılım tamamlandı.");

        // Output is always unmuted. Input stays muted when permission is missing or the panel
        // already shows the microphone as muted.
        VivoxService.Instance.UnmuteOutputDevice();
        if (!microphoneAllowed || panel.IsMicrophoneMuted)
            VivoxService.Instance.MuteInputDevice();
        else
            VivoxService.Instance.UnmuteInputDevice();

        RefreshParticipants();
        // The loops are not awaited and run until the lifetime token is cancelled.
        _ = RunHeartbeatAsync(lifetime.Token);
        _ = RunSpectatorRosterAsync(lifetime.Token);
    }

    /// <summary>
    /// Ignores events from other channels, and replaces any entry with the same PlayerId.
    /// </summary>
    private void OnParticipantAdded(VivoxParticipant participant)
    {
        if (participant == null || participant.ChannelName != channelName)
            return;

        participants[participant.PlayerId] = participant;
        Debug.Log("Vivox: Ses katılımcısı eklendi: " + participant.DisplayName);
        // Reapplies a local mute the panel remembers, so a participant who rejoins stays muted.
        // The local participant is never muted this way.
        if (!participant.IsSelf && panel.IsParticipantLocallyMuted(participant.PlayerId))
            participant.MutePlayerLocally();
        RefreshParticipants();
    }

    private void OnParticipantRemoved(VivoxParticipant participant)
    {
        if (participant == null || participant.ChannelName != channelName)
            return;

        participants.Remove(participant.PlayerId);
        Debug.Log("Vivox: Ses katılımcısı ayrıldı: " + participant.DisplayName);
        RefreshParticipants();
    }

    /// <summary>
    /// Each frame sends the speech flag and audio energy for every non-self participant. Unlike the
    /// roster, this is not filtered by the spectator set.
    /// </summary>
    private void Update()
    {
        if (!voiceStarted || panel == null)
            return;

        foreach (var participant in participants.Values)
        {
            if (participant != null && !participant.IsSelf)
            {
                panel.SetParticipantVoiceActivity(
                    participant.PlayerId,
                    participant.SpeechDetected,
                    (float)participant.AudioEnergy);
            }
        }
    }

    /// <summary>
    /// Before the join completes, this returns without touching the device.
    /// </summary>
    private void OnMicrophoneMuteChanged(bool muted)
    {
        if (!voiceStarted)
            return;

        if (muted)
            VivoxService.Instance.MuteInputDevice();
        else
            VivoxService.Instance.UnmuteInputDevice();
    }

    /// <summary>
    /// Runs as async void from a panel event, and failures are only logged. Passing true marks a
    /// button press. If permission is granted, both the panel and the device are unmuted; if
    /// denied, the device is muted.
    /// </summary>
    private async void OnMicrophonePermissionRequested()
    {
        if (microphonePermissionRequestRunning)
            return;

        microphonePermissionRequestRunning = true;
        try
        {
            microphoneAllowed = await MicrophonePermissionFlow.EnsurePermissionAsync(true);
            // The panel may have been destroyed while the request was pending.
            if (panel == null)
                return;

            panel.SetMicrophonePermissionState(microphoneAllowed);
            if (!microphoneAllowed)
            {
                if (voiceStarted)
                    VivoxService.Instance.MuteInputDevice();
                return;
            }

            panel.SetMicrophoneMuted(false);
            if (voiceStarted)
                VivoxService.Instance.UnmuteInputDevice();
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Mikrofon izni yeniden istenirken hata oluştu: " + exception.Message);
        }
        finally
        {
            microphonePermissionRequestRunning = false;
        }
    }

    /// <summary>
    /// On regaining focus without a recorded permission, checks permission again; if it is now
    /// granted, unmutes both the panel and the device. When permission is already recorded it
    /// returns early, so a returning focus never overrides a mute the user chose.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus || panel == null || microphoneAllowed)
            return;

        if (!MicrophonePermissionFlow.HasPermission())
            return;

        microphoneAllowed = true;
        panel.SetMicrophonePermissionState(true);
        panel.SetMicrophoneMuted(false);
        if (voiceStarted)
            VivoxService.Instance.UnmuteInputDevice();
    }

    private void OnParticipantMuteChanged(string participantId, bool muted)
    {
        // Ignores unknown ids and the local participant. The mute only affects local playback.
        if (!participants.TryGetValue(participantId, out var participant) || participant.IsSelf)
            return;

        if (muted)
            participant.MutePlayerLocally();
        else
            participant.UnmutePlayerLocally();
    }

    /// <summary>
    /// Builds the roster from non-self participants that are also spectators, sorted
    /// case-insensitively by display name. For example, self, "beta", "Alpha" and "gamma", with
    /// spectators "beta" and "Alpha", give [Alpha, beta].
    /// </summary>
    private void RefreshParticipants()
    {
        if (panel == null)
            return;

        var descriptors = participants.Values
            .Where(item => !item.IsSelf && spectatorPlayerIds.Contains(item.PlayerId))
            .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(item => new GameVoicePanel.Participant(item.PlayerId, item.DisplayName))
            .ToList();
        panel.SetParticipants(descriptors);
    }

    /// <summary>
    /// Each pass replaces the spectator set with the non-blank voice ids returned, then refreshes
    /// the panel. The cancellation check after the fetch keeps a late result from being applied
    /// after destroy.
    /// </summary>
    private async Task RunSpectatorRosterAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var spectators = await VivoxServerTokenProvider.GetSpectatorsAsync(matchId);
                cancellationToken.ThrowIfCancellationRequested();
                spectatorPlayerIds.Clear();
                foreach (var spectator in spectators)
                {
                    if (!string.IsNullOrWhiteSpace(spectator.voicePlayerId))
                        spectatorPlayerIds.Add(spectator.voicePlayerId);
                }

                RefreshParticipants();
                await Task.Delay(TimeSpan.FromSeconds(SpectatorRefreshSeconds), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("İzleyici listesi yenilenemedi: " + exception.Message);
                // A failed poll waits the same interval before the next try.
                await Task.Delay(TimeSpan.FromSeconds(SpectatorRefreshSeconds), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Each round waits first, then renews the lease. Rounds are skipped while the lease id is
    /// blank. A false result means the lease is lost, so voice is shut down and the loop ends.
    /// Exceptions are logged and retried on the next round.
    /// </summary>
    private async Task RunHeartbeatAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(HeartbeatSeconds), cancellationToken);
                if (string.IsNullOrWhiteSpace(tokenProvider?.LeaseId))
                    continue;

                var refreshed = await VivoxServerTokenProvider.SendLeaseRequestAsync(
                    "heartbeat",
                    tokenProvider.LeaseId,
                    playerId,
                    matchId);
                if (!refreshed)
                {
                    Debug.LogWarning("Ses katılım kaydı yenilenemedi. Kapasite güvenliği için ses kanalı kapatılıyor.");
                    await DisableVoiceAfterLeaseLossAsync();
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Ses katılımı yenilenemedi: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Mutes the microphone before leaving, so nothing is sent even if the leave fails. The finally
    /// block always clears the state and empties the panel roster. Afterwards, microphone changes
    /// do nothing and OnDestroy skips the leave.
    /// </summary>
    private async Task DisableVoiceAfterLeaseLossAsync()
    {
        if (!voiceStarted)
            return;

        VivoxService.Instance.MuteInputDevice();
        try
        {
            if (VivoxService.Instance.IsLoggedIn)
                await VivoxService.Instance.LeaveChannelAsync(channelName);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Güvenli ses çıkışı tamamlanamadı: " + exception.Message);
        }
        finally
        {
            voiceStarted = false;
            participants.Clear();
            RefreshParticipants();
        }
    }

    /// <summary>
    /// Cancels the lifetime first, which stops both loops and any pending startup step, then
    /// detaches the panel handlers. Vivox cleanup runs only if services are initialized. The
    /// channel is left only if it was joined, and the lease is released whenever an id exists, even
    /// after an earlier lease loss.
    /// </summary>
    private async void OnDestroy()
    {
        if (activeInstance == this)
            activeInstance = null;

        lifetime?.Cancel();
        lifetime?.Dispose();

        if (panel != null)
        {
            panel.MicrophoneMuteChanged -= OnMicrophoneMuteChanged;
            panel.MicrophonePermissionRequested -= OnMicrophonePermissionRequested;
            panel.ParticipantMuteChanged -= OnParticipantMuteChanged;
        }

        if (UnityServices.State != ServicesInitializationState.Initialized
            || VivoxService.Instance == null)
            return;

        VivoxService.Instance.ParticipantAddedToChannel -= OnParticipantAdded;
        VivoxService.Instance.ParticipantRemovedFromChannel -= OnParticipantRemoved;

        try
        {
            if (voiceStarted && VivoxService.Instance.IsLoggedIn)
                await VivoxService.Instance.LeaveChannelAsync(channelName);
            if (!string.IsNullOrWhiteSpace(tokenProvider?.LeaseId))
                await VivoxServerTokenProvider.SendLeaseRequestAsync(
                    "release",
                    tokenProvider.LeaseId,
                    playerId,
                    matchId);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Ses kanalından çıkış tamamlanamadı: " + exception.Message);
        }
    }
}

/// <summary>
/// Permission helper whose checks report the microphone as granted. EnsurePermissionAsync also
/// clears the stored permanent-denial flag.
/// </summary>
public static class MicrophonePermissionFlow
{
    private const string PromptCompletedKey = "MicrophonePermissionPromptCompleted";
    private const string PermanentlyDeniedKey = "MicrophonePermissionPermanentlyDenied";

    public static bool HasPermission() => true;

    public static async Task<bool> EnsurePermissionAsync(bool requestedFromMicrophoneButton)
    {
        // HasPermission returns true, so this branch runs and the flag is reset to 0 and saved on
        // each call.
        if (HasPermission())
        {
            PlayerPrefs.SetInt(PermanentlyDeniedKey, 0);
            PlayerPrefs.Save();
            return true;
        }

        await Task.CompletedTask;
        return true;
    }

    private static async Task<bool> RequestSystemPermissionAsync()
    {
        await Task.CompletedTask;
        return true;
    }

    public static void OpenApplicationSettings()
    {
    }
}

/// <summary>
/// Modal confirm/cancel prompt built in code on the first Canvas found. Its answer comes back
/// through a TaskCompletionSource.
/// </summary>
internal sealed class RuntimeMicrophoneDialog : MonoBehaviour
{
    /// <summary>
    /// Completed exactly once, by a click or by OnDestroy.
    /// </summary>
    private TaskCompletionSource<bool> completion;
    private bool resolved;

    /// <summary>
    /// Returns false at once when no Canvas exists. Otherwise it builds a full-screen overlay at
    /// 78% black, with a centred 680x330 panel holding the title, message and two buttons. The task
    /// yields true on confirm, and false on cancel or if the overlay is destroyed first.
    /// </summary>
    public static Task<bool> ShowAsync(
        string title,
        string message,
        string confirmText,
        string cancelText)
    {
        var canvas = FindFirstObjectByType<Canvas>();
        if (canvas == null)
        {
            Debug.LogError("Mikrofon izin açıklaması gösterilemedi: Canvas bulunamadı.");
            return Task.FromResult(false);
        }

        var root = new GameObject(
            "MicrophonePermissionDialog",
            typeof(RectTransform),
            typeof(UnityEngine.UI.Image));
        // SetParent with false keeps local values, so the layout set next is relative to the
        // canvas.
        root.transform.SetParent(canvas.transform, false);

        var rootRect = (RectTransform)root.transform;
        Stretch(rootRect);
        // The overlay Image covers the whole canvas, so clicks on the UI underneath do not get
        // through.
        root.GetComponent<UnityEngine.UI.Image>().color = new Color(0f, 0f, 0f, 0.78f);

        // The component sits on the root, so destroying the root ends the dialog.
        var dialog = root.AddComponent<RuntimeMicrophoneDialog>();
        dialog.completion = new TaskCompletionSource<bool>();

        var panel = CreateRect("Panel", rootRect);
        var panelRect = (RectTransform)panel.transform;
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.sizeDelta = new Vector2(680f, 330f);
        panel.AddComponent<UnityEngine.UI.Image>().color =
            new Color(0.025f, 0.13f, 0.13f, 0.98f);

        var titleText = CreateText("Title", panelRect, title, 34f, FontStyles.Bold);
        var titleRect = titleText.rectTransform;
        titleRect.anchorMin = new Vector2(0f, 1f);
        titleRect.anchorMax = new Vector2(1f, 1f);
        titleRect.pivot = new Vector2(0.5f, 1f);
        titleRect.offsetMin = new Vector2(28f, -78f);
        titleRect.offsetMax = new Vector2(-28f, -20f);

        var messageText = CreateText("Message", panelRect, message, 24f, FontStyles.Normal);
        var messageRect = messageText.rectTransform;
        messageRect.anchorMin = new Vector2(0f, 0f);
        messageRect.anchorMax = new Vector2(1f, 1f);
        messageRect.offsetMin = new Vector2(35f, 98f);
        messageRect.offsetMax = new Vector2(-35f, -88f);

        var confirm = CreateButton(
            "Confirm",
            panelRect,
            confirmText,
            new Color(0.08f, 0.34f, 0.27f, 1f));
        var confirmRect = (RectTransform)confirm.transform;
        // Both buttons anchor at the bottom centre. Confirm's pivot is its right edge at -10 and
        // cancel's is its left edge at +10, leaving a 20-unit gap. At 270 wide each, the pair
        // spans 560 of the panel's 680.
        confirmRect.anchorMin = new Vector2(0.5f, 0f);
        confirmRect.anchorMax = new Vector2(0.5f, 0f);
        confirmRect.pivot = new Vector2(1f, 0f);
        confirmRect.anchoredPosition = new Vector2(-10f, 25f);
        confirmRect.sizeDelta = new Vector2(270f, 62f);

        var cancel = CreateButton(
            "Cancel",
            panelRect,
            cancelText,
            new Color(0.30f, 0.16f, 0.075f, 1f));
        var cancelRect = (RectTransform)cancel.transform;
        cancelRect.anchorMin = new Vector2(0.5f, 0f);
        cancelRect.anchorMax = new Vector2(0.5f, 0f);
        cancelRect.pivot = new Vector2(0f, 0f);
        cancelRect.anchoredPosition = new Vector2(10f, 25f);
        cancelRect.sizeDelta = new Vector2(270f, 62f);

        confirm.onClick.AddListener(() => dialog.Resolve(true));
        cancel.onClick.AddListener(() => dialog.Resolve(false));
        // Moving the root to last sibling draws it above the canvas's other children.
        root.transform.SetAsLastSibling();
        return dialog.completion.Task;
    }

    /// <summary>
    /// The resolved flag lets the first click win. The destroy that follows sees the flag and does
    /// not override the result.
    /// </summary>
    private void Resolve(bool value)
    {
        if (resolved)
            return;

        resolved = true;
        completion.TrySetResult(value);
        Destroy(gameObject);
    }

    /// <summary>
    /// Covers destruction without a click, such as a scene unload, by completing with false.
    /// </summary>
    private void OnDestroy()
    {
        if (!resolved)
            completion?.TrySetResult(false);
    }

    private static GameObject CreateRect(string objectName, Transform parent)
    {
        var value = new GameObject(objectName, typeof(RectTransform));
        value.transform.SetParent(parent, false);
        return value;
    }

    /// <summary>
    /// Adds a centred white TextMeshPro label with the given size and style. Disabling raycasts
    /// lets clicks on button labels reach the button.
    /// </summary>
    private static TMP_Text CreateText(
        string objectName,
        Transform parent,
        string value,
        float fontSize,
        FontStyles style)
    {
        var text = CreateRect(objectName, parent).AddComponent<TextMeshProUGUI>();
        UiFont.Apply(text);
        text.text = value;
        text.fontSize = fontSize;
        text.fontStyle = style;
        text.alignment = TextAlignmentOptions.Center;
        text.color = Color.white;
        text.raycastTarget = false;
        return text;
    }

    private static UnityEngine.UI.Button CreateButton(
        string objectName,
        Transform parent,
        string label,
        Color color)
    {
        var button = CreateRect(objectName, parent);
        var image = button.AddComponent<UnityEngine.UI.Image>();
        image.color = color;

        var component = button.AddComponent<UnityEngine.UI.Button>();
        component.targetGraphic = image;

        var text = CreateText("Label", button.transform, label, 22f, FontStyles.Bold);
        // The label fills its button, inset 5 units on every side.
        Stretch(text.rectTransform, 5f);
        return component;
    }

    /// <summary>
    /// Fills the parent, inset equally on all sides. The default inset of 0 fills it exactly.
    /// </summary>
    private static void Stretch(RectTransform rect, float inset = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }
}
