/*
 * Turns card textures in Resources into sprites on demand, caching them by name for the folder
 * GameLooks.KingCardFolder currently names; the next load after that folder changes drops the
 * cache.
 */
using UnityEngine;

namespace BradaRo.King
{
    /// <summary>Loads card faces and backs from Resources.</summary>
    public static class KingCardVisuals
    {
        static readonly System.Collections.Generic.Dictionary<string, Sprite> Cache =
            new System.Collections.Generic.Dictionary<string, Sprite>();
        /// <summary>
        /// The folder the cached sprites belong to.
        /// </summary>
        static string cachedFolder = "";

        /// <summary>Returns the rank/suit face from the folder in GameLooks.KingCardFolder, or null.</summary>
        public static Sprite GetFace(int suit, int rank)
        {
            // Suit 2 rank 12, for example, loads "2_12".
            return Load(suit + "_" + rank);
        }

        /// <summary>Returns the back from the folder in GameLooks.KingCardFolder, or null.</summary>
        public static Sprite GetBack()
        {
            return Load("back");
        }

        private static Sprite Load(string assetName)
        {
            string folder = GameLooks.KingCardFolder;
            // A folder change clears every cached sprite, so a new card set is picked up.
            if (folder != cachedFolder)
            {
                Cache.Clear();
                cachedFolder = folder;
            }
            if (Cache.TryGetValue(assetName, out Sprite remembered)) return remembered;
            // The folder is prefixed as is, so it needs its own trailing separator.
            Texture2D tex = Resources.Load<Texture2D>(folder + assetName);
            // A missing texture is not cached, so every later request retries and warns again.
            if (tex == null)
            {
                Debug.LogWarning("King kart görseli bulunamadı: " + assetName);
                return null;
            }
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(.5f, .5f), 100f);
            sprite.name = assetName;
            Cache[assetName] = sprite;
            return sprite;
        }
    }
}
