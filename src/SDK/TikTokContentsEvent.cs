/*
 * Builds a TikTok contents event by adding optional properties to the base event. Each setter
 * writes one property key. The string and array setters skip null input, so a missing value leaves
 * its key out instead of storing null.
 */
using System.Collections.Generic;

namespace SDK {
	public class TikTokContentsEvent : TikTokBaseEvent {
		public TikTokContentsEvent(string eventName, Dictionary<string, object> properties, string eventId) : base(eventName, properties, eventId) {
		}

		public void SetDescription(string description) {
			if (description != null) {
				AddProperty("description", description);
			}
		}

		/// <summary>
		/// The currency is added only when the constants lookup returns a code; otherwise the key
		/// stays unset.
		/// </summary>
		public void SetCurrency(TTCurrency currency) {
			string currencyCode = TikTokEventConstants.GetCurrency(currency);
			if (currencyCode != null) {
				AddProperty("currency", currencyCode);
			}
		}

		/// <summary>
		/// The value is always written, because a double cannot be null.
		/// </summary>
		public void SetValue(double value) {
			AddProperty("value", value);
		}

		public void SetContentType(string contentType) {
			if (contentType != null) {
				AddProperty("content_type", contentType);
			}
		}

		public void SetContentId(string contentId) {
			if (contentId != null) {
				AddProperty("content_id", contentId);
			}
		}

		/// <summary>
		/// Each content parameter is converted to its dictionary form, keeping the array order, and
		/// the list is stored under one key.
		/// </summary>
		public void SetContents(TikTokContentParams[] contents) {
			if (contents == null) {
				return;
			}

			var contentDictionaries = new Dictionary<string, object>[contents.Length];
			for (int i = 0; i < contents.Length; i++) {
				contentDictionaries[i] = contents[i].DictionaryValue();
			}
			AddProperty("contents", contentDictionaries);
		}
	}
}
