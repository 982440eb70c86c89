using System.Collections.Generic;

namespace BradaRo.Okey
{
    /// <summary>One meld of a hand arrangement.</summary>
    public sealed class OkeyMeld
    {
        /// <summary>Run (same color, consecutive) or set (same number, different colors).</summary>
        public bool IsRun;
        /// <summary>The tiles forming the meld, wild tiles included.</summary>
        public readonly List<int> Tiles = new List<int>();
    }

    /// <summary>The best arrangement of a hand.</summary>
    public sealed class OkeyArrangement
    {
        /// <summary>
        /// Each meld lists real tiles first, then the wilds filling it.
        /// </summary>
        public readonly List<OkeyMeld> Melds = new List<OkeyMeld>();
        /// <summary>Unplaced tiles: real tiles first, then unused wilds.</summary>
        public readonly List<int> Loose = new List<int>();
        /// <summary>How many of the hand's tiles the melds cover; a full win covers them all.</summary>
        public int CoveredCount;
        /// <summary>Sum of the values of the tiles placed in melds; a wild counts
        /// the value it stands for.</summary>
        public int Points;
    }

    /// <summary>
    /// Arranging a hand into melds: four colors x 13 numbers, okey tiles are
    /// wildcards. A run is three or more consecutive tiles of one color (an ace
    /// may also follow the king), a set three or four tiles of one number in
    /// different colors. A 14-tile hand is complete when all tiles fit into melds.
    /// </summary>
    public static class OkeyHandSolver
    {
        /// <summary>True when the 14 tiles form melds covering every tile.</summary>
        public static bool IsWinningHand(IReadOnlyList<int> tiles, int okeyKind)
        {
            // Only complete 14-tile hands qualify; a 15-tile hand must drop its discard first.
            if (tiles.Count != 14)
                return false;
            Search search = Prepare(tiles, okeyKind);
            // Full-cover mode stops at the first arrangement using every tile and skips the loose
            // branch.
            search.wantFull = true;
            Solve(search, 0, 0);
            return search.found;
        }

        /// <summary>True when the 14 tiles form seven pairs (each pair two equal
        /// tiles; wilds complete unmatched tiles or pair with each other).</summary>
        public static bool IsSevenPairs(IReadOnlyList<int> tiles, int okeyKind)
        {
            if (tiles.Count != 14)
                return false;
            // One counter per kind; EffectiveKind maps every non-wild tile into 0 to 51.
            int[] counts = new int[52];
            int wilds = 0;
            foreach (int tile in tiles)
            {
                if (OkeyTiles.IsWild(tile, okeyKind))
                    wilds++;
                else
                    counts[OkeyTiles.EffectiveKind(tile, okeyKind)]++;
            }
            int odd = 0;
            foreach (int count in counts)
                if (count % 2 == 1)
                    odd++;
            // Each wild fixes one odd count, and leftover wilds must pair among themselves. E.g. 3
            // odd kinds with 5 wilds: 3 wilds fix them and 2 form a pair.
            return odd <= wilds && (wilds - odd) % 2 == 0;
        }

        /// <summary>
        /// The arrangement covering the most tiles, with the tiles left over.
        /// </summary>
        /// <param name="aceHigh">Whether an ace may also follow the king in a run.</param>
        /// <param name="byPoints">Maximize the points of the melds instead of the
        /// number of tiles covered.</param>
        public static OkeyArrangement BestArrangement(IReadOnlyList<int> tiles, int okeyKind,
            bool aceHigh = true, bool byPoints = false)
        {
            Search search = Prepare(tiles, okeyKind);
            search.aceHigh = aceHigh;
            search.byPoints = byPoints;
            // -1 lets the first completed leaf become the best even when it covers nothing.
            search.best = -1;
            Solve(search, 0, 0);
            OkeyArrangement result = new OkeyArrangement();
            // Split the hand into real tiles (left to right) and free wilds; melds
            // take the real tiles they name and wilds fill the rest.
            List<int> real = new List<int>(tiles);
            List<int> freeWilds = new List<int>();
            // Walks backwards so RemoveAt does not shift unvisited entries; free wilds end in
            // reverse hand order.
            for (int i = real.Count - 1; i >= 0; i--)
                if (OkeyTiles.IsWild(real[i], okeyKind))
                {
                    freeWilds.Add(real[i]);
                    real.RemoveAt(i);
                }
            foreach (int[] meld in search.bestMelds)
            {
                // Search records are {1, color, start, length, real mask} for runs and {0, number,
                // colors mask, wilds, 0} for sets.
                OkeyMeld group = new OkeyMeld { IsRun = meld[0] == 1 };
                if (group.IsRun)
                {
                    int color = meld[1], start = meld[2], length = meld[3], mask = meld[4];
                    for (int i = 0; i < length; i++)
                    {
                        int slot = start + i;
                        // Slot 14 is the ace played after the king; it scores 1.
                        int value = slot == 14 ? 1 : slot;
                        result.Points += value;
                        bool onBoard = (mask & (1 << i)) != 0;
                        group.Tiles.Add(onBoard ? Take(real, OkeyTiles.Kind(color, value), okeyKind)
                            : TakeLast(freeWilds));
                    }
                }
                else
                {
                    int number = meld[1], subset = meld[2], wilds = meld[3];
                    // A wild in a set counts as the set's number; e.g. two real 7s plus one wild
                    // give 21 points.
                    result.Points += number * (BitCount(subset) + wilds);
                    for (int c = 0; c < 4; c++)
                        if ((subset & (1 << c)) != 0)
                            group.Tiles.Add(Take(real, OkeyTiles.Kind(c, number), okeyKind));
                    for (int i = 0; i < wilds; i++)
                        group.Tiles.Add(TakeLast(freeWilds));
                }
                result.Melds.Add(group);
                result.CoveredCount += group.Tiles.Count;
            }
            result.Loose.AddRange(real);
            result.Loose.AddRange(freeWilds);
            return result;
        }

