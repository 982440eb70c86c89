/*
 * Turns each server view into client games seated from the local player's point of view, and gives
 * identities to tiles the client cannot see. Apply collects every visible tile. Within the same
 * hand it swaps remembered hidden tiles, so a newly shown tile seems to come from the seat or pile
 * that showed it. It then keeps the surviving hidden assignments, tops each hidden container up
 * from unused tile ids, and passes everything to Build. View must be set by Apply before ToLocal,
 * ToServer, NameOf or Flagged are used.
 */
using System;
using System.Collections.Generic;

namespace BradaRo.Okey
{
    /// <summary>
    /// Sunucudan gelen görünümü yerel oturma düzenine çevirip istemcinin oyun
    /// nesnelerini kurar. Görünmeyen taşlar (rakip elleri ve deste) bilinmeyen taş
    /// havuzundan atanır; görsel tutarlı kalsın diye önceki atamalar korunur.
    /// </summary>
    public sealed class OkeyOnlineTable
    {
        /// <summary>
        /// Serves both as the seat count in the rotation arithmetic and as the index of the pile
        /// slot that follows the four seat slots in prevHidden, sizes and next.
        /// </summary>
        const int Pile = 4;
        /// <summary>
        /// Hidden tile ids from the last Apply, indexed by local seat 0..3 plus the pile at 4;
        /// order matters, since earlier tiles survive trimming first and the pile's last element is
        /// its top.
        /// </summary>
        readonly List<int>[] prevHidden = { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };
        /// <summary>
        /// Tiles visible in the last view; the swap helpers ignore these, so only newly shown tiles
        /// trigger swaps.
        /// </summary>
        readonly HashSet<int> prevKnown = new HashSet<int>();
        int prevHand = -1;
        /// <summary>
        /// False until the first Apply, which forces a reset.
        /// </summary>
        bool hasPrev;

        public OkeyOnlineView View { get; private set; }
        public OkeyGame Standard { get; private set; }
        public Okey101Game YuzBir { get; private set; }
        public bool Watching { get { return View != null && View.spectator; } }
        /// <summary>
        /// A spectator has no own hand, so local seat 0 is hidden too.
        /// </summary>
        int FirstHidden { get { return Watching ? 0 : 1; } }

        /// <summary>
        /// With View.seat 2, server seat 1 gives (1-2+4)%4 = 3, and ToServer(3) gives (3+2)%4 = 1
        /// back; correct for seats 0..3.
        /// </summary>
        public int ToLocal(int seat) { return (seat - View.seat + Pile) % Pile; }
        public int ToServer(int local) { return (local + View.seat) % Pile; }

        public string NameOf(int local)
        {
            int seat = ToServer(local);
            if (View.participants != null)
                foreach (var p in View.participants)
                    if (p.seatIndex == seat && !string.IsNullOrEmpty(p.displayName)) return p.displayName;
            // Fallback uses the one-based server seat, e.g. server seat 0 gives "Oyuncu 1".
            return "Oyuncu " + (seat + 1);
        }

        public bool Flagged(int[] seats, int local)
        {
            return seats != null && Array.IndexOf(seats, ToServer(local)) >= 0;
        }

