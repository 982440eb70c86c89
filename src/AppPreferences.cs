using System;
using UnityEngine;

// Single durable source for persisted player interface/audio choices.
//
// The settings sliders are authored with non-notifying assignments, which keeps
// opening the panel from writing a preference. User changes still flow through
// the public Set* methods below: PlayerPrefs is saved and listeners receive the
// new value synchronously, without requiring a logout, app restart, or scene
// switch. Gameplay sounds that live inside another scene can subscribe to these
// events once and apply the latest value as soon as the audio source changes.
public static class AppPreferences
{
    public const string MusicVolumeKey = "MusicVolume";
    public const string EffectsVolumeKey = "EffectsVolume";
    public const string NotificationsEnabledKey = "NotificationsEnabled";
    public const string LanguageIndexKey = "LanguageIndex";

    public static event Action<float> MusicVolumeChanged;
    public static event Action<float> EffectsVolumeChanged;
    public static event Action<bool> NotificationsChanged;
    public static event Action<int> LanguageChanged;

    /// <summary>
    /// Volumes default to 0.8 and notifications to enabled when never saved.
    /// </summary>
    public static float MusicVolume => PlayerPrefs.GetFloat(MusicVolumeKey, .8f);
    public static float EffectsVolume => PlayerPrefs.GetFloat(EffectsVolumeKey, .8f);
    public static bool NotificationsEnabled => PlayerPrefs.GetInt(NotificationsEnabledKey, 1) == 1;
    /// <summary>
    /// Clamped on read too, so an out-of-range stored value still indexes the three-entry language
    /// list.
    /// </summary>
    public static int LanguageIndex => Mathf.Clamp(PlayerPrefs.GetInt(LanguageIndexKey, 0), 0, 2);

    public static void SetMusicVolume(float value) => SaveFloat(MusicVolumeKey, value, MusicVolumeChanged);
    public static void SetEffectsVolume(float value) => SaveFloat(EffectsVolumeKey, value, EffectsVolumeChanged);

    public static void SetNotifications(bool enabled) => SaveBool(NotificationsEnabledKey, enabled, NotificationsChanged);

    public static void SetLanguage(int index)
    {
        // Out-of-range input is clamped, not rejected, so listeners always receive 0..2.
        index = Mathf.Clamp(index, 0, 2);
        PlayerPrefs.SetInt(LanguageIndexKey, index);
        PlayerPrefs.Save();
        LanguageChanged?.Invoke(index);
    }

    /// <summary>
    /// Clamps to 0..1 before saving, so listeners and storage both see the same value.
    /// </summary>
    private static void SaveFloat(string key, float value, Action<float> changed)
    {
        value = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(key, value);
        // Saved on each change so a value survives the app being killed; slider drags therefore
        // write on every step.
        PlayerPrefs.Save();
        // Listeners run synchronously on the caller's thread after the save.
        changed?.Invoke(value);
    }

    private static void SaveBool(string key, bool value, Action<bool> changed)
    {
        PlayerPrefs.SetInt(key, value ? 1 : 0);
        // Stored as 1 or 0; the getter treats only 1 as enabled.
        PlayerPrefs.Save();
        changed?.Invoke(value);
    }
}
