/*
 * Keeps one long-lived SignalR hub connection for the game client: it is created before the first
 * scene loads, survives scene changes, and relays match, matchmaking and lobby traffic between the
 * hub and the scene controllers. Start first tries the default transport for five seconds, then
 * rebuilds the connection for long polling and stores that choice in PlayerPrefs, which later
 * launches read before connecting. Hub callbacks and connection events run on SignalR threads, so
 * they only push work onto a locked queue that Update drains on the main thread. Outgoing calls
 * read CurrentMatchId and PlayerId from PlayerPrefs, and incoming events write those same keys. A
 * 60-second timer and an event track random matchmaking, and a background loop restarts a
 * connection that has fully closed.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using TMPro;
using System;

public class ServerConnection : MonoBehaviour
{
    /// <summary>
    /// Replaced as a whole by BuildConnection; the Closed handler compares its captured owner with
    /// this field so that events from a replaced connection are ignored.
    /// </summary>
    private HubConnection connection;
    /// <summary>
    /// Cancelled once in OnDestroy, which ends the closed-connection retry delays, the
    /// return-notification delays and any random-search timer linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();
    /// <summary>
    /// Set first in OnDestroy so that the Closed event raised by StopAsync does not start a new
    /// reconnect loop, and so that both retry loops leave at their next check.
    /// </summary>
    private bool isShuttingDown;
    /// <summary>
    /// Holds the running closed-connection loop so ScheduleClosedReconnectLoop can refuse to start
    /// a second one while this task is not completed.
    /// </summary>
    private Task closedReconnectLoop;
    /// <summary>
    /// One shared retry task for the return notification; repeated calls get this same task back
    /// while it is still running.
    /// </summary>
    private Task playerReturnNotificationLoop;
    /// <summary>
    /// Lets only one EnsureConnectedForActionAsync call wait on or start the connection at a time;
    /// later callers queue up and usually find it already Connected.
    /// </summary>
    private readonly SemaphoreSlim actionConnectionGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// The timer source of the current search; the waiting task compares its own source with this
    /// field to learn whether it has been replaced or stopped.
    /// </summary>
    private CancellationTokenSource randomSearchTimeout;
    private const int RandomSearchTimeoutSeconds = 60;
    /// <summary>
    /// Set when the app goes to the background or comes back, cleared after PlayerReturned reaches
    /// the hub or when the match context is cleared; RestoreAfterReconnectAsync resends the return
    /// while it is set.
    /// </summary>
    private bool playerReturnNotificationPending;

    [SerializeField] private TMP_Text statusText;
    /// <summary>
    /// PlayerPrefs key whose value 1 makes Start skip the default transport and connect with long
    /// polling right away.
    /// </summary>
    private const string FallbackPrefKey = "SignalRUzunYoklama";
    /// <summary>
    /// Serves both as the default per-start cancellation time and as the race limit for the first
    /// default-transport attempt in Start.
    /// </summary>
    private static readonly TimeSpan FirstConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Only read by the connection log line, to say which transport the first connection used.
    /// </summary>
    private bool usingFallbackTransport;

    public static ServerConnection Instance { get; private set; }

    /// <summary>
    /// Runs before the first scene loads and adds a GameObject only when no instance exists yet and
    /// none is placed in the scene, so a scene-placed component takes priority.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void EnsurePersistentInstance()
    {
        if (Instance != null) return;
        if (FindFirstObjectByType<ServerConnection>() != null) return;
        new GameObject("ServerConnection").AddComponent<ServerConnection>();
    }

    public CheckerColor MyColor { get; private set; }
    public bool HasColor { get; private set; }
    public bool IsPlayerRegistered { get; private set; }
    public bool IsPlayerRegistrationBlocked { get; private set; }
    public string PlayerRegistrationError { get; private set; } = string.Empty;
    public bool IsRandomMatchmaking { get; private set; }
    public event Action<bool, string> RandomMatchmakingStateChanged;
    /// <summary>
    /// True only while the current connection object reports Connected; Connecting and Reconnecting
    /// count as not connected.
    /// </summary>
    public bool IsConnected => connection != null && connection.State == HubConnectionState.Connected;

    /// <summary>
    /// Filled from SignalR threads through Enqueue and emptied in Update; both sides lock the queue
    /// itself.
    /// </summary>
    private readonly System.Collections.Generic.Queue<Action>
        mainThreadQueue = new System.Collections.Generic.Queue<Action>();

    private void Awake()
    {
        // Keeps the player loop running while the app is unfocused, so Update goes on draining
        // queued hub actions in the background.
        Application.runInBackground = true;

        // A second copy, for example one placed in a later scene, destroys itself; its OnDestroy
        // then returns early because Instance is not that copy.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // DontDestroyOnLoad acts only on root objects, so the object is detached from any parent
        // first.
        transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Connection bootstrap: optionally races the default transport against a five-second delay,
    /// then falls back to a long-polling connection with a 15-second start limit, and hands a final
    /// failure to the periodic reconnect loop.
    /// </summary>
    private async void Start()
    {
        Debug.Log("SignalR bağlantısı başlıyor...");

        bool preferFallback = PlayerPrefs.GetInt(FallbackPrefKey, 0) == 1;
        BuildConnection(preferFallback);

        if (!preferFallback)
        {
            // The start task also cancels itself after FirstConnectTimeout, so the delay and the
            // token end at about the same time.
            var start = StartConnectionAsync(connection);
            // Success needs all three: the start won the race, it finished without fault or
            // cancellation, and the hub reports Connected; for example, a start that throws within
            // one second still falls through to the fallback.
            if (await Task.WhenAny(start, Task.Delay(FirstConnectTimeout)) == start
                && start.Status == TaskStatus.RanToCompletion
                && connection.State == HubConnectionState.Connected)
            {
                OnFirstConnected();
                return;
            }

            Debug.LogWarning("SignalR normal yolla 5 saniyede bağlanamadı; uzun yoklama yoluna geçiliyor.");
            // The old connection is captured before BuildConnection replaces the field, then
            // disposed on the thread pool with errors swallowed so Start does not wait on it; its
            // Closed handler sees a different owner and does nothing.
            var stuck = connection;
            _ = Task.Run(async () => { try { await stuck.DisposeAsync(); } catch { } });
            // The saved flag means later launches start directly in long-polling mode.
            PlayerPrefs.SetInt(FallbackPrefKey, 1);
            PlayerPrefs.Save();
            BuildConnection(true);
        }

        try
        {
            // Reached either when the flag was already set or after the default attempt failed;
            // the fallback start gets 15 seconds instead of five.
            await StartConnectionAsync(connection, TimeSpan.FromSeconds(15));
            OnFirstConnected();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("SignalR bağlantısı kurulamadı: " + ex.Message);
            Enqueue(() => WriteStatus("Bağlantı kurulamadı."));
            // After a failed first connection the periodic loop keeps retrying with the retry
            // policy's delays.
            ScheduleClosedReconnectLoop();
        }
    }

    /// <summary>
    /// Creates a token that cancels StartAsync after the given time, five seconds when none is
    /// given; the source is disposed once the start completes or throws.
    /// </summary>
    private static async Task StartConnectionAsync(HubConnection hub, TimeSpan? timeout = null)
    {
        using var cancel = new CancellationTokenSource(timeout ?? FirstConnectTimeout);
        await hub.StartAsync(cancel.Token);
    }

    /// <summary>
    /// Clears the status label on the main thread and then registers the player, which returns
    /// early without a PlayerId, session token or device id.
    /// </summary>
    private void OnFirstConnected()
    {
        Enqueue(() => ClearVisibleStatus());
        Debug.Log("SignalR bağlantısı kuruldu" + (usingFallbackTransport ? " (uzun yoklama)." : "."));
        RegisterConnectedPlayer();
    }

    /// <summary>
    /// Builds a fresh HubConnection with automatic reconnect, wires its connection events and all
    /// server handlers, and stores it in the field; it does not stop or dispose a previous
    /// connection.
    /// </summary>
    private void BuildConnection(bool fallback)
    {
        usingFallbackTransport = fallback;

        connection = new HubConnectionBuilder()
            .WithUrl("https://www.gameserver.example/gamehub", options =>
            {
                // Without the fallback the transport options stay at their defaults.
                if (!fallback) return;

                // Ağ WebSocket'i engelliyorsa veya bu Unity çalışma zamanında WebSocket kötü çalışıyorsa
                // LongPolling ve UnityWebRequest tabanlı işleyici kullanılır.
                options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => new UnityWebRequestHttpHandler();
            })
            .WithAutomaticReconnect(new PersistentSignalRRetryPolicy())
            .Build();

        // Automatic reconnect has begun; any local random search is marked stopped and its timer
        // ends, because the search state is not carried across a drop.
        connection.Reconnecting += exception =>
        {
            SetRandomMatchmakingState(false, "Bağlantı kesildi. Rastgele rakip araması durduruldu.");
            Debug.LogWarning("SignalR bağlantısı kesildi; yeniden bağlanma deneniyor: " +
                (exception?.Message ?? "Sebep belirtilmedi"));
            Enqueue(() => WriteStatus("Bağlantı yeniden kuruluyor..."));
            return Task.CompletedTask;
        };

        // Reconnected runs on a SignalR thread, so RestoreAfterReconnectAsync is queued to the
        // main thread, where it can read PlayerPrefs and the device id.
        connection.Reconnected += connectionId =>
        {
            // The server assigns a new connection id, so the player registration and match group
            // membership are redone in RestoreAfterReconnectAsync.
            Debug.Log("SignalR yeniden bağlandı: " + connectionId);
            Enqueue(() => _ = RestoreAfterReconnectAsync());
            return Task.CompletedTask;
        };

        // Captures this specific connection so the Closed handler below can tell whether it still
        // belongs to the current field.
        var owner = connection;
        connection.Closed += exception =>
        {
            // Ignores closes during shutdown and closes of a connection already replaced by
            // BuildConnection.
            if (isShuttingDown || owner != connection)
                return Task.CompletedTask;

            SetRandomMatchmakingState(false, "Bağlantı kapandı. Rastgele rakip araması durduruldu.");
            Debug.LogWarning("SignalR bağlantısı tamamen kapandı: " + (exception?.Message ?? "Sebep belirtilmedi"));
            Enqueue(() => WriteStatus("Bağlantı kapandı."));
            // Closed means automatic reconnect has stopped, so the periodic loop takes over.
            ScheduleClosedReconnectLoop();
            return Task.CompletedTask;
        };

        RegisterServerEvents();
    }

    /// <summary>
    /// Runs every queued action in FIFO order each frame; the lock is held while they run, so
    /// SignalR threads calling Enqueue wait until the drain ends, and actions queued from the main
    /// thread during the drain run in the same frame.
    /// </summary>
    private void Update()
    {
        lock (mainThreadQueue)
        {
            while (mainThreadQueue.Count > 0)
            {
                var action = mainThreadQueue.Dequeue();
                action?.Invoke();
            }
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper for callers that cannot await; the bool result is dropped.
    /// </summary>
    public async void RegisterConnectedPlayer()
    {
        await RegisterConnectedPlayerAsync();
    }

    /// <summary>
    /// Returns true only after the hub accepts RegisterPlayerForDevice; it returns false when not
    /// connected, when a credential is missing or blank, or when the call throws, including a
    /// PlayerId that Guid.Parse rejects, since the parse runs inside the try.
    /// </summary>
    private async Task<bool> RegisterConnectedPlayerAsync()
    {
        if (connection == null) return false;
        if (connection.State != HubConnectionState.Connected)
        {
            Debug.LogWarning("SignalR henüz bağlı değil, Register bekliyor.");
            return false;
        }

        string playerIdText = PlayerPrefs.GetString("PlayerId", "");
        string sessionToken = PlayerPrefs.GetString("AccountSessionToken", string.Empty);
        // Fetched from SystemInfo, which should be read on the main thread; that is why reconnect
        // restores are queued before they call this method.
        string deviceId = SystemInfo.deviceUniqueIdentifier;

        if (string.IsNullOrWhiteSpace(playerIdText) ||
            string.IsNullOrWhiteSpace(sessionToken) ||
            string.IsNullOrWhiteSpace(deviceId))
        {
            Debug.LogWarning("Oyuncu, hesap oturumu veya cihaz kimliği bulunamadı. Önce yeniden giriş yapılmalı.");
            return false;
        }

        try
        {
            await connection.InvokeAsync(
                "RegisterPlayerForDevice",
                Guid.Parse(playerIdText),
                sessionToken,
                deviceId
            );

            // A success also clears an earlier block and error, so a later call can lift a device
            // conflict.
            IsPlayerRegistered = true;
            IsPlayerRegistrationBlocked = false;
            PlayerRegistrationError = string.Empty;

            Debug.Log("Player SignalR session kaydedildi: " + playerIdText);
            return true;
        }
        catch (Exception ex)
        {
            IsPlayerRegistered = false;
            PlayerRegistrationError = GetRegistrationError(ex);
            // Only the other-device mapping contains this phrase, so only that case blocks
            // registration; an invalid session gives an error without a block.
            IsPlayerRegistrationBlocked = PlayerRegistrationError.Contains("başka bir cihazdan");
            Enqueue(() => WriteStatus(PlayerRegistrationError));
            Debug.LogError("RegisterPlayer hatası: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Maps an exception message by substring, checked in order: the other-device phrase first,
    /// then the re-login phrase, else a generic message; a message containing both gets the
    /// other-device text.
    /// </summary>
    private static string GetRegistrationError(Exception exception)
    {
        if (exception.Message.Contains("başka bir cihazdan"))
            return "Bu hesap devam eden maçı başka bir cihazdan yönetiyor.";

        if (exception.Message.Contains("yeniden giriş"))
            return "Hesap oturumu doğrulanamadı. Lütfen yeniden giriş yapın.";

        return "Çevrimiçi oyuncu bağlantısı kurulamadı.";
    }

    // SignalR bağlantıyı yeniden kurduğunda oyuncuyu yeniden kaydeder, maça veya izleyici grubuna
    // geri döner ve ilgili controller'ın canlı görünümünü yeniler.
    private async Task RestoreAfterReconnectAsync()
    {
        // Nothing else is restored unless registration succeeds, since the later hub calls need a
        // registered player.
        if (!await RegisterConnectedPlayerAsync()) return;

        // Spectators rejoin the match group; players send ResumeAfterReconnect only when both
        // stored ids parse as Guids.
        if (PlayerPrefs.GetInt("IsSpectator", 0) == 1)
        {
            await JoinCurrentMatchAsSpectatorAsync();
        }
        else if (Guid.TryParse(PlayerPrefs.GetString("CurrentMatchId", ""), out var matchId)
                 && Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out var playerId))
        {
            try
            {
                await connection.InvokeAsync("ResumeAfterReconnect", matchId, playerId);
            }
            catch (Exception ex)
            {
                // A failed resume is only logged; the pending return and the UI refresh below
                // still run.
                Debug.LogWarning("Maç yeniden bağlantı bildirimi başarısız: " + ex.Message);
            }
        }

        // Resends a return that could not reach the hub while the connection was down.
        if (playerReturnNotificationPending)
        {
            await TryNotifyPlayerReturnedAsync();
        }

        // The status text and the loader refresh run through the queue, on the main thread.
        Enqueue(() =>
        {
            WriteStatus("Bağlantı yeniden kuruldu.");
            var loader = FindFirstObjectByType<OnlineMatchLoader>();
            if (loader != null)
                loader.RefreshAfterReconnect();
        });
    }

    // SignalR bazı ağ/bulut kesintilerinde tamamen Disconnected olabiliyor. O durumda
    // otomatik "kendi başına" tekrar Connected olmadığı için periyodik bir tutma döngüsü
    // ile yeniden kurup Register/Resume akışını tekrar çalıştırıyoruz.
    private void ScheduleClosedReconnectLoop()
    {
        // Allows one loop at a time and none after shutdown; a completed loop task may be
        // replaced.
        if (isShuttingDown || (closedReconnectLoop != null && !closedReconnectLoop.IsCompleted))
            return;

        closedReconnectLoop = ReconnectClosedConnectionAsync(lifetimeCancellation.Token);
    }

    /// <summary>
    /// Waits the retry policy's delay for attempt 0, 1, 2 and so on, then restarts the connection
    /// only while it is Disconnected; each start gets 10 seconds, and a successful start queues the
    /// full restore.
    /// </summary>
    private async Task ReconnectClosedConnectionAsync(CancellationToken cancellationToken)
    {
        int attempt = 0;

        while (!isShuttingDown && !cancellationToken.IsCancellationRequested)
        {
            // The post-increment passes 0 to the first call, so the first wait is whatever the
            // policy returns for attempt 0, and no wait at all when that is zero or less.
            var delay = PersistentSignalRRetryPolicy.GetDelay(attempt++);
            if (delay > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // Leaves without a restore when another path already has the connection connecting or
            // connected, such as EnsureConnectedForActionAsync or automatic reconnect.
            if (connection == null || connection.State != HubConnectionState.Disconnected)
                return;

            try
            {
                // Linked to the lifetime token so shutdown also stops the start; CancelAfter adds
                // the per-try limit.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                // On a per-try timeout the filtered catch below logs and loops again; when
                // shutdown cancels, the filter fails, the general catch logs, and the loop
                // condition ends the loop.
                await connection.StartAsync(timeout.Token);
                Enqueue(() => _ = RestoreAfterReconnectAsync());
                // Only a successful start ends the loop, and a failed start keeps it retrying; the
                // restore then runs on the main thread.
                break;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Deneme zaman aşımına uğradı; bağlantı kurulana kadar döngü yeni bir istek başlatır.
                Debug.LogWarning("SignalR yeniden bağlanma denemesi zaman aşımına uğradı.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("SignalR yeniden bağlanma denemesi başarısız: " + ex.Message);
            }
        }
    }

    // Eşleştirme sunucudan geliyor. Bunu kullanıcı manuel seçerse yanlış renk kaydı oluşur.
    public void SetMyColorFromMatch(CheckerColor color)
    {
        // The match assignment makes this client a player, so the spectator flag is cleared and
        // the color is stored as the text White or Black.
        MyColor = color;
        HasColor = true;

        PlayerPrefs.SetInt("IsSpectator", 0);
        PlayerPrefs.SetString("MyOnlineColor", color == CheckerColor.White ? "White" : "Black");
        PlayerPrefs.Save();

        // Not awaited; it returns quietly when the connection is down and only logs a hub error.
        _ = LeaveSpectatorMatchAsync();

        Debug.Log("MyColor match bilgisinden ayarlandı: " + MyColor.ToString());
    }

    public void ClearMyColorForSpectator()
    {
        // MyColor keeps its old value; HasColor false is the marker callers should check.
        HasColor = false;

        PlayerPrefs.DeleteKey("MyOnlineColor");
        PlayerPrefs.SetInt("IsSpectator", 1);
        PlayerPrefs.Save();

        Debug.Log("Oyuncu rengi temizlendi. İzleyici modu aktif.");
    }

    // Yeni bir maç başlamadan önce önceki maçın rengini ve maç referansını siler.
    // Aksi hâlde eski CurrentMatchId kalınca iptal RPC'si eski maça gidebilir.
    public void ClearCurrentMatchContext()
    {
        // Also clears the pending return flag, which stops a running return-notification loop at
        // its next check; PlayerId and CurrentGameType stay.
        HasColor = false;
        playerReturnNotificationPending = false;
        PlayerPrefs.DeleteKey("CurrentMatchId");
        PlayerPrefs.DeleteKey("MyOnlineColor");
        PlayerPrefs.DeleteKey("WhitePlayerId");
        PlayerPrefs.DeleteKey("BlackPlayerId");
        PlayerPrefs.DeleteKey("IsRandomMatch");
        PlayerPrefs.SetInt("IsSpectator", 0);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Makes sure the connection is up and the player registered, marks the search active, starts
    /// the 60-second timer, then asks the hub to join; a result other than Matched leaves the
    /// search running until RandomMatchFound, an error or the timer ends it.
    /// </summary>
    public async Task StartRandomMatchmakingAsync()
    {
        // A second start while one search is active is ignored.
        if (IsRandomMatchmaking) return;

        // The || short-circuits, so registration is tried only after the connection is confirmed;
        // a stored registration error message is shown when there is one.
        if (!await EnsureConnectedForActionAsync() || !await RegisterConnectedPlayerAsync())
        {
            SetRandomMatchmakingState(false, string.IsNullOrWhiteSpace(PlayerRegistrationError)
                ? "Sunucuya bağlanılamadı."
                : PlayerRegistrationError);
            return;
        }

        if (!Guid.TryParse(PlayerPrefs.GetString("PlayerId", string.Empty), out var playerId))
        {
            SetRandomMatchmakingState(false, "Oyuncu hesabı bulunamadı.");
            return;
        }

        // State and timer are set before the hub call, so the timer also runs while that call is
        // waiting.
        SetRandomMatchmakingState(true, "RAKİP ARANIYOR...");
        StartRandomSearchTimeout();

        try
        {
            string result = await connection.InvokeAsync<string>(
                "JoinRandomMatchmaking",
                playerId);

            // The comparison ignores case, so a reply such as matched also ends the search.
            if (string.Equals(result, "Matched", StringComparison.OrdinalIgnoreCase))
            {
                SetRandomMatchmakingState(false, "EŞLEŞME BULUNDU");
            }
        }
        catch (Exception ex)
        {
            SetRandomMatchmakingState(false, GetHubErrorMessage(ex));
        }
    }

    /// <summary>
    /// Clears the flag before anything is awaited, so a timer that checks IsRandomMatchmaking sees
    /// the search already ended; the hub is told only when connected and PlayerId parses.
    /// </summary>
    public async Task CancelRandomMatchmakingAsync()
    {
        if (!IsRandomMatchmaking) return;

        IsRandomMatchmaking = false;

        if (connection != null
            && connection.State == HubConnectionState.Connected
            && Guid.TryParse(PlayerPrefs.GetString("PlayerId", string.Empty), out var playerId))
        {
            try
            {
                await connection.InvokeAsync("CancelRandomMatchmaking", playerId);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Rastgele rakip araması iptal bildirimi başarısız: " + ex.Message);
            }
        }

        // Raises the cancelled event and stops the timer even when the hub call failed or was
        // skipped.
        SetRandomMatchmakingState(false, "Arama iptal edildi.");
    }

    // Hub olayı SignalR arka plan iş parçacığında gelir; abonelerin UI/Unity nesnesi
    // ürettikleri için mevcut ana iş parçacığı kuyruğuna aktarıyoruz.
    private void SetRandomMatchmakingState(bool searching, string message)
    {
        // Any stop also ends the timer; listeners get the change on the main thread through the
        // queue.
        IsRandomMatchmaking = searching;
        if (!searching)
            StopRandomSearchTimeout();

        Enqueue(() => RandomMatchmakingStateChanged?.Invoke(searching, message));
    }

    /// <summary>
    /// Cancels any earlier timer first, then links the new one to the lifetime token so OnDestroy
    /// stops it too.
    /// </summary>
    private void StartRandomSearchTimeout()
    {
        StopRandomSearchTimeout();
        randomSearchTimeout = CancellationTokenSource.CreateLinkedTokenSource(
            lifetimeCancellation.Token);
        _ = WaitForRandomSearchTimeoutAsync(randomSearchTimeout);
    }

    /// <summary>
    /// After 60 seconds, if this timer is still current and a search is active, it cancels the
    /// search; that raises the cancelled message and stops and disposes this timer, then the
    /// timeout message follows, so listeners see two events with the timeout one last.
    /// </summary>
    private async Task WaitForRandomSearchTimeoutAsync(CancellationTokenSource timer)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(RandomSearchTimeoutSeconds), timer.Token);
            // RandomMatchFound clears IsRandomMatchmaking without stopping the timer, so the timer
            // still fires and leaves here; the finally block then clears and disposes it.
            if (timer != randomSearchTimeout || !IsRandomMatchmaking) return;

            await CancelRandomMatchmakingAsync();
            SetRandomMatchmakingState(false, "60 SANİYEDE RAKİP BULUNAMADI");
        }
        catch (OperationCanceledException)
        {
            // Arama mesaj alındığında, uygulama kapandığında veya kullanıcı iptal ettiğinde beklenen şekilde durur.
        }
        finally
        {
            // Disposes only a timer that is still current; one taken by StopRandomSearchTimeout
            // has already been disposed there.
            if (timer == randomSearchTimeout)
            {
                randomSearchTimeout = null;
                timer.Dispose();
            }
        }
    }

    /// <summary>
    /// Takes the field and clears it before cancelling, so the waiting task's finally sees a
    /// different value and does not dispose the source a second time.
    /// </summary>
    private void StopRandomSearchTimeout()
    {
        var timer = randomSearchTimeout;
        randomSearchTimeout = null;
        if (timer == null) return;

        timer.Cancel();
        timer.Dispose();
    }

    /// <summary>
    /// Returns the known text itself when it appears anywhere in the exception message, dropping
    /// any text around it; a null exception or an unknown message yields the generic failure.
    /// </summary>
    private static string GetHubErrorMessage(Exception exception)
    {
        string message = exception?.Message ?? string.Empty;
        string[] knownMessages =
        {
            "Aktif maçınız varken rastgele rakip arayamazsınız.",
            "Bu hesap devam eden maçı başka bir cihazdan yönetiyor.",
            "Oyuncu bağlantısı doğrulanamadı."
        };

        foreach (string knownMessage in knownMessages)
        {
            if (message.Contains(knownMessage))
                return knownMessage;
        }

        return "Rastgele rakip araması başlatılamadı.";
    }

    /// <summary>
    /// Returns the hub's own bool; false also covers a down connection, stored ids that do not
    /// parse, and a call that throws.
    /// </summary>
    public async Task<bool> AbandonCurrentMatchAsync()
    {
        if (connection == null || connection.State != HubConnectionState.Connected)
            return false;

        if (!Guid.TryParse(PlayerPrefs.GetString("CurrentMatchId", ""), out var matchId)
            || !Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out var playerId))
        {
            return false;
        }

        try
        {
            return await connection.InvokeAsync<bool>("AbandonMatch", matchId, playerId);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Maçtan çıkış sunucuya bildirilemedi: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The pending flag is set before sending, so a later return is reported even when this
    /// background notice fails.
    /// </summary>
    public async Task NotifyPlayerBackgroundedAsync()
    {
        playerReturnNotificationPending = true;
        await NotifyMatchPresenceAsync("PlayerBackgrounded");
    }

    // Android arka plana geçişinden hemen sonra SignalR aktarımı kapanabilir. Bu durumda yeni bildirim
    // gönderimi WebSocket'in yeniden kurulmasını beklemek zorunda kalmasın diye yerel bir döngü de
    // dönüşü teslim etmeyi dener. Başarılı bildirim veya oyundan çıkış bekleyen denemeyi iptal eder.
    public Task NotifyPlayerReturnedAsync()
    {
        // Starts a loop only when none is running; otherwise callers share and await the running
        // loop.
        playerReturnNotificationPending = true;
        if (playerReturnNotificationLoop == null || playerReturnNotificationLoop.IsCompleted)
            playerReturnNotificationLoop = RetryPlayerReturnedNotificationAsync();

        return playerReturnNotificationLoop;
    }

    /// <summary>
    /// Tries PlayerReturned once per second until it reaches the hub, the flag is cleared, or
    /// shutdown cancels the delay.
    /// </summary>
    private async Task RetryPlayerReturnedNotificationAsync()
    {
        while (playerReturnNotificationPending && !isShuttingDown)
        {
            if (await TryNotifyPlayerReturnedAsync()) return;

            try
            {
                await Task.Delay(1000, lifetimeCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Clears the pending flag only after the hub call succeeds.
    /// </summary>
    private async Task<bool> TryNotifyPlayerReturnedAsync()
    {
        if (!await NotifyMatchPresenceAsync("PlayerReturned")) return false;
        playerReturnNotificationPending = false;
        return true;
    }

    /// <summary>
    /// Sends the named hub method with the stored match and player ids; returns true only when the
    /// call completes, and false when not connected, when either id fails to parse, or when the
    /// call throws.
    /// </summary>
    private async Task<bool> NotifyMatchPresenceAsync(string methodName)
    {
        if (connection == null || connection.State != HubConnectionState.Connected)
            return false;

        if (!Guid.TryParse(PlayerPrefs.GetString("CurrentMatchId", ""), out var matchId)
            || !Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out var playerId))
        {
            return false;
        }

        try
        {
            await connection.InvokeAsync(methodName, matchId, playerId);
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Maç bağlantı durumu sunucuya bildirilemedi: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Joins the live group of the stored match; registration is attempted first, but its result
    /// does not stop the join call.
    /// </summary>
    public async Task JoinCurrentMatchAsSpectatorAsync()
    {
        if (connection == null || connection.State != HubConnectionState.Connected)
        {
            Debug.LogWarning("SignalR bağlı değil. Seyirci maç grubuna katılamadı.");
            return;
        }

        if (!Guid.TryParse(PlayerPrefs.GetString("CurrentMatchId", ""), out var matchId))
        {
            Debug.LogWarning("Seyirci için geçerli CurrentMatchId bulunamadı.");
            return;
        }

        try
        {
            await RegisterConnectedPlayerAsync();
            await connection.InvokeAsync("JoinMatchAsSpectator", matchId);
            Debug.Log("Seyirci canlı maç grubuna katıldı: " + matchId);
        }
        catch (Exception ex)
        {
            Debug.LogError("Seyirci maç grubuna katılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns quietly while not connected; errors are only logged.
    /// </summary>
    public async Task LeaveSpectatorMatchAsync()
    {
        if (connection == null || connection.State != HubConnectionState.Connected) return;
        try
        {
            await connection.InvokeAsync("LeaveMatchAsSpectator");
            Debug.Log("Eski izleyici maç aboneliğinden çıkıldı.");
        }
        catch (Exception ex)
        {
            Debug.LogWarning("İzleyici maç aboneliğinden çıkılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Registers all server callbacks on the current connection; each callback runs on a SignalR
    /// thread and only queues its work for Update, and several drop events whose match id differs
    /// from the stored CurrentMatchId.
    /// </summary>
    private void RegisterServerEvents()
    {
        connection.On<string, int, int, int, bool>(
            "HandFinished",
            (winnerColor, score, whiteScore, blackScore, matchFinished) =>
            {
                Enqueue(() =>
                {
                    // Any text other than White is read as Black.
                    CheckerColor winner = winnerColor == "White" ? CheckerColor.White : CheckerColor.Black;

                    if (GameController.Instance != null)
                        GameController.Instance.ApplyOnlineHandFinished(winner, score, whiteScore, blackScore, matchFinished);
                });
            }
        );

        connection.On<Guid, string>(
            "LiveBoardStateReceived",
            (matchId, snapshotJson) =>
            {
                Enqueue(() =>
                {
                    // Compares the default Guid text form with the stored id, which the match
                    // handlers here also write with ToString, so an event for an older match is
                    // dropped.
                    if (PlayerPrefs.GetString("CurrentMatchId", "") != matchId.ToString())
                        return;

                    if (BoardSetup.Instance == null)
                        return;

                    // A null result, for example from JSON that maps to nothing, is logged and
                    // skipped.
                    GameSnapshot snapshot = JsonUtility.FromJson<GameSnapshot>(snapshotJson);

                    if (snapshot == null)
                    {
                        Debug.LogWarning("Canlı tahta snapshot okunamadı.");
                        return;
                    }

                    BoardSetup.Instance.ApplyRemoteBoardState(snapshot);
                    Debug.Log("Rakibin canlı hamlesi tahtaya uygulandı.");
                });
            }
        );

        connection.On<Guid>(
            "ChallengeListChanged",
            (groupId) =>
            {
                Enqueue(() =>
                {
                    // Reloads the challenge list only when the event is for the group stored as
                    // selected and the lobby scene is active.
                    if (PlayerPrefs.GetString("SelectedGroupId", "") != groupId.ToString())
                        return;

                    if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "GroupLobby")
                        return;

                    GroupLobbyController lobby = FindFirstObjectByType<GroupLobbyController>();

                    if (lobby != null)
                        lobby.LoadActiveChallenges();

                    Debug.Log("Challenge listesi SignalR ile yenilendi.");
                });
            }
        );

        connection.On<Guid, int, int, Guid, DateTime, int>(
            "DiceRolledForMatch",
            (matchId, die1, die2, turnPlayerId, turnStartedAt, turnDurationSeconds) =>
            {
                Enqueue(() =>
                {
                    // Dice for a match other than the stored one are ignored.
                    if (PlayerPrefs.GetString("CurrentMatchId", "") != matchId.ToString())
                        return;

                    if (GameController.Instance != null)
                        GameController.Instance.SetOnlineDiceForMatch(
                            die1,
                            die2,
                            turnPlayerId.ToString(),
                            turnStartedAt,
                            turnDurationSeconds);
                });
            }
        );

        connection.On<Guid, Guid>(
            "MatchPlayerReady",
            (matchId, readyPlayerId) =>
            {
                Enqueue(() =>
                {
                    if (PlayerPrefs.GetString("CurrentMatchId", "") != matchId.ToString())
                        return;

                    if (GameController.Instance != null)
                        GameController.Instance.OnMatchPlayerReady(readyPlayerId.ToString());
                });
            }
        );

        connection.On<Guid, int, int, Guid, DateTime, int>(
            "MatchActivated",
            (matchId, die1, die2, turnPlayerId, turnStartedAt, turnDurationSeconds) =>
            {
                Enqueue(() =>
                {
                    if (PlayerPrefs.GetString("CurrentMatchId", "") != matchId.ToString())
                        return;

                    if (GameController.Instance != null)
                        GameController.Instance.OnOnlineMatchActivated(
                            die1,
                            die2,
                            turnPlayerId.ToString(),
                            turnStartedAt,
                            turnDurationSeconds);
                });
            }
        );

        connection.On<Guid>(
            "MatchStarted",
            (matchId) =>
            {
                Enqueue(() =>
                {
                    // Overwrites any stored match and marks it as a non-random backgammon match
                    // before loading the game scene.
                    PlayerPrefs.SetString("CurrentMatchId", matchId.ToString());
                    PlayerPrefs.SetInt("IsRandomMatch", 0);
                    PlayerPrefs.SetString("CurrentGameType", AppGameType.Backgammon.ToString());
                    PlayerPrefs.Save();

                    WriteStatus("Maç başladı:\n" + matchId);
                    Debug.Log("MatchStarted alındı. Game sahnesi yükleniyor: " + matchId);

                    UnityEngine.SceneManagement.SceneManager.LoadScene("BackgammonGame");
                });
            }
        );

        connection.On(
            "ResignOfferRejected",
            () =>
            {
                Enqueue(() =>
                {
                    if (GameController.Instance != null)
                    {
                        GameController.Instance.OnResignOfferRejected();
                    }
                });
            }
        );

        connection.On<Guid, Guid, int>(
            "ResignOfferReceived",
            (matchId, resigningPlayerId, score) =>
            {
                Enqueue(() =>
                {
                    if (GameController.Instance != null)
                    {
                        GameController.Instance.OnResignOfferReceived(resigningPlayerId.ToString(), score);
                    }
                });
            }
        );

        connection.On<string>(
            "BoardSnapshotReceived",
            (snapshotJson) =>
            {
                Enqueue(() =>
                {
                    // Unlike the live board event, this snapshot is applied without a match id
                    // check.
                    GameSnapshot snapshot = JsonUtility.FromJson<GameSnapshot>(snapshotJson);

                    if (snapshot == null)
                    {
                        Debug.LogWarning("Snapshot okunamadı.");
                        return;
                    }

                    if (BoardSetup.Instance != null)
                        BoardSetup.Instance.ApplyRemoteBoardState(snapshot);

                    Debug.Log("Board snapshot kimlikli canlı yerleşimle uygulandı.");
                });
            }
        );

        connection.On<int>(
            "OpponentDisconnected",
            (seconds) =>
            {
                Enqueue(() =>
                {
                    // The hub's seconds value is passed on to the connection-lost display.
                    WriteStatus("Rakip bağlantısını kaybetti.");

                    if (GameController.Instance != null)
                    {
                        GameController.Instance.ShowConnectionLost(seconds);
                    }

                    Debug.Log("Rakip bağlantısı koptu. Bekleme süresi: " + seconds + " saniye.");
                });
            }
        );

        connection.On(
            "OpponentReconnected",
            () =>
            {
                Enqueue(() =>
                {
                    WriteStatus("Rakip yeniden bağlandı.");

                    if (GameController.Instance != null)
                    {
                        GameController.Instance.HideConnectionLost();
                    }

                    Debug.Log("Rakip yeniden bağlandı.");
                });
            }
        );

        connection.On<Guid, Guid, Guid, int>(
            "RandomMatchFound",
            (matchId, whitePlayerId, blackPlayerId, readySeconds) =>
            {
                // Cleared right away on the SignalR thread, before the queued action runs; the
                // search timer is left running and ends itself when it fires.
                IsRandomMatchmaking = false;
                Enqueue(() =>
                {
                    // Stores the new match ids and colors' player ids, and clears the spectator
                    // flag, before any scene loads read them.
                    PlayerPrefs.SetString("CurrentMatchId", matchId.ToString());
                    PlayerPrefs.SetString("CurrentGameType", AppGameType.Backgammon.ToString());
                    PlayerPrefs.SetString("WhitePlayerId", whitePlayerId.ToString());
                    PlayerPrefs.SetString("BlackPlayerId", blackPlayerId.ToString());
                    PlayerPrefs.SetInt("IsSpectator", 0);
                    PlayerPrefs.SetInt("IsRandomMatch", 1);
                    PlayerPrefs.Save();

                    // Raised directly inside the queued action, since that already runs on the
                    // main thread, rather than through SetRandomMatchmakingState.
                    RandomMatchmakingStateChanged?.Invoke(false, "EŞLEŞME BULUNDU");
                    Debug.Log("Rastgele rakip bulundu. Hazır olma süresi: " + readySeconds + " saniye.");

                    // The game scene loads only when it is not already active.
                    if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "BackgammonGame")
                        UnityEngine.SceneManagement.SceneManager.LoadScene("BackgammonGame");
                });
            }
        );

        connection.On<string>(
            "RandomMatchCancelled",
            (message) =>
            {
                // Also cleared off the main thread; the queued action then wipes the stored match
                // and leaves the game scene for the main menu.
                IsRandomMatchmaking = false;
                Enqueue(() =>
                {
                    ClearCurrentMatchContext();
                    RandomMatchmakingStateChanged?.Invoke(false, message);
                    Debug.LogWarning(message);

                    if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "BackgammonGame")
                        UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
                });
            }
        );
    }



    /// <summary>
    /// Awaitable turn end; Guid.Parse runs inside the try, so an id that is not a Guid becomes a
    /// logged error and false.
    /// </summary>
    public async Task<bool> RequestEndTurnForMatchAsync()
    {
        if (connection == null || connection.State != HubConnectionState.Connected)
            return false;

        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");

        if (string.IsNullOrWhiteSpace(matchIdText) || string.IsNullOrWhiteSpace(playerIdText))
        {
            Debug.LogWarning("MatchId veya PlayerId yok. Sıra değiştirilemedi.");
            return false;
        }

        try
        {
            await connection.InvokeAsync(
                "EndTurnForMatch",
                Guid.Parse(matchIdText),
                Guid.Parse(playerIdText)
            );

            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError("Match sıra değiştirme hatası: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Fire-and-forget; a blank id returns early, and a failed invoke or parse is caught and
    /// logged.
    /// </summary>
    public async void RequestNewHandDiceForMatch()
    {
        if (connection == null) return;

        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");

        if (string.IsNullOrWhiteSpace(matchIdText) || string.IsNullOrWhiteSpace(playerIdText))
        {
            Debug.LogWarning("MatchId veya PlayerId yok. Yeni el zarı istenemedi.");
            return;
        }

        try
        {
            await connection.InvokeAsync(
                "NewHandDiceForMatch",
                Guid.Parse(matchIdText),
                Guid.Parse(playerIdText)
            );
        }
        catch (Exception ex)
        {
            Debug.LogError("Yeni el zarı isteme hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Same pattern as the new-hand request, but a blank id returns with no log.
    /// </summary>
    public async void ReportTurnTimeoutForMatch()
    {
        if (connection == null) return;

        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");
        if (string.IsNullOrWhiteSpace(matchIdText) || string.IsNullOrWhiteSpace(playerIdText)) return;

        try
        {
            await connection.InvokeAsync("TurnTimeoutForMatch", Guid.Parse(matchIdText), Guid.Parse(playerIdText));
        }
        catch (Exception ex)
        {
            Debug.LogError("Süre bitişi gönderme hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// The winner is sent as the text White or Black with the hand score.
    /// </summary>
    public async void SendHandFinished(CheckerColor winner, int score)
    {
        if (connection == null) return;

        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");
        string winnerText = winner == CheckerColor.White ? "White" : "Black";

        if (string.IsNullOrWhiteSpace(matchIdText) || string.IsNullOrWhiteSpace(playerIdText))
        {
            Debug.LogWarning("MatchId veya PlayerId yok. El bitişi gönderilemedi.");
            return;
        }

        try
        {
            await connection.InvokeAsync(
                "HandFinishedForMatch",
                Guid.Parse(matchIdText),
                Guid.Parse(playerIdText),
                winnerText,
                score
            );
        }
        catch (Exception ex)
        {
            Debug.LogError("Match el bitişi gönderme hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns without a call when either stored id is blank or fails to parse; the hub call is
    /// awaited with no local catch.
    /// </summary>
    public async void SendResignForMatch(int score)
    {
        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");

        if (string.IsNullOrWhiteSpace(matchIdText) || string.IsNullOrWhiteSpace(playerIdText))
            return;

        if (!Guid.TryParse(matchIdText, out Guid matchId))
            return;

        if (!Guid.TryParse(playerIdText, out Guid playerId))
            return;

        await connection.InvokeAsync(
            "ResignForMatch",
            matchId,
            playerId,
            score
        );
    }

    /// <summary>
    /// The snapshot is checked before any id is read, so an invalid board never reaches the hub;
    /// the send is fire-and-forget and errors are only logged.
    /// </summary>
    public async void SendLiveBoardState(string snapshotJson)
    {
        if (connection == null || connection.State != HubConnectionState.Connected)
            return;

        if (!IsSnapshotSafeToSend(snapshotJson, "canlı tahta gönderimi"))
            return;

        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");

        if (!Guid.TryParse(matchIdText, out Guid matchId))
            return;

        if (!Guid.TryParse(playerIdText, out Guid playerId))
            return;

        try
        {
            await connection.InvokeAsync(
                "SendLiveBoardStateForMatch",
                matchId,
                playerId,
                snapshotJson
            );
        }
        catch (Exception ex)
        {
            Debug.LogError("Canlı tahta gönderme hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Awaitable end-of-turn snapshot; true only after the hub accepts it, false for a down
    /// connection, an invalid snapshot, blank ids or a failed call.
    /// </summary>
    public async Task<bool> SendBoardSnapshotAsync(string snapshotJson)
    {
        if (connection == null || connection.State != HubConnectionState.Connected)
            return false;

        if (!IsSnapshotSafeToSend(snapshotJson, "tur-sonu snapshot gönderimi"))
            return false;

        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");

        if (string.IsNullOrWhiteSpace(matchIdText) || string.IsNullOrWhiteSpace(playerIdText))
        {
            Debug.LogWarning("MatchId veya PlayerId yok. Snapshot gönderilemedi.");
            return false;
        }

        try
        {
            await connection.InvokeAsync(
                "SendBoardSnapshotForMatch",
                Guid.Parse(matchIdText),
                Guid.Parse(playerIdText),
                snapshotJson
            );

            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError("Match snapshot gönderme hatası: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Steps run in order: make sure a connection exists, parse both ids, register the player, then
    /// send ReadyForMatch; every failure reaches the game controller through NotifyReadyFailed.
    /// </summary>
    public async void ReadyForCurrentMatch()
    {
        if (!await EnsureConnectedForActionAsync())
        {
            Debug.LogError("Hazır bilgisi gönderilemedi: SignalR bağlı değil.");
            NotifyReadyFailed();
            return;
        }

        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");

        if (!Guid.TryParse(matchIdText, out Guid matchId) || !Guid.TryParse(playerIdText, out Guid playerId))
        {
            Debug.LogError("Hazır bilgisi gönderilemedi: maç veya oyuncu kimliği geçersiz.");
            NotifyReadyFailed();
            return;
        }

        try
        {
            if (!await RegisterConnectedPlayerAsync())
            {
                NotifyReadyFailed(PlayerRegistrationError);
                return;
            }

            await connection.InvokeAsync("ReadyForMatch", matchId, playerId);
        }
        catch (Exception ex)
        {
            Debug.LogError("Oyuna başlama hazır bilgisi gönderilemedi: " + ex.Message);
            // The ready error is mapped with the registration mapper, so an other-device or
            // session message from the hub gives the matching text.
            NotifyReadyFailed(GetRegistrationError(ex));
        }
    }

    /// <summary>
    /// Returns true when the connection is or becomes Connected; inside the gate it waits while
    /// connecting or reconnecting, and starts the connection itself only when it is Disconnected.
    /// </summary>
    private async Task<bool> EnsureConnectedForActionAsync()
    {
        if (connection == null || isShuttingDown)
            return false;

        await actionConnectionGate.WaitAsync();
        try
        {
            if (connection.State == HubConnectionState.Connected)
                return true;

            // Bağlanma veya yeniden bağlanma sürüyor olabilir; önce onun sonucunu kısa süre bekleriz.
            for (int i = 0; i < 90 && connection.State != HubConnectionState.Disconnected; i++)
            {
                if (connection.State == HubConnectionState.Connected)
                    return true;

                await Task.Delay(100);
            }

            if (connection.State == HubConnectionState.Connected)
                return true;

            // Still Connecting or Reconnecting after the wait counts as failure instead of
            // starting a second connection.
            if (connection.State != HubConnectionState.Disconnected)
                return false;

            // A Disconnected connection gets eight seconds to start; a timeout throws and the
            // catch returns false.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await connection.StartAsync(timeout.Token);
            return connection.State == HubConnectionState.Connected;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("İşlem için SignalR bağlantısı kurulamadı: " + ex.Message);
            return false;
        }
        finally
        {
            // Released in finally so one failed or timed-out caller does not block the next.
            actionConnectionGate.Release();
        }
    }

    /// <summary>
    /// Queued because callers may be on a thread-pool continuation; an empty message is passed
    /// through unchanged.
    /// </summary>
    private void NotifyReadyFailed(string message = "")
    {
        Enqueue(() =>
        {
            if (GameController.Instance != null)
                GameController.Instance.ApplyOnlineReadyError(message);
        });
    }

    // Tüm online snapshot gönderim noktaları (canlı tahta + tur sonu snapshot) ortak bir guard'dan
    // geçiriliyor: bozuk tahta (ör. 31 pul) hub'a hiç ulaşmıyor.
    private bool IsSnapshotSafeToSend(string snapshotJson, string context)
    {
        // Returns true only when the text is not blank, parses with JsonUtility, and BoardSetup
        // reports the snapshot valid; each refusal is logged with the context text.
        if (string.IsNullOrWhiteSpace(snapshotJson))
        {
            Debug.LogError(context + " engellendi: snapshot boş.");
            return false;
        }

        GameSnapshot snapshot;
        try
        {
            snapshot = JsonUtility.FromJson<GameSnapshot>(snapshotJson);
        }
        catch (Exception ex)
        {
            Debug.LogError(context + " engellendi: " + ex.Message);
            return false;
        }

        // Without a BoardSetup in the scene nothing can be checked, so nothing is sent.
        if (BoardSetup.Instance == null)
        {
            Debug.LogError(context + " engellendi: BoardSetup yok.");
            return false;
        }

        if (!BoardSetup.Instance.IsSnapshotValid(snapshot, context))
        {
            Debug.LogError(context + " engellendi; bozuk pul sayısı sunucuya gönderilmedi.");
            return false;
        }

        return true;
    }
    /// <summary>
    /// Any thread may call this; the lock matches the one in Update.
    /// </summary>
    private void Enqueue(Action action)
    {
        lock (mainThreadQueue)
        {
            mainThreadQueue.Enqueue(action);
        }
    }

    /// <summary>
    /// In the main menu the label is blanked and the debug panel skipped, but the text is still
    /// logged.
    /// </summary>
    private void WriteStatus(string text)
    {
        bool isMainMenu = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu";

        if (statusText != null)
            statusText.text = isMainMenu ? string.Empty : text;

        if (!isMainMenu && OnlineDebugUI.Instance != null)
            OnlineDebugUI.Instance.Write(text);

        Debug.Log(text);
    }

    private void ClearVisibleStatus()
    {
        if (statusText != null)
            statusText.text = string.Empty;
    }

    /// <summary>
    /// Shutdown order: set the flag so Closed is ignored and loops stop, stop the search timer,
    /// cancel shared waits, clear Instance, then stop and dispose the connection; the lifetime
    /// source is disposed on every path.
    /// </summary>
    private async void OnDestroy()
    {
        // Duplicates destroyed in Awake leave the live instance and its connection untouched.
        if (Instance != this) return;

        isShuttingDown = true;
        StopRandomSearchTimeout();
        lifetimeCancellation.Cancel();
        Instance = null;

        if (connection == null)
        {
            lifetimeCancellation.Dispose();
            return;
        }

        try
        {
            await connection.StopAsync();
            await connection.DisposeAsync();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("SignalR kapanış hatası: " + ex.Message);
        }
        finally
        {
            connection = null;
            lifetimeCancellation.Dispose();
        }
    }

    /// <summary>
    /// Sends DebugStartMatch with the two fixed ids below; errors are only logged.
    /// </summary>
    public async void DebugStartMatch()
    {
        if (connection == null) return;

        Guid whiteId = Guid.Parse("1c249ede-c2c5-434f-9802-5efdc6e2662c");
        Guid blackId = Guid.Parse("c1c832d5-b366-4221-a7b3-e91bcd304798");

        try
        {
            await connection.InvokeAsync("DebugStartMatch", whiteId, blackId);
        }
        catch (Exception ex)
        {
            Debug.LogError("Debug match başlatma hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns without a call when either stored id fails to parse.
    /// </summary>
    public async void SendResignOfferForMatch(int score)
    {
        Debug.Log("SendResignOfferForMatch çağrıldı. score = " + score);

        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");

        if (!Guid.TryParse(matchIdText, out Guid matchId))
            return;

        if (!Guid.TryParse(playerIdText, out Guid playerId))
            return;

        await connection.InvokeAsync(
            "OfferResignForMatch",
            matchId,
            playerId,
            score
        );
    }

    /// <summary>
    /// All three ids must parse, including the resigning player's id text from the offer event,
    /// before the reply is sent with its score and answer.
    /// </summary>
    public async void RespondResignOfferForMatch(string resigningPlayerIdText, int score, bool accepted)
    {
        string matchIdText = PlayerPrefs.GetString("CurrentMatchId", "");
        string playerIdText = PlayerPrefs.GetString("PlayerId", "");

        if (!Guid.TryParse(matchIdText, out Guid matchId))
            return;

        if (!Guid.TryParse(playerIdText, out Guid playerId))
            return;

        if (!Guid.TryParse(resigningPlayerIdText, out Guid resigningPlayerId))
            return;

        await connection.InvokeAsync(
            "RespondResignOfferForMatch",
            matchId,
            playerId,
            resigningPlayerId,
            score,
            accepted
        );
    }
}
