using UnityEngine;

/// <summary>
/// Plays the game's sound effects on one persistent source at the saved effects volume. The source follows
/// AppPreferences.EffectsVolumeChanged, so a change made in Settings applies at once. A null clip plays
/// nothing, since scenes may leave their clips unassigned.
/// </summary>
public static class GameAudio
{
    private static AudioSource source;
    private static bool subscribed;

    public static void PlaySfx(AudioClip clip)
    {
        if (clip == null)
            return;

        EnsureSource();
        source.PlayOneShot(clip);
    }

    /// <summary>
    /// Created on first use and kept across scenes; a destroyed source is created again.
    /// </summary>
    private static void EnsureSource()
    {
        if (source == null)
        {
            GameObject go = new GameObject("GameAudio");
            Object.DontDestroyOnLoad(go);
            source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.volume = AppPreferences.EffectsVolume;
        }

        // Subscribed once per run, so repeated sources do not stack handlers.
        if (!subscribed)
        {
            AppPreferences.EffectsVolumeChanged += OnEffectsVolumeChanged;
            subscribed = true;
        }
    }

    private static void OnEffectsVolumeChanged(float volume)
    {
        if (source != null)
            source.volume = volume;
    }
}