        /// <summary>Görünümü uygula. El yeni başladıysa true döner. Açığa çıkan bir taş
        /// önceden başka bir gizli yere atanmışsa, yeri oradaki gizli bir taşla değiştirilir
        /// ve swapVisuals(gelen, verilen) çağrılır.
        /// </summary>
        public bool Apply(OkeyOnlineView view, Action<int, int> swapVisuals)
        {
            View = view;
            // A new hand number discards all remembered placements, since they belong to another
            // deal.
            bool handChanged = !hasPrev || view.handNumber != prevHand;
            if (handChanged)
            {
                foreach (var list in prevHidden) list.Clear();
                prevKnown.Clear();
            }
            // Reveal only counts once the hand is over; a negative indicator or finishTile means
            // none.
            var known = new HashSet<int>(view.hand ?? new int[0]);
            for (int seat = 0; seat < Pile; seat++)
            {
                known.UnionWith(Tiles(view.discards, seat));
                if (view.handOver) known.UnionWith(Tiles(view.reveal, seat));
            }
            if (view.melds != null)
                foreach (var meld in view.melds) known.UnionWith(meld.tiles ?? new int[0]);
            if (view.indicator >= 0) known.Add(view.indicator);
            if (view.finishTile >= 0) known.Add(view.finishTile);

            if (!handChanged)
            {
                for (int seat = 0; seat < Pile; seat++)
                {
                    // The player's own seat never held hidden tiles, so it is skipped unless
                    // spectating.
                    if (seat == view.seat && !view.spectator) continue;
                    int local = ToLocal(seat);
                    foreach (var tile in Tiles(view.discards, seat)) ComeFrom(tile, local, known, swapVisuals);
                    if (view.handOver) foreach (var tile in Tiles(view.reveal, seat)) ComeFrom(tile, local, known, swapVisuals);
                    if (view.melds != null)
                        foreach (var meld in view.melds)
                            if (meld.owner == seat)
                                foreach (var tile in meld.tiles ?? new int[0])
                                    ComeFrom(tile, local, known, swapVisuals);
                }
                // A tile newly in the player's hand is treated as drawn from the pile top.
                foreach (var tile in view.hand ?? new int[0]) ComeFromPileTop(tile, swapVisuals);
            }

            var handsBy = new List<int>[Pile];
            var discardsBy = new List<int>[Pile];
            for (int seat = 0; seat < Pile; seat++)
            {
                int local = ToLocal(seat);
                discardsBy[local] = new List<int>(Tiles(view.discards, seat));
                // Null marks a hand that must be filled with hidden tiles.
                handsBy[local] = seat == view.seat && !view.spectator
                    ? new List<int>(view.hand ?? new int[0])
                    : view.handOver ? new List<int>(Tiles(view.reveal, seat)) : null;
            }
            int first = FirstHidden;
            var sizes = new int[5];
            for (int local = first; local <= 3; local++)
            {
                int seat = ToServer(local);
                // Known hands, or all seats when handCounts is missing, need zero hidden tiles.
                sizes[local] = handsBy[local] != null || view.handCounts == null
                    ? 0 : view.handCounts[seat];
            }
            sizes[4] = view.pileCount;
            var next = new List<int>[5];
            var fixedTiles = new HashSet<int>();
            for (int i = first; i <= 4; i++)
            {
                next[i] = new List<int>();
                foreach (var tile in prevHidden[i])
                {
                    if (next[i].Count >= sizes[i]) break;
                    // Drops tiles now visible and any id already kept for an earlier container.
                    if (known.Contains(tile) || !fixedTiles.Add(tile)) continue;
                    next[i].Add(tile);
                }
            }
            // fill takes ids from the end: with 10 pool ids and local 1 needing 3, it gets
            // pool[9], pool[8], pool[7]. If the pool runs out, later containers stay short.
            var pool = new List<int>();
            for (int t = 0; t < OkeyTiles.TileCount; t++)
                if (!known.Contains(t) && !fixedTiles.Contains(t)) pool.Add(t);
            int fill = pool.Count - 1;
            for (int i = first; i <= 4; i++)
                while (next[i].Count < sizes[i] && fill >= 0) next[i].Add(pool[fill--]);
            for (int i = first; i <= 4; i++)
            {
                prevHidden[i].Clear(); prevHidden[i].AddRange(next[i]);
                // Only hidden seat hands take the filled list; known hands keep their own tiles.
                if (i <= 3 && handsBy[i] == null) handsBy[i] = next[i];
            }
            prevKnown.Clear(); prevKnown.UnionWith(known);
            prevHand = view.handNumber;
            hasPrev = true;
            Build(view, handsBy, discardsBy, next[4]);
            return handChanged;
        }

        /// <summary>
        /// Returns the stored array itself, so callers copy it before changing anything; missing
        /// list, entry or index gives an empty array.
        /// </summary>
        static int[] Tiles(OkeyTileList[] lists, int index)
        {
            return lists != null && index < lists.Length && lists[index] != null && lists[index].tiles != null
                ? lists[index].tiles : new int[0];
        }

        int ContainerOf(int tile)
        {
            for (int i = 0; i <= 4; i++) if (prevHidden[i].Contains(tile)) return i;
            // -1 means the tile is not hidden anywhere.
            return -1;
        }