        /// <summary>Real tiles left uncovered by the best arrangement.</summary>
        public static int DeadwoodCount(IReadOnlyList<int> tiles, int okeyKind)
        {
            Search search = Prepare(tiles, okeyKind);
            search.best = -1;
            Solve(search, 0, 0);
            // best counts tiles covered, including wilds, so subtracting the wilds used leaves the
            // real tiles placed. E.g. 12 real tiles, best 11 with 2 wilds: 12 - 9 = 3 deadwood.
            return search.realTotal - (search.best - search.bestWildsUsed);
        }

        /// <summary>Removes the first tile of a kind from the pool; -1 when absent.</summary>
        static int Take(List<int> pool, int kind, int okeyKind)
        {
            for (int i = 0; i < pool.Count; i++)
                if (OkeyTiles.EffectiveKind(pool[i], okeyKind) == kind)
                {
                    int tile = pool[i];
                    pool.RemoveAt(i);
                    return tile;
                }
            return -1;
        }

        /// <summary>Removes the last tile of a list (a free wild).</summary>
        static int TakeLast(List<int> pool)
        {
            int tile = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count - 1);
            return tile;
        }

        /// <summary>
        /// counts is indexed [color, number], numbers 1 to 13; column 0 and 14 stay unused, and an
        /// ace-high slot maps back to 1.
        /// </summary>
        sealed class Search
        {
            public readonly int[,] counts = new int[4, 15];
            public bool aceHigh = true;
            public int wilds, best, realTotal, remaining;
            public bool wantFull;
            public bool byPoints;
            public int remainingPoints;
            public bool found;
            public readonly List<int[]> current = new List<int[]>();
            public List<int[]> bestMelds = new List<int[]>();
            public int bestWildsUsed;
        }

        static Search Prepare(IReadOnlyList<int> tiles, int okeyKind)
        {
            Search search = new Search();
            foreach (int tile in tiles)
            {
                if (OkeyTiles.IsWild(tile, okeyKind))
                {
                    search.wilds++;
                    continue;
                }
                int kind = OkeyTiles.EffectiveKind(tile, okeyKind);
                search.counts[OkeyTiles.ColorOfKind(kind), OkeyTiles.NumberOfKind(kind)]++;
                search.realTotal++;
                search.remainingPoints += OkeyTiles.NumberOfKind(kind);
            }
            search.remaining = search.realTotal;
            return search;
        }

