/*
 * Defines fixed catalogs of appearance choices for the King and Tavla games and keeps the chosen
 * index of each in PlayerPrefs. The index properties clamp both the value they read and the value
 * they write to the catalog's range. CurrentKing and CurrentTavla can therefore index the arrays
 * directly, even when the stored value is stale or out of range. KingCardFolder and TavlaTexture
 * turn the current entry's folder into a Resources path, and an empty folder selects the root set.
 */
using UnityEngine;

/// Kalıcı görünüm tercihleri: taş takımı + masa dokusu (ayarlar oyunu).
/// KingLook: King çuhası ve kart görseli; TavlaLook: tavla taş/plakası.
/// Seçenekler değişmez bir katalog; her oyun kendi indeksini seçer.
public static class GameLooks
{
    /// <summary>
    /// PlayerPrefs keys for the saved indices. Renaming either one sends previously saved choices
    /// back to index 0.
    /// </summary>
    private const string KingKey = "LookKing";
    private const string TavlaKey = "LookTavla";

    public sealed class KingLook
    {
        public string name;
        /// Resources/Looks/King altındaki klasör; boş → kök KingCards/ (ilk look).
        public string folder;
        /// Jenerik çuha/ara plaka (logo koynu — tile yok).
        public Color32 cloth;
        /// UI kart (tile) kenarı = taşların tutma şeridiyle birebir aynı.
        public Color32 cardEdge;
        /// <summary>
        /// Set only by an object initializer; in the catalog below only the last King entry sets
        /// tableTexture and palette, so readers must expect null here for the others.
        /// </summary>
        public string tableTexture;
        public KingPalette palette;

        /// <summary>
        /// Leaves tableTexture and palette null; entries that need them add them in an initializer.
        /// </summary>
        public KingLook(string name, string folder, Color32 cloth, Color32 cardEdge)
        {
            this.name = name;
            this.folder = folder;
            this.cloth = cloth;
            this.cardEdge = cardEdge;
        }
    }

    public sealed class KingPalette
    {
        public Color nameFill;
        public Color nameFrame;
        public Color nameText;
        public Color turnBase;
        public Color tableFrame;
        public Color tableFill;
        public Color tableHeader;
        public Color tableRule;
    }

    public sealed class TavlaLook
    {
        public string name;
        public string folder;
        /// Taş alt gölgesi (eski plakadan birebir).
        public Color32 darkCheckerSide;
        /// <summary>
        /// Keeps its default Color32 value unless an initializer sets it, as only the last Tavla
        /// entry does.
        /// </summary>
        public Color32 brandTint;

        public TavlaLook(string name, string folder, Color32 darkCheckerSide)
        {
            this.name = name;
            this.folder = folder;
            this.darkCheckerSide = darkCheckerSide;
        }
    }

    // --- Katalog (index = kayıtlı seçim; sıra/ad değişmemeli) ---
    public static readonly KingLook[] King =
    {
        new KingLook("Osmanlı (bordo çuha)", "",
                     new Color32(38, 3, 16, 255), new Color32(226, 214, 190, 255)),
        new KingLook("Klasik (yeşil çuha)", "klasik",
                     new Color32(13, 58, 38, 255), new Color32(232, 230, 224, 255)),
        new KingLook("Gece (antrasit çuha)", "gece",
                     new Color32(40, 42, 48, 255), new Color32(58, 50, 36, 255)),
        new KingLook("Sade (lacivert çuha)", "sade",
                     new Color32(15, 28, 60, 255), new Color32(226, 230, 238, 255)),
        new KingLook("Modern (düz tasarım)", "modern",
                     new Color32(30, 40, 70, 255), new Color32(214, 218, 228, 255))
        {
            tableTexture = "Looks/King/modern/table",
            palette = new KingPalette
            {
                nameFill = new Color(0.085f, 0.11f, 0.19f, 1f),
                nameFrame = new Color(0.4f, 0.48f, 0.72f, 1f),
                nameText = new Color(0.94f, 0.96f, 1f, 1f),
                turnBase = new Color(0.16f, 0.21f, 0.36f, 1f),
                tableFrame = new Color(0.36f, 0.44f, 0.68f, 1f),
                tableFill = new Color(0.075f, 0.098f, 0.17f, 1f),
                tableHeader = new Color(0.13f, 0.17f, 0.3f, 1f),
                tableRule = new Color(0.19f, 0.24f, 0.38f, 1f),
            }
        },
    };

    /// <summary>
    /// The array position is what gets saved, so entries may be appended but not reordered or
    /// removed without changing what existing saves select.
    /// </summary>
    public static readonly TavlaLook[] Tavla =
    {
        new TavlaLook("Petrol yeşili", "",
                      new Color32(71, 92, 72, 255)),
        new TavlaLook("Klasik yeşil", "yesil",
                      new Color32(34, 30, 28, 255)),
        new TavlaLook("Bordo", "bordo",
                      new Color32(32, 28, 28, 255)),
        new TavlaLook("Lacivert", "lacivert",
                      new Color32(116, 26, 32, 255)),
        new TavlaLook("Füme", "fume",
                      new Color32(28, 26, 26, 255)),
        new TavlaLook("Kakma (ahşap)", "kakma",
                      new Color32(108, 46, 28, 255)) { brandTint = new Color32(46, 26, 16, 255) },
    };

    // --- Indeks (PlayerPrefs, 0..n-1) ---
    public static int KingIndex
    {
        // A missing key reads as 0. With five King entries, a stored 7 reads as 4 and a stored -3
        // reads as 0.
        get { return Mathf.Clamp(PlayerPrefs.GetInt(KingKey, 0), 0, King.Length - 1); }
        // Clamps before storing, then calls Save so the choice is written out immediately rather
        // than at application exit.
        set { PlayerPrefs.SetInt(KingKey, Mathf.Clamp(value, 0, King.Length - 1)); PlayerPrefs.Save(); }
    }

    public static int TavlaIndex
    {
        get { return Mathf.Clamp(PlayerPrefs.GetInt(TavlaKey, 0), 0, Tavla.Length - 1); }
        set { PlayerPrefs.SetInt(TavlaKey, Mathf.Clamp(value, 0, Tavla.Length - 1)); PlayerPrefs.Save(); }
    }

    public static KingLook CurrentKing { get { return King[KingIndex]; } }

    public static TavlaLook CurrentTavla { get { return Tavla[TavlaIndex]; } }

    /// Aktif King kart görsel klasörü.
    public static string KingCardFolder
    {
        // An empty folder gives the root "KingCards/"; the folder "gece" gives "Looks/King/gece/".
        // The trailing slash lets callers append a file name directly.
        get { return string.IsNullOrEmpty(CurrentKing.folder) ? "KingCards/" : ("Looks/King/" + CurrentKing.folder + "/"); }
    }

    /// Aktif tavla taş dokusu; kök takım (boş) → null (prosedürel).
    public static Texture2D TavlaTexture(string file)
    {
        // Callers get null both for the root set, which is drawn procedurally, and when Resources
        // finds no texture at the built path.
        return string.IsNullOrEmpty(CurrentTavla.folder)
            ? null
            : Resources.Load<Texture2D>("Looks/Tavla/" + CurrentTavla.folder + "/" + file);
    }
}