        /// <summary>
        /// Exchanges the revealed tile with one tile of the showing seat's container, so both
        /// containers keep their sizes.
        /// </summary>
        void ComeFrom(int tile, int local, HashSet<int> known, Action<int, int> swapVisuals)
        {
            if (prevKnown.Contains(tile)) return;
            int from = ContainerOf(tile);
            if (from < 0 || from == local) return;
            var mine = prevHidden[local];
            // Scans from the end for a tile still hidden; if none remains, no swap happens.
            for (int s = mine.Count - 1; s >= 0; s--)
            {
                int sacrificed = mine[s];
                if (known.Contains(sacrificed)) continue;
                mine[s] = tile;
                prevHidden[from][prevHidden[from].IndexOf(tile)] = sacrificed;
                if (swapVisuals != null) swapVisuals(tile, sacrificed);
                break;
            }
        }

        /// <summary>
        /// Makes a newly held tile the pile top by exchanging it with the tile assigned there.
        /// </summary>
        void ComeFromPileTop(int tile, Action<int, int> swapVisuals)
        {
            if (prevKnown.Contains(tile)) return;
            var pile = prevHidden[Pile];
            if (pile.Count == 0) return;
            int taken = pile[pile.Count - 1];
            if (taken == tile) return;
            int from = ContainerOf(tile);
            if (from < 0) return;
            prevHidden[from][prevHidden[from].IndexOf(tile)] = taken;
            pile[pile.Count - 1] = tile;
            if (swapVisuals != null) swapVisuals(tile, taken);
        }

        /// <summary>
        /// Writes the view as keyed state in local seating and imports exactly one game; the other
        /// property becomes null.
        /// </summary>
        void Build(OkeyOnlineView view, List<int>[] hands, List<int>[] discards, List<int> pile)
        {
            var writer = new OkeyStateWriter();
            writer.Put("hand", view.handNumber);
            writer.Put("dealer", ToLocal(view.dealer));
            writer.Put("current", ToLocal(view.current));
            writer.Put("phase", view.phase);
            writer.Put("over", view.handOver);
            // -1 is written as is, since rotating it would yield a real seat.
            writer.Put("winner", view.winner >= 0 ? ToLocal(view.winner) : -1);
            writer.Put("indicator", view.indicator);
            writer.Put("okey", view.okeyKind);
            writer.Put("pile", pile);
            for (int seat = 0; seat < Pile; seat++)
            {
                writer.Put("h" + seat, hands[seat]);
                writer.Put("d" + seat, discards[seat]);
            }
            // Variant 1 builds the 101 game; any other value builds the standard game.
            if (view.variant == 1)
            {
                writer.Put("handCount", view.handCount);
                writer.Put("mult", view.multiplier);
                writer.Put("taken", view.takenDiscard);
                writer.Put("openedTurn", view.openedThisTurn);
                writer.Put("okeyFinish", view.finishedWithOkey);
                writer.Put("lastPenalty", view.lastDiscardPenalty);
                writer.Put("totals", Rotated(view.scores));
                writer.Put("handScores", Rotated(view.handScores));
                writer.Put("penalties", Rotated(view.penalties));
                writer.Put("opened", Rotated(view.opened));
                int count = view.melds != null ? view.melds.Length : 0;
                writer.Put("meldCount", count);
                for (int i = 0; i < count; i++)
                {
                    var meld = view.melds[i];
                    // Six fields per meld with the owner rotated; its tiles go under a separate
                    // key.
                    writer.Put("m" + i, new[] { meld.kind, ToLocal(meld.owner), meld.color,
                        meld.start, meld.number, meld.points });
                    writer.Put("mt" + i, meld.tiles ?? new int[0]);
                }
                YuzBir = Okey101Game.Import(writer.ToString(), 1);
                Standard = null;
            }
            else
            {
                writer.Put("result", view.result);
                writer.Put("finish", view.finishTile);
                writer.Put("scores", Rotated(view.scores));
                var showers = new List<int>();
                foreach (int seat in view.showers ?? new int[0]) showers.Add(ToLocal(seat));
                writer.Put("showers", showers);
                Standard = OkeyGame.Import(writer.ToString(), 1);
                YuzBir = null;
            }
        }

        /// <summary>
        /// With View.seat 1 and {10,20,30,40} it yields {20,30,40,10}; null or short arrays give 0
        /// for missing seats.
        /// </summary>
        int[] Rotated(int[] bySeat)
        {
            var local = new int[Pile];
            for (int l = 0; l < Pile; l++)
                local[l] = bySeat != null && ToServer(l) < bySeat.Length ? bySeat[ToServer(l)] : 0;
            return local;
        }
    }
}
