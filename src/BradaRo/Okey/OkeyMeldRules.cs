using System.Collections.Generic;

namespace BradaRo.Okey
{
    /// <summary>One meld on the shared table.</summary>
    public sealed class OkeyTableMeld
    {
        /// <summary>
        /// Set, run or pair; it decides which fields below are meaningful.
        /// </summary>
        public OkeyMeldKind Kind;
        /// <summary>The player who laid the meld.</summary>
        public int Owner;
        /// <summary>Run: the color everywhere along the run.</summary>
        public int Color;
        /// <summary>Run: value of the lowest tile (1 = ace, a wild counts its value).</summary>
        public int Start;
        /// <summary>Set: the shared number; value of a pair: its number.</summary>
        public int Number;
        public readonly List<int> Tiles = new List<int>();
        /// <summary>Face-value points; a wild counts its tile's value.</summary>
        public int Points;

        /// <summary>Value of the highest tile of a run.</summary>
        public int End => Start + Tiles.Count - 1;
    }

    /// <summary>
    /// Melds laid on the shared table: a set of three or four different colors of
    /// one number, a run of three or more consecutive tiles of one color, or a
    /// pair of equal tiles. A run can be extended at either end and a set with
    /// a color it lacks.
    /// </summary>
    public static class OkeyMeldRules
    {
        /// <summary>The value a tile has in melds: the number of its effective kind.</summary>
        public static int TileValue(int tile, int okeyKind)
            => OkeyTiles.NumberOfKind(OkeyTiles.EffectiveKind(tile, okeyKind));

        /// <summary>
        /// A set or run from three or more tiles, or null when the tiles form
        /// neither. When both fit, the one with more points is taken (the run on
        /// a tie). With <paramref name="aceHigh"/> an ace may follow the king.
        /// </summary>
        public static OkeyTableMeld TryMakeMeld(IReadOnlyList<int> tiles, int okeyKind, bool aceHigh = false)
        {
            // Pairs are made only through TryMakePair.
            if (tiles.Count < 3)
                return null;
            // Both readings are scored and the higher one is kept.
            OkeyTableMeld run = TryMakeRun(tiles, okeyKind, aceHigh);
            OkeyTableMeld set = TryMakeSet(tiles, okeyKind);
            if (run == null)
                return set;
            if (set == null)
                return run;
            // A tie goes to the run.
            return set.Points > run.Points ? set : run;
        }

        /// <summary>A set: up to four tiles of one number (wilds count as that
        /// number) in different colors, scored by the shared number times the tile
        /// count. Null when there are more than four tiles, the numbers differ, two
        /// share a color or all are wild.</summary>
        static OkeyTableMeld TryMakeSet(IReadOnlyList<int> tiles, int okeyKind)
        {
            if (tiles.Count > 4)
                return null;
            int number = -1, colors = 0;
            List<int> wilds = new List<int>();
            List<int> real = new List<int>();
            foreach (int tile in tiles)
            {
                if (OkeyTiles.IsWild(tile, okeyKind))
                {
                    wilds.Add(tile);
                    continue;
                }
                int kind = OkeyTiles.EffectiveKind(tile, okeyKind);
                int tileNumber = OkeyTiles.NumberOfKind(kind);
                int color = OkeyTiles.ColorOfKind(kind);
                if (number >= 0 && tileNumber != number)
                    return null;
                if ((colors & (1 << color)) != 0)
                    return null;
                number = tileNumber;
                colors |= 1 << color;
                real.Add(tile);
            }
            // All-wild groups have no number to fix, so they are refused.
            if (real.Count == 0)
                return null;
            OkeyTableMeld group = new OkeyTableMeld { Kind = OkeyMeldKind.Set, Number = number,
                Points = number * tiles.Count };
            group.Tiles.AddRange(real);
            group.Tiles.AddRange(wilds);
            return group;
        }

