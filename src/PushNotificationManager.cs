using System.Collections;
using UnityEngine;

/// <summary>
/// Keeps this device registered with the game server for push notifications (through
/// PushDeviceApi, with the player's notifications preference) and keeps the app icon badge count.
/// The platform push service is not part of this build: PlatformPushService at the bottom of this
/// file is a plain stand-in for it (a device token derived from the device id, an icon badge that
/// is only remembered).
/// </summary>
public sealed class PushNotificationManager : MonoBehaviour
{
    public static PushNotificationManager Instance { get; private set; }

    private static int applicationBadgeCount;
    private bool registering;
    private bool registerAgain;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void EnsurePersistentInstance()
    {
        if (Instance != null) return;
        new GameObject("PushNotificationManager").AddComponent<PushNotificationManager>();
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
        AppPreferences.NotificationsChanged += OnNotificationsChanged;
    }

    private void Start()
    {
        // A registered player signed in on an earlier launch is registered again, since the
        // platform may have issued a new device token.
        if (HasRegisteredSession())
            RegisterCurrentDevice();
    }

    private void OnDestroy()
    {
        if (Instance != this) return;
        AppPreferences.NotificationsChanged -= OnNotificationsChanged;
        Instance = null;
    }

    public void RegisterCurrentDevice()
    {
        // A request asked for while one is running is sent once more afterwards, so the server
        // ends with the latest preference.
        if (registering)
        {
            registerAgain = true;
            return;
        }

        StartCoroutine(Register());
    }

    /// <summary>
    /// Negative counts are shown as zero.
    /// </summary>
    public static void SetApplicationBadgeCount(int count)
    {
        count = Mathf.Max(0, count);
        if (count == applicationBadgeCount) return;
        applicationBadgeCount = count;
        PlatformPushService.SetIconBadge(count);
    }

    private IEnumerator Register()
    {
        registering = true;
        do
        {
            registerAgain = false;
            string token = PlatformPushService.GetDeviceToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                Debug.LogWarning("Bildirim anahtarı alınamadı; cihaz bildirimlere kaydedilmedi.");
                break;
            }

            yield return PushDeviceApi.Register(token, AppPreferences.NotificationsEnabled, (success, badgeCount, activeChallengeIds) =>
            {
                if (success)
                    SetApplicationBadgeCount(badgeCount);
            });
        }
        while (registerAgain);
        registering = false;
    }

    private void OnNotificationsChanged(bool enabled)
    {
        // The server keeps the preference per device, so a change is sent at once.
        if (HasRegisteredSession())
            RegisterCurrentDevice();
    }

    private static bool HasRegisteredSession()
    {
        return !GuestAccount.IsGuest
            && !string.IsNullOrWhiteSpace(PlayerPrefs.GetString("PlayerId", string.Empty))
            && !string.IsNullOrWhiteSpace(PlayerPrefs.GetString("AccountSessionToken", string.Empty));
    }

    /// <summary>
    /// Stand-in for the platform push service (FCM / APNs): the device token is derived from the
    /// device id, and the icon badge is only remembered.
    /// </summary>
    public static class PlatformPushService
    {
        public static int IconBadge { get; private set; }

        public static string GetDeviceToken()
        {
            return "push-" + SystemInfo.deviceUniqueIdentifier;
        }

        public static void SetIconBadge(int count)
        {
            IconBadge = count;
        }
    }
}
