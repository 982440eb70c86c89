/*
 * Interface to the TikTok Business SDK. It covers start-up with an optional completion callback,
 * fetching a deferred deep link, identifying a user and logging out, and event tracking. Two
 * iOS-only calls cover tracking authorization and the advertising id.
 */
using System;

namespace SDK
{
    public interface ITikTokBusiness
    {
        void InitializeSdk(TikTokConfig config);
        void InitializeSdk(TikTokConfig config, Action<bool, int, string> completionHandler);
        void FetchDeferredDeeplink(Action<string, int, string> completionHandler);
        void Identify(string externalId, string externalUserName, string phoneNumber, string email);
        void Logout();
        void TrackTTEvent(TikTokBaseEvent baseEvent);
        void StartTrack();
        void IOS_requestTrackingAuthorization(Action<ulong> completionHandler);
        string IOS_GetAdvertisingIdentifier();
    }
}
