// Stand-in for the TikTok Business SDK types that src/SDK uses and does not hold: called members only.
// Nothing here talks to TikTok; events keep their name, id and properties.
using System.Collections.Generic;

namespace SDK
{
    public class TikTokBaseEvent
    {
        private readonly string eventName;
        private readonly string eventId;
        private readonly Dictionary<string, object> properties;

        public TikTokBaseEvent(string eventName, Dictionary<string, object> properties, string eventId)
        {
            this.eventName = eventName;
            this.eventId = eventId;
            this.properties = properties ?? new Dictionary<string, object>();
        }

        public void AddProperty(string key, object value) => properties[key] = value;
    }

    public sealed class TikTokConfig
    {
        private readonly string appId;
        private readonly string tikTokAppId;

        public TikTokConfig(string appId, string tikTokAppId)
        {
            this.appId = appId;
            this.tikTokAppId = tikTokAppId;
        }
    }

    public enum TTCurrency { USD, EUR, TRY }

    public static class TikTokEventConstants
    {
        public static string GetCurrency(TTCurrency currency) => currency.ToString();
    }

    public sealed class TikTokContentParams
    {
        public Dictionary<string, object> DictionaryValue() => new Dictionary<string, object>();
    }
}