        /// <summary>A run: up to 13 tiles of one color with consecutive numbers
        /// (wilds count as the missing numbers), scored by face value, a wild
        /// counting the number it stands for. Null when mixed colors, repeated
        /// numbers, all wilds or the tiles do not fit. An ace may follow the king
        /// only when <paramref name="aceHigh"/> allows it.</summary>
        static OkeyTableMeld TryMakeRun(IReadOnlyList<int> tiles, int okeyKind, bool aceHigh)
        {
            int ceiling = aceHigh ? 14 : 13;
            // A run holds at most 13 tiles.
            if (tiles.Count > 13)
                return null;
            int color = -1, wilds = 0;
            Dictionary<int, int> real = new Dictionary<int, int>();
            foreach (int tile in tiles)
            {
                if (OkeyTiles.IsWild(tile, okeyKind))
                {
                    wilds++;
                    continue;
                }
                int kind = OkeyTiles.EffectiveKind(tile, okeyKind);
                int tileColor = OkeyTiles.ColorOfKind(kind);
                int number = OkeyTiles.NumberOfKind(kind);
                if (color >= 0 && tileColor != color)
                    return null;
                if (real.ContainsKey(number))
                    return null;
                color = tileColor;
                real[number] = tile;
            }
            if (real.Count == 0)
                return null;
            // First read the tiles in the given order: the first real tile fixes
            // the start (an ace after other tiles counts high when allowed).
            int start = -1;
            for (int i = 0; i < tiles.Count && start < 0; i++)
                if (!OkeyTiles.IsWild(tiles[i], okeyKind))
                {
                    int value = TileValue(tiles[i], okeyKind);
                    // The tile at index i fixes the start at value - i; e.g. a 5 at index 2 starts
                    // the run at 3.
                    start = value - i;
                    // An ace after other tiles is taken as 14, so index 2 gives start 12.
                    if (aceHigh && value == 1 && i > 0)
                        start = 14 - i;
                }
            bool fits = start >= 1 && start + tiles.Count - 1 <= ceiling;
            for (int i = 0; fits && i < tiles.Count; i++)
                if (!OkeyTiles.IsWild(tiles[i], okeyKind))
                {
                    int slot = start + i;
                    int value = slot == 14 ? 1 : slot;
                    if (TileValue(tiles[i], okeyKind) != value)
                        fits = false;
                }
            if (fits)
            {
                OkeyTableMeld group = new OkeyTableMeld { Kind = OkeyMeldKind.Run, Color = color, Start = start };
                group.Tiles.AddRange(tiles);
                for (int i = 0; i < tiles.Count; i++)
                {
                    int slot = start + i;
                    group.Points += slot == 14 ? 1 : slot;
                }
                return group;
            }
            // Otherwise the wilds fill the gaps between the real tiles (an ace
            // counts high next to a king when allowed), then extend the run
            // upwards as far as the ceiling allows and downwards with the rest.
            int minNumber = int.MaxValue, maxNumber = int.MinValue;
            foreach (int number in real.Keys)
            {
                // The ace is treated high only when a king is also present.
                int n = aceHigh && number == 1 && real.ContainsKey(13) ? 14 : number;
                if (n < minNumber) minNumber = n;
                if (n > maxNumber) maxNumber = n;
            }
            int gaps = maxNumber - minNumber + 1 - real.Count;
            // E.g. real 4 and 7 need two wilds for the gap; maxNumber above the ceiling means an
            // ace-high without aceHigh.
            if (gaps > wilds || maxNumber > ceiling)
                return null;
            int left = wilds - gaps;
            // Spare wilds go upward first, up to the ceiling, then below the lowest tile.
            int above = System.Math.Min(left, ceiling - maxNumber);
            maxNumber += above;
            minNumber -= left - above;
            if (minNumber < 1)
                return null;
            List<int> freeWilds = new List<int>();
            foreach (int tile in tiles)
                if (OkeyTiles.IsWild(tile, okeyKind))
                    freeWilds.Add(tile);
            OkeyTableMeld runGroup = new OkeyTableMeld { Kind = OkeyMeldKind.Run, Color = color, Start = minNumber };
            for (int number = minNumber; number <= maxNumber; number++)
            {
                int value = number == 14 ? 1 : number;
                if (real.TryGetValue(value, out int tile))
                    runGroup.Tiles.Add(tile);
                else
                {
                    // Missing slots take the last remaining wild in the input.
                    runGroup.Tiles.Add(freeWilds[freeWilds.Count - 1]);
                    freeWilds.RemoveAt(freeWilds.Count - 1);
                }
                runGroup.Points += value;
            }
            return runGroup;
        }