        /// <summary>
        /// Depth-first search over arrangements. The first remaining tile (by
        /// color, then number) is placed in a set, in every run window that
        /// contains it, or - unless a full cover is wanted - left loose.
        /// </summary>
        static void Solve(Search s, int covered, int wildsUsed)
        {
            // Once a full cover is found every branch unwinds without further search.
            if (s.found)
                return;
            // Bound: even covering everything left cannot beat the best found.
            if (!s.wantFull && s.best >= 0)
            {
                // Bound in points assumes each wild could score 13, the highest number.
                int potential = s.byPoints
                    ? s.remainingPoints + s.wilds * 13
                    : s.remaining + s.wilds;
                // Ties are pruned too, so among equal arrangements the first found is kept.
                if (covered + potential <= s.best)
                    return;
            }
            int number = -1, color = -1;
            // The outer test stops after the first color with a tile; the inner break only leaves
            // the number loop.
            for (int c = 0; c < 4 && number < 0; c++)
            for (int n = 1; n <= 13; n++)
                if (s.counts[c, n] > 0)
                {
                    number = n;
                    color = c;
                    break;
                }
            if (number < 0)
            {
                if (s.wantFull)
                {
                    // Leftover wilds would be unplaced, so a full cover needs every wild used as
                    // well.
                    if (s.wilds == 0)
                        s.found = true;
                    return;
                }
                if (covered > s.best)
                {
                    s.best = covered;
                    s.bestWildsUsed = wildsUsed;
                    s.bestMelds = new List<int[]>(s.current);
                }
                return;
            }
            // Sets: this number with any subset of the other colors present;
            // wilds complete it to three or four tiles.
            int mask = 0;
            for (int c = 0; c < 4; c++)
                if (c != color && s.counts[c, number] > 0)
                    mask |= 1 << c;
            // Enumerates every submask of the present colors down to 0, which is handled last by
            // the explicit break.
            for (int subset = mask; ; subset = (subset - 1) & mask)
            {
                int size = 1 + BitCount(subset);
                for (int wilds = 0; wilds <= s.wilds; wilds++)
                {
                    int total = size + wilds;
                    // A set needs three or four tiles; e.g. one real tile needs at least two
                    // wilds.
                    if (total < 3 || total > 4)
                        continue;
                    ApplySet(s, color, number, subset, -1);
                    s.wilds -= wilds;
                    // The colors mask stored includes the anchor tile's own color.
                    s.current.Add(new[] { 0, number, subset | (1 << color), wilds, 0 });
                    Solve(s, covered + (s.byPoints ? number * total : total), wildsUsed + wilds);
                    s.current.RemoveAt(s.current.Count - 1);
                    s.wilds += wilds;
                    ApplySet(s, color, number, subset, 1);
                    if (s.found)
                        return;
                }
                if (subset == 0)
                    break;
            }
            // Runs: every window of three or more that contains this tile.
            int[] ends = number == 1 && s.aceHigh ? new[] { 1, 14 } : new[] { number };
            int maxEnd = s.aceHigh ? 14 : 13;
            foreach (int anchor in ends)
            for (int start = System.Math.Max(1, anchor - 12); start <= anchor; start++)
            for (int end = System.Math.Max(anchor, start + 2); end <= maxEnd; end++)
            {
                int length = end - start + 1;
                // A run holds at most 13 tiles.
                if (length > 13)
                    break;
                // A run from ace to ace-high would use the ace twice.
                if (start == 1 && end == 14)
                    continue;
                TryRun(s, color, start, length, anchor, covered, wildsUsed);
                if (s.found)
                    return;
            }
            // Loose: leave the tile unplaced.
            if (!s.wantFull)
            {
                // Leaving it loose removes it from the counts so the next call picks the next
                // tile.
                s.counts[color, number]--;
                s.remaining--;
                s.remainingPoints -= number;
                Solve(s, covered, wildsUsed);
                s.remainingPoints += number;
                s.remaining++;
                s.counts[color, number]++;
            }
        }

        static void ApplySet(Search s, int color, int number, int subset, int delta)
        {
            s.counts[color, number] += delta;
            s.remaining += delta;
            s.remainingPoints += delta * number;
            for (int c = 0; c < 4; c++)
                if ((subset & (1 << c)) != 0)
                {
                    s.counts[c, number] += delta;
                    s.remaining += delta;
                    s.remainingPoints += delta * number;
                }
        }

        /// <summary>Tries every real/wild split of one run window.</summary>
        static void TryRun(Search s, int color, int start, int length, int anchor, int covered, int wildsUsed)
        {
            int free = 0, freeMask = 0;
            for (int i = 0; i < length; i++)
            {
                int slot = start + i;
                if (slot == anchor)
                    continue;
                int value = slot == 14 ? 1 : slot;
                // The anchor's own tile is already reserved, so one copy of its value is
                // discounted; a second copy can still fill another slot.
                if (s.counts[color, value] - (value == (anchor == 14 ? 1 : anchor) ? 1 : 0) > 0)
                    freeMask |= 1 << i;
                else
                    free++;
            }
            // Slots with no real tile must be wilds; too few wilds rules out the window.
            if (free > s.wilds)
                return;
            int points = 0;
            for (int i = 0; i < length; i++)
                points += start + i == 14 ? 1 : start + i;
            int anchorBit = 1 << (anchor - start);
            // Also tries filling slots that have real tiles with wilds, for every submask of those
            // slots.
            for (int realMask = freeMask; ; realMask = (realMask - 1) & freeMask)
            {
                int wilds = free + BitCount(freeMask & ~realMask);
                if (wilds <= s.wilds)
                {
                    int real = realMask | anchorBit;
                    ApplyRun(s, color, start, length, real, -1);
                    s.wilds -= wilds;
                    s.current.Add(new[] { 1, color, start, length, real });
                    Solve(s, covered + (s.byPoints ? points : length), wildsUsed + wilds);
                    s.current.RemoveAt(s.current.Count - 1);
                    s.wilds += wilds;
                    ApplyRun(s, color, start, length, real, 1);
                    if (s.found)
                        return;
                }
                if (realMask == 0)
                    break;
            }
        }

        static void ApplyRun(Search s, int color, int start, int length, int realMask, int delta)
        {
            for (int i = 0; i < length; i++)
                if ((realMask & (1 << i)) != 0)
                {
                    int slot = start + i;
                    int value = slot == 14 ? 1 : slot;
                    s.counts[color, value] += delta;
                    s.remaining += delta;
                    s.remainingPoints += delta * value;
                }
        }

        /// <summary>
        /// Counts set bits; callers pass only non-negative masks.
        /// </summary>
        static int BitCount(int value)
        {
            int count = 0;
            for (; value != 0; value >>= 1)
                count += value & 1;
            return count;
        }
    }
}
