using SDK;
using UnityEngine;

/// <summary>
/// Starts TikTok app events once per launch and reports completed registrations. The build holds
/// only the implementation for platforms the TikTok SDK does not support, so every call goes to
/// UnsupportedTikTokBusinessImp.
/// </summary>
public static class TikTokAppEventsInitializer
{
    private const string AppId = "YOUR_TIKTOK_APP_ID";
    private const string TikTokAppId = "YOUR_TIKTOK_APP_ID";
    private const string RegistrationEvent = "Registration";

    private static ITikTokBusiness business;

    public static void TrackRegistration(string playerId)
    {
        if (string.IsNullOrWhiteSpace(playerId))
            return;

        // The player id doubles as the event id, so a registration reported twice counts once.
        EnsureInitialized().TrackTTEvent(new TikTokBaseEvent(RegistrationEvent, null, "registration-" + playerId));
        Debug.Log("TikTok olayı gönderildi: " + RegistrationEvent);
    }

    private static ITikTokBusiness EnsureInitialized()
    {
        if (business != null)
            return business;

        business = new UnsupportedTikTokBusinessImp();
        business.InitializeSdk(new TikTokConfig(AppId, TikTokAppId), (success, code, message) =>
        {
            if (success)
                business.StartTrack();
            else
                Debug.Log("TikTok olayları başlatılamadı (" + code + "): " + message);
        });
        return business;
    }
}