        /// <summary>A pair of equal tiles, scored by their tiles' value; two
        /// wilds always make one. Null for anything not a pair.</summary>
        public static OkeyTableMeld TryMakePair(IReadOnlyList<int> tiles, int okeyKind)
        {
            if (tiles.Count != 2)
                return null;
            bool firstWild = OkeyTiles.IsWild(tiles[0], okeyKind);
            bool secondWild = OkeyTiles.IsWild(tiles[1], okeyKind);
            if (!firstWild && !secondWild
                && OkeyTiles.EffectiveKind(tiles[0], okeyKind) != OkeyTiles.EffectiveKind(tiles[1], okeyKind))
                return null;
            int number = !firstWild ? TileValue(tiles[0], okeyKind)
                : !secondWild ? TileValue(tiles[1], okeyKind) : 0;
            OkeyTableMeld group = new OkeyTableMeld { Kind = OkeyMeldKind.Pair, Number = number, Points = number * 2 };
            group.Tiles.AddRange(tiles);
            return group;
        }

        /// <summary>Whether a tile extends the meld; <paramref name="atStart"/> tells
        /// whether it goes on the low end of a run.</summary>
        public static bool CanLayOff(OkeyTableMeld meld, int tile, int okeyKind, out bool atStart)
        {
            atStart = false;
            bool wild = OkeyTiles.IsWild(tile, okeyKind);
            switch (meld.Kind)
            {
                case OkeyMeldKind.Set:
                    // A set holds at most four tiles, one per color.
                    if (meld.Tiles.Count >= 4)
                        return false;
                    if (wild)
                        return true;
                    int kind = OkeyTiles.EffectiveKind(tile, okeyKind);
                    if (OkeyTiles.NumberOfKind(kind) != meld.Number)
                        return false;
                    foreach (int existing in meld.Tiles)
                        if (!OkeyTiles.IsWild(existing, okeyKind)
                            && OkeyTiles.ColorOfKind(OkeyTiles.EffectiveKind(existing, okeyKind))
                                == OkeyTiles.ColorOfKind(kind))
                            return false;
                    return true;
                case OkeyMeldKind.Run:
                    if (wild)
                    {
                        // A wild always goes on the high end while the run ends below 13, even if
                        // the low end has room too.
                        if (meld.End < 13)
                            return true;
                        // High end full: only the low end, if there is room.
                        atStart = meld.Start > 1;
                        return atStart;
                    }
                    int runKind = OkeyTiles.EffectiveKind(tile, okeyKind);
                    if (OkeyTiles.ColorOfKind(runKind) != meld.Color)
                        return false;
                    int number = OkeyTiles.NumberOfKind(runKind);
                    // Real tiles cannot extend past 13.
                    if (number == meld.End + 1 && number <= 13)
                        return true;
                    if (number == meld.Start - 1 && number >= 1)
                    {
                        atStart = true;
                        return true;
                    }
                    return false;
            }
            return false;
        }

        /// <summary>Adds the tile to the meld; false when it does not fit - pairs
        /// take no tiles.</summary>
        public static bool LayOff(OkeyTableMeld meld, int tile, int okeyKind)
        {
            if (!CanLayOff(meld, tile, okeyKind, out bool atStart))
                return false;
            switch (meld.Kind)
            {
                case OkeyMeldKind.Set:
                    meld.Tiles.Add(tile);
                    // A wild added to a set scores the set's number.
                    meld.Points += meld.Number;
                    break;
                // Pairs never reach here because CanLayOff refuses them.
                default:
                    if (atStart)
                    {
                        meld.Tiles.Insert(0, tile);
                        // Start moves down first, so the points added are the new lowest value.
                        meld.Start--;
                        meld.Points += meld.Start;
                    }
                    else
                    {
                        meld.Tiles.Add(tile);
                        // End already includes the tile just added, so it is the new highest
                        // value.
                        meld.Points += meld.End;
                    }
                    break;
            }
            return true;
        }
    }
}
