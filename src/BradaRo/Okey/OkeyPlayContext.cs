/*
 * Keeps the current Okey match mode in PlayerPrefs so it survives scene loads: an online match id,
 * a local loopback test or a spectator flag, plus shared keys that King, chat and scoring paths
 * also read. The Begin methods overwrite the flags and Clear removes them, and each change is
 * saved at once.
 */
using UnityEngine;

namespace BradaRo.Okey
{
    public static class OkeyPlayContext
    {
        const string MatchKey = "OkeyOnlineMatchId";
        const string LoopbackKey = "OkeyLoopbackTest";
        const string VariantKey = "OkeyOnlineVariant";
        const string SharedMatchKey = "CurrentMatchId";
        const string WatchKey = "OkeyWatching";
        const string RandomKey = "OkeyRandomMatch";

        public static string MatchId => PlayerPrefs.GetString(MatchKey, "");
        /// <summary>
        /// 0 means no loopback, 1 a Standard loopback and 2 a YuzBir loopback, as written by
        /// BeginLoopback.
        /// </summary>
        public static int Loopback => PlayerPrefs.GetInt(LoopbackKey, 0);
        public static bool IsOnline => !string.IsNullOrEmpty(MatchId) || Loopback != 0;
        public static bool IsSpectator => IsOnline && PlayerPrefs.GetInt(WatchKey, 0) == 1;
        public static bool HasServerMatch => !string.IsNullOrEmpty(MatchId) && Loopback == 0;
        /// <summary>
        /// A loopback value decides the variant before any stored online variant is consulted.
        /// </summary>
        public static OkeyVariant OnlineVariant =>
            Loopback == 2 ? OkeyVariant.YuzBir :
            Loopback != 0 ? OkeyVariant.Standard :
            PlayerPrefs.GetInt(VariantKey, 0) == 1 ? OkeyVariant.YuzBir : OkeyVariant.Standard;

        public static bool IsRandom => HasServerMatch && PlayerPrefs.GetInt(RandomKey, 0) == 1;

        public static void BeginRandom(string matchId, OkeyVariant variant)
        {
            // BeginOnline clears the random flag, so it must run first and the flag is set
            // afterwards.
            BeginOnline(matchId, variant);
            PlayerPrefs.SetInt(RandomKey, 1);
            // Geçmiş/profil yollarının random mağlubiyet puanını ayırt etmesi için.
            PlayerPrefs.SetInt("IsRandomMatch", 1);
            PlayerPrefs.Save();
        }

        public static void BeginOnline(string matchId, OkeyVariant variant)
        {
            PlayerPrefs.SetInt(RandomKey, 0);
            PlayerPrefs.SetInt(VariantKey, (int)variant);
            PlayerPrefs.SetString(MatchKey, matchId);
            PlayerPrefs.SetInt(LoopbackKey, 0);
            PlayerPrefs.SetInt(WatchKey, 0);
            // Paylaşılan (King/sohbet/puan) yolları bu anahtarı okur: eski
            // maçtan kalan King masasının geçiş gecikmesi altında Okey akışına
            // etki etmesin diye her Okey maç girişi onu sıfırlar.
            PlayerPrefs.SetString(SharedMatchKey, matchId);
            // Paylaşılan sonuç yollarının (paket maç/puan/şans kutusu) Okey
            // maçını King puan kasasına sanmasını önler. "Aynı masada tekrar"
            // geçmiş+rozet yolunu falso olarak random yapmamak için
            // IsRandomMatch'i de sıfırlar.
            PlayerPrefs.SetInt("IsRandomMatch", 0);
            PlayerPrefs.SetInt("IsSpectator", 0);
            PlayerPrefs.Save();
        }

        public static void BeginWatch(string matchId, OkeyVariant variant)
        {
            // Called first because BeginOnline zeroes both watch flags; setting them before would
            // be undone.
            BeginOnline(matchId, variant);
            PlayerPrefs.SetInt(WatchKey, 1);
            PlayerPrefs.SetInt("IsSpectator", 1);
            PlayerPrefs.Save();
        }

        public static void BeginLoopback(OkeyVariant variant, bool watch = false)
        {
            // An empty match id with a nonzero loopback value makes IsOnline true but
            // HasServerMatch false.
            PlayerPrefs.SetString(MatchKey, "");
            PlayerPrefs.SetInt(LoopbackKey, variant == OkeyVariant.YuzBir ? 2 : 1);
            PlayerPrefs.SetInt(WatchKey, watch == true ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void Clear()
        {
            string matchId = MatchId;
            // The shared key is removed only while it still names this Okey match, so a newer
            // match written by another path survives.
            if (!string.IsNullOrEmpty(matchId) &&
                PlayerPrefs.GetString(SharedMatchKey, "") == matchId)
                PlayerPrefs.DeleteKey(SharedMatchKey);
            if (PlayerPrefs.GetInt(WatchKey, 0) == 1)
                PlayerPrefs.SetInt("IsSpectator", 0);
            PlayerPrefs.DeleteKey(MatchKey);
            PlayerPrefs.DeleteKey(LoopbackKey);
            PlayerPrefs.DeleteKey(WatchKey);
            PlayerPrefs.DeleteKey(RandomKey);
            PlayerPrefs.Save();
        }
    }
}
