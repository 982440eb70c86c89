using System;
using UnityEngine;

/// <summary>
/// Top banner ad of the game scenes (SceneThemeCoordinator adds it to "TopBannerAdSafeArea" when
/// AdsConfig.Enabled) and the ad consent flow behind the Settings "REKLAM GİZLİLİĞİ" button.
/// The ad SDK (banner and consent form) is not part of this build: AdSdkStandIn at the bottom of
/// this file is a plain stand-in for it; it loads no banner, so the banner height stays 0, and it
/// answers the consent question from its own setting.
/// </summary>
public sealed class GoogleTestBannerController : MonoBehaviour
{
    /// <summary>
    /// Raised whenever the consent answer says privacy options became required or not required.
    /// </summary>
    public static event Action PrivacyOptionsStatusChanged;

    public static bool PrivacyOptionsRequired { get; private set; }

    /// <summary>
    /// Height in screen pixels of the banner on screen; 0 while none is loaded.
    /// </summary>
    public static float LoadedBannerHeightPixels { get; private set; }

    private static bool consentFlowStarted;

    public static void EnsureConsentFlowStarted()
    {
        // The consent information is requested once per launch; later answers arrive through
        // the SDK's change notification.
        if (consentFlowStarted)
            return;

        consentFlowStarted = true;
        AdSdkStandIn.ConsentInfoChanged += ReadConsentStatus;
        AdSdkStandIn.RequestConsentInfoUpdate(ReadConsentStatus);
    }

    public static void ShowPrivacyOptions()
    {
        // The player may change the answer in the form, so the status is read again afterwards.
        AdSdkStandIn.ShowPrivacyOptionsForm(ReadConsentStatus);
    }

    private static void ReadConsentStatus()
    {
        bool required = AdSdkStandIn.PrivacyOptionsRequired;
        if (required == PrivacyOptionsRequired)
            return;

        PrivacyOptionsRequired = required;
        PrivacyOptionsStatusChanged?.Invoke();
    }

    private void Start()
    {
        if (!AdsConfig.Enabled)
            return;

        EnsureConsentFlowStarted();
        AdSdkStandIn.LoadBanner(height => LoadedBannerHeightPixels = height);
    }

    private void OnDestroy()
    {
        LoadedBannerHeightPixels = 0f;
    }

    /// <summary>
    /// Stand-in for the ad SDK and its consent library: no ads are served, so a banner request
    /// never fills; the consent answer is this class's own setting (false unless set), and
    /// changing it raises the change notification the SDK would give.
    /// </summary>
    public static class AdSdkStandIn
    {
        private static bool privacyOptionsRequired;

        public static event Action ConsentInfoChanged;

        public static int PrivacyOptionsFormsShown { get; private set; }

        public static bool PrivacyOptionsRequired
        {
            get { return privacyOptionsRequired; }
            set
            {
                privacyOptionsRequired = value;
                ConsentInfoChanged?.Invoke();
            }
        }

        public static void RequestConsentInfoUpdate(Action completed)
        {
            completed?.Invoke();
        }

        public static void ShowPrivacyOptionsForm(Action closed)
        {
            PrivacyOptionsFormsShown++;
            Debug.Log("Reklam gizlilik seçenekleri formu gösterildi.");
            closed?.Invoke();
        }

        public static void LoadBanner(Action<float> loaded)
        {
            Debug.Log("Reklam yüklenemedi: reklam SDK'sı bu yapıda yok.");
            loaded?.Invoke(0f);
        }
    }
}
