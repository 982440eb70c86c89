/*
 * Stands in for the TikTok business interface on unsupported platforms. Each method either does
 * nothing or returns an empty or zero result, and completion callbacks are invoked at once, so
 * callers waiting on them still continue.
 */
using UnityEngine;

namespace SDK {
	internal sealed class UnsupportedTikTokBusinessImp : ITikTokBusiness {
		private const string Message = "TikTok SDK bu platformda devre dışı.";

		public void InitializeSdk(TikTokConfig config) {
		}

		/// <summary>
		/// This reports failure right away, with code -1 and the fixed message.
		/// </summary>
		public void InitializeSdk(TikTokConfig config, System.Action<bool, int, string> completionHandler) {
			completionHandler?.Invoke(false, -1, Message);
		}

		/// <summary>
		/// An empty deeplink is returned together with the same failure code and message.
		/// </summary>
		public void FetchDeferredDeeplink(System.Action<string, int, string> completionHandler) {
			completionHandler?.Invoke(string.Empty, -1, Message);
		}

		public void Identify(string externalId, string externalUserName, string phoneNumber, string email) {
		}

		public void Logout() {
		}

		public void TrackTTEvent(TikTokBaseEvent baseEvent) {
		}

		public void StartTrack() {
		}

		/// <summary>
		/// The callback always receives 0 as its status.
		/// </summary>
		public void IOS_requestTrackingAuthorization(System.Action<ulong> completionHandler) {
			completionHandler?.Invoke(0);
		}

		public string IOS_GetAdvertisingIdentifier() {
			return string.Empty;
		}
	}
}
