/*
 * Runs a four-seat 101-style okey match: StartHand deals a seeded shuffle, and each turn moves
 * from a Draw phase (DrawFromPile or TakeDiscard) to a Discard phase in which LayMelds, LayOff and
 * TakeOkey may change the table before Discard hands play to the next seat. Hands, discard stacks,
 * the draw pile, table melds and each seat's opening state are public shared state that every
 * action checks and then mutates; rejected actions return an error code or -1. FinishHand scores
 * into Totals when a seat empties its hand or the pile runs out, and Export and Import carry the
 * whole state as keyed values.
 */
namespace BradaRo.Okey
{
    public sealed class Okey101Game
    {
        public const int PlayerCount = 4;
        public const int OpenThreshold = 101;
        public const int MinOpenPairs = 5;
        /// <summary>
        /// Charged per wild tile a loser still holds at scoring, per penalized discard and per
        /// returned discard; the winner scores its negation times Multiplier.
        /// </summary>
        public const int Penalty = 101;
        /// <summary>
        /// Flat score for a seat that never opened, before the multiplier is applied.
        /// </summary>
        public const int UnopenedScore = 202;
        /// <summary>
        /// Lay-offs allowed per turn to a seat whose opening was made of pairs.
        /// </summary>
        public const int PairOpenerLayOffLimit = 2;

        /// <summary>
        /// Seeded once in the constructor and not exported, so an imported game shuffles its later
        /// hands from the seed passed to Import.
        /// </summary>
        private readonly System.Random random;
        public readonly System.Collections.Generic.List<int>[] Hands =
            new System.Collections.Generic.List<int>[PlayerCount];
        public readonly System.Collections.Generic.List<int>[] Discards =
            new System.Collections.Generic.List<int>[PlayerCount];
        public readonly System.Collections.Generic.List<int> DrawPile = new System.Collections.Generic.List<int>();
        public readonly System.Collections.Generic.List<OkeyTableMeld> Melds =
            new System.Collections.Generic.List<OkeyTableMeld>();

        /// <summary>
        /// None until the seat's first successful LayMelds; afterwards it fixes whether that seat
        /// may lay pairs, melds or both.
        /// </summary>
        public readonly Okey101Open[] Opened = new Okey101Open[PlayerCount];
        public readonly int[] Totals = new int[PlayerCount];
        public readonly int[] HandScores = new int[PlayerCount];
        /// <summary>
        /// Accumulated during a hand and only added into HandScores by FinishHand; StartHand and
        /// VoidHand reset them to zero.
        /// </summary>
        public readonly int[] Penalties = new int[PlayerCount];
        public int HandCount = 11;
        public int IndicatorTile { get; private set; } = -1;
        public int OkeyKind { get; private set; } = -1;
        /// <summary>
        /// Starts at 3 so the first StartHand advances the dealer to seat 0 and seat 1 plays first.
        /// </summary>
        public int Dealer { get; private set; } = 3;
        public int Current { get; private set; }
        public OkeyTurnPhase Phase { get; private set; }
        public int Winner { get; private set; } = -1;
        public int Multiplier { get; private set; } = 1;
        public bool HandOver { get; private set; }
        public int HandNumber { get; private set; }
        /// <summary>
        /// Id of the tile taken from the discards this turn, or -1; while that tile is still in
        /// hand, Discard refuses every tile.
        /// </summary>
        public int TakenDiscard { get; private set; } = -1;
        /// <summary>
        /// Maps a wild tile id to the seat that put it on the table; TakeOkey reads and removes the
        /// entry when the wild comes back to a hand.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<int, int> WildPlacer =
            new System.Collections.Generic.Dictionary<int, int>();
        public bool OpenedThisTurn { get; private set; }
        public int LayOffsThisTurn { get; private set; }
        /// <summary>
        /// Set by TakeOkey to the seat the last returned wild is credited to, or -1 after a failed
        /// call.
        /// </summary>
        public int LastOkeyTakenFrom { get; private set; } = -1;
        public bool HandVoided { get; private set; }
        public bool FinishedWithOkey { get; private set; }
        /// <summary>0 none, 1 a wild tile, 2 a layable tile.</summary>
        public int LastDiscardPenalty { get; private set; }

        public Okey101Game(int seed)
        {
            random = new System.Random(seed);
            for (int p = 0; p < PlayerCount; p++)
            {
                Hands[p] = new System.Collections.Generic.List<int>();
                Discards[p] = new System.Collections.Generic.List<int>();
            }
        }

        public static int Next(int player)
        {
            return (player + 1) % PlayerCount;
        }

        public static int Previous(int player)
        {
            // Adds PlayerCount before the modulo so seat 0 wraps to 3 instead of -1.
            return (player + PlayerCount - 1) % PlayerCount;
        }

        public bool MatchOver => HandOver && HandNumber >= HandCount;

        public void StartHand()
        {
            // Both counters advance here, and VoidHand steps both back so a voided hand is
            // replayed with the same number and dealer.
            HandNumber++;
            Dealer = Next(Dealer);
            HandOver = false;
            Winner = -1;
            Multiplier = 1;
            TakenDiscard = -1;
            OpenedThisTurn = false;
            LayOffsThisTurn = 0;
            HandVoided = false;
            FinishedWithOkey = false;
            LastDiscardPenalty = 0;
            LastOkeyTakenFrom = -1;
            WildPlacer.Clear();
            DrawPile.Clear();
            Melds.Clear();
            for (int p = 0; p < PlayerCount; p++)
            {
                Hands[p].Clear();
                Discards[p].Clear();
                Opened[p] = Okey101Open.None;
                HandScores[p] = 0;
                Penalties[p] = 0;
            }

            // Tile values are ids; their kind, colour and number come only through OkeyTiles
            // helpers.
            var tiles = OkeyTiles.CreateShuffledSet(random);
            // The indicator is the first face-up tile: never a false joker.
            int indicator = 0;
            while (OkeyTiles.IsFalseJoker(tiles[indicator]))
            {
                indicator++;
            }
            // The chosen indicator leaves the set, so it is neither dealt nor placed in the pile.
            IndicatorTile = tiles[indicator];
            tiles.RemoveAt(indicator);
            // The wild kind is derived from the indicator's kind, not picked separately.
            OkeyKind = OkeyTiles.OkeyKindFor(OkeyTiles.KindOf(IndicatorTile));
            // The seat after the dealer gets 22 tiles and the rest 21, taken as consecutive
            // slices; with the dealer at 0, seat 1 takes tiles 0-21 and seat 2 starts at index 22.
            int first = Next(Dealer);
            int take = 0;
            for (int p = 0; p < PlayerCount; p++)
            {
                int count = p == first ? 22 : 21;
                Hands[p].AddRange(tiles.GetRange(take, count));
                take += count;
            }
            // Everything not dealt becomes the pile, which DrawFromPile takes from the end.
            DrawPile.AddRange(tiles.GetRange(take, tiles.Count - take));
            Current = first;
            // The starting seat already holds the extra tile, so it opens in the Discard phase
            // without drawing.
            Phase = OkeyTurnPhase.Discard;
        }

        /// <summary>
        /// Only the top of the previous seat's stack can be taken; -1 means that stack is empty.
        /// </summary>
        public int AvailableDiscard()
        {
            var discards = Discards[Previous(Current)];
            return discards.Count > 0 ? discards[discards.Count - 1] : -1;
        }

        public int DrawFromPile()
        {
            if (HandOver || Phase != OkeyTurnPhase.Draw || DrawPile.Count == 0)
            {
                return -1;
            }
            // The last element is the top of the pile, so removal from the end costs nothing.
            int tile = DrawPile[DrawPile.Count - 1];
            DrawPile.RemoveAt(DrawPile.Count - 1);
            Hands[Current].Add(tile);
            Phase = OkeyTurnPhase.Discard;
            return tile;
        }

        public int TakeDiscard()
        {
            if (HandOver || Phase != OkeyTurnPhase.Draw)
            {
                return -1;
            }
            var discards = Discards[Previous(Current)];
            if (discards.Count == 0)
            {
                return -1;
            }
            int tile = discards[discards.Count - 1];
            discards.RemoveAt(discards.Count - 1);
            Hands[Current].Add(tile);
            // Recorded so LayMelds and Discard can force the tile to be used and
            // ReturnTakenDiscard can give it back.
            TakenDiscard = tile;
            Phase = OkeyTurnPhase.Discard;
            return tile;
        }

        /// A tile taken from the discards can be given back; the taker draws from the
        /// pile instead and takes a penalty.
        public int ReturnTakenDiscard()
        {
            // Returning needs the taken tile still in hand and a non-empty pile to draw the
            // replacement from.
            if (HandOver || Phase != OkeyTurnPhase.Discard || TakenDiscard < 0 ||
                !Hands[Current].Contains(TakenDiscard) || DrawPile.Count == 0)
            {
                return -1;
            }
            Hands[Current].Remove(TakenDiscard);
            Discards[Previous(Current)].Add(TakenDiscard);
            TakenDiscard = -1;
            // The return itself costs one Penalty, whatever the drawn tile turns out to be.
            Penalties[Current] += Penalty;
            // Switching back to Draw lets DrawFromPile pass its own phase check; the drawn tile id
            // is the result.
            Phase = OkeyTurnPhase.Draw;
            return DrawFromPile();
        }

        /// <summary>
        /// Validates every group and all opening rules before touching the hand, so a rejected call
        /// changes no shared state; on success the groups move to the table as one action.
        /// </summary>
        public Okey101Error LayMelds(System.Collections.Generic.List<System.Collections.Generic.List<int>> groups, bool pairs)
        {
            if (HandOver || Phase != OkeyTurnPhase.Discard || groups == null || groups.Count == 0)
            {
                return Okey101Error.NotAllowedNow;
            }
            var hand = Hands[Current];
            var used = new System.Collections.Generic.HashSet<int>();
            var built = new System.Collections.Generic.List<OkeyTableMeld>();
            int value = 0;
            foreach (var group in groups)
            {
                foreach (int tile in group)
                {
                    // Each tile must be in the current hand and may appear only once across all
                    // groups, which the HashSet enforces.
                    if (!hand.Contains(tile) || !used.Add(tile))
                    {
                        return Okey101Error.InvalidMeld;
                    }
                }
                var meld = pairs
                    ? OkeyMeldRules.TryMakePair(group, OkeyKind)
                    : OkeyMeldRules.TryMakeMeld(group, OkeyKind, false);
                if (meld == null)
                {
                    return Okey101Error.InvalidMeld;
                }
                meld.Owner = Current;
                // Points of all groups are summed, since a meld opening is judged on the total of
                // this call.
                value += meld.Points;
                built.Add(meld);
            }
            // At least one tile must stay for the closing discard; with 14 tiles in hand, using 14
            // is rejected while using 13 is allowed.
            if (used.Count > hand.Count - 1)
            {
                return Okey101Error.MustKeepOneTile;
            }
            // An unopened seat that took a discard may open only with groups that include that
            // tile.
            if (Opened[Current] == Okey101Open.None && TakenDiscard >= 0 &&
                hand.Contains(TakenDiscard) && !used.Contains(TakenDiscard))
            {
                return Okey101Error.MustUseTakenTile;
            }
            var open = Opened[Current];
            if (open == Okey101Open.None)
            {
                // A pairs opening needs at least MinOpenPairs pairs in this single call.
                if (pairs && built.Count < MinOpenPairs)
                {
                    return Okey101Error.NotEnoughPairs;
                }
                // Laying all but one tile lets a meld opening pass even below OpenThreshold, since
                // the seat then goes out with its discard.
                bool wentOut = used.Count == hand.Count - 1;
                if (!pairs && value < OpenThreshold && !wentOut)
                {
                    return Okey101Error.NotEnoughPoints;
                }
            }
            else
            {
                // A seat that opened with pairs can never lay runs or sets afterwards.
                if (open == Okey101Open.Pairs && !pairs)
                {
                    return Okey101Error.WrongOpenType;
                }
                // A meld opener may lay pairs only after another seat has opened with pairs.
                if (open == Okey101Open.Melds && pairs && !AnyPairOpener(Current))
                {
                    return Okey101Error.NoPairOpener;
                }
            }
            // Wild tiles are recorded with their placer so a later TakeOkey can credit the seat
            // that put them down.
            foreach (int tile in used)
            {
                hand.Remove(tile);
                if (OkeyTiles.IsWild(tile, OkeyKind))
                {
                    WildPlacer[tile] = Current;
                }
            }
            Melds.AddRange(built);
            if (open == Okey101Open.None)
            {
                Opened[Current] = pairs ? Okey101Open.Pairs : Okey101Open.Melds;
                OpenedThisTurn = true;
                // A first opening by the fourth pair opener voids the hand instead of continuing
                // it.
                if (AllOpenedWithPairs())
                {
                    VoidHand();
                }
            }
            return Okey101Error.None;
        }

        /// <summary>
        /// True when any seat other than except opened with pairs; passing the current seat keeps
        /// its own opening from counting.
        /// </summary>
        public bool AnyPairOpener(int except)
        {
            for (int p = 0; p < PlayerCount; p++)
            {
                if (p != except && Opened[p] == Okey101Open.Pairs)
                {
                    return true;
                }
            }
            return false;
        }

        private bool AllOpenedWithPairs()
        {
            for (int p = 0; p < PlayerCount; p++)
            {
                if (Opened[p] != Okey101Open.Pairs)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ends the hand with no winner and zero hand scores while leaving Totals alone; stepping
        /// HandNumber and Dealer back means the next StartHand, which advances both, replays the
        /// same hand.
        /// </summary>
        private void VoidHand()
        {
            HandOver = true;
            HandVoided = true;
            Winner = -1;
            Multiplier = 1;
            for (int p = 0; p < PlayerCount; p++)
            {
                HandScores[p] = 0;
                Penalties[p] = 0;
            }
            HandNumber--;
            Dealer = Previous(Dealer);
        }

        /// <summary>
        /// Adds one hand tile to the meld at meldIndex; OkeyMeldRules.LayOff decides the fit and
        /// changes the meld only when it returns true.
        /// </summary>
        public Okey101Error LayOff(int tile, int meldIndex)
        {
            if (HandOver || Phase != OkeyTurnPhase.Discard ||
                meldIndex < 0 || meldIndex >= Melds.Count)
            {
                return Okey101Error.NotAllowedNow;
            }
            var hand = Hands[Current];
            if (!hand.Contains(tile))
            {
                return Okey101Error.NotAllowedNow;
            }
            if (Opened[Current] == Okey101Open.None)
            {
                return Okey101Error.NotOpened;
            }
            // Keeps one tile for the closing discard, as LayMelds does.
            if (hand.Count < 2)
            {
                return Okey101Error.MustKeepOneTile;
            }
            // The counter only resets in Discard and StartHand, so the limit is per turn.
            if (Opened[Current] == Okey101Open.Pairs && LayOffsThisTurn >= PairOpenerLayOffLimit)
            {
                return Okey101Error.LayOffLimit;
            }
            if (!OkeyMeldRules.LayOff(Melds[meldIndex], tile, OkeyKind))
            {
                return Okey101Error.DoesNotFit;
            }
            // Counted only after the fit succeeds, so rejected tries do not use up a pair opener's
            // allowance.
            LayOffsThisTurn++;
            hand.Remove(tile);
            if (OkeyTiles.IsWild(tile, OkeyKind))
            {
                WildPlacer[tile] = Current;
            }
            return Okey101Error.None;
        }

        /// Hand tiles that go onto the meld in exchange for its wilds, which come back
        /// through wilds: the tile alone for a run or pair, or the tile plus the hand
        /// tiles of the group's missing colors. Null when no swap fits.
        public System.Collections.Generic.List<int> OkeySwapTiles(int player, int tile, int meldIndex,
            out System.Collections.Generic.List<int> wilds)
        {
            // Always allocated, so callers get an empty list rather than null when no swap is
            // found.
            wilds = new System.Collections.Generic.List<int>();
            // A wild tile cannot replace a wild on the table.
            if (meldIndex < 0 || meldIndex >= Melds.Count || OkeyTiles.IsWild(tile, OkeyKind))
            {
                return null;
            }
            var hand = Hands[player];
            if (!hand.Contains(tile))
            {
                return null;
            }
            var meld = Melds[meldIndex];
            int effective = OkeyTiles.EffectiveKind(tile, OkeyKind);
            switch (meld.Kind)
            {
                case OkeyMeldKind.Run:
                    {
                        for (int i = 0; i < meld.Tiles.Count; i++)
                        {
                            if (!OkeyTiles.IsWild(meld.Tiles[i], OkeyKind))
                            {
                                continue;
                            }
                            // A wild in a run stands for Start plus its position; position 14
                            // wraps to 1, so for Start 12 the tile at index 2 stands for a 1 of
                            // the run's colour.
                            int number = meld.Start + i;
                            int value = number == 14 ? 1 : number;
                            if (OkeyTiles.Kind(meld.Color, value) == effective)
                            {
                                wilds.Add(meld.Tiles[i]);
                                // Only the first wild whose stood-for kind matches the tile is
                                // swapped.
                                return new System.Collections.Generic.List<int>() { tile };
                            }
                        }
                        return null;
                    }
                case OkeyMeldKind.Pair:
                    {
                        // Scans the pair for one wild and one real tile; a pair without both
                        // halves yields no swap.
                        int real = -1;
                        int wild = -1;
                        foreach (int other in meld.Tiles)
                        {
                            if (OkeyTiles.IsWild(other, OkeyKind))
                            {
                                wild = other;
                            }
                            else
                            {
                                real = other;
                            }
                        }
                        // The hand tile must equal the real half's effective kind to take the
                        // wild's place.
                        if (wild < 0 || real < 0 || OkeyTiles.EffectiveKind(real, OkeyKind) != effective)
                        {
                            return null;
                        }
                        wilds.Add(wild);
                        return new System.Collections.Generic.List<int>() { tile };
                    }
                default:
                    // Any other kind goes to the set logic, which may need more than one hand
                    // tile.
                    return groupSwapTiles(player, tile, meldIndex, out wilds);
            }
        }

        /// <summary>
        /// For a set, the swap must fill every colour the real tiles lack, and then all of the
        /// set's wilds come back; either the hand supplies each missing colour or the swap fails.
        /// </summary>
        private System.Collections.Generic.List<int> groupSwapTiles(int player, int tile, int meldIndex,
            out System.Collections.Generic.List<int> wilds)
        {
            wilds = new System.Collections.Generic.List<int>();
            var hand = Hands[player];
            var meld = Melds[meldIndex];
            int effective = OkeyTiles.EffectiveKind(tile, OkeyKind);
            // The tile's number must equal the set's number.
            int number = OkeyTiles.NumberOfKind(effective);
            if (number != meld.Number)
            {
                return null;
            }
            int present = 0;
            foreach (int other in meld.Tiles)
            {
                if (OkeyTiles.IsWild(other, OkeyKind))
                {
                    wilds.Add(other);
                }
                else
                {
                    // present is a four-bit mask of the colours already held by real tiles.
                    present |= 1 << OkeyTiles.ColorOfKind(OkeyTiles.EffectiveKind(other, OkeyKind));
                }
            }
            // No swap when the set has no wild or the tile's colour is already real in it.
            if (wilds.Count == 0 || (present & (1 << OkeyTiles.ColorOfKind(effective))) != 0)
            {
                return null;
            }
            var result = new System.Collections.Generic.List<int>() { tile };
            present |= 1 << OkeyTiles.ColorOfKind(effective);
            // Example: a set of 7s with real colours 0 and 1 plus a wild, offered a 7 of colour 2,
            // makes the mask 0b0111; the loop must then find a non-wild 7 of colour 3 in hand, or
            // returns null.
            for (int color = 0; color < 4; color++)
            {
                if ((present & (1 << color)) != 0)
                {
                    continue;
                }
                int idx = hand.FindIndex(delegate (int other)
                {
                    // Compares tile ids, so a second physical copy of the same kind can still fill
                    // a colour.
                    return other != tile && !OkeyTiles.IsWild(other, OkeyKind) &&
                        OkeyTiles.EffectiveKind(other, OkeyKind) == OkeyTiles.Kind(color, meld.Number);
                });
                if (idx < 0)
                {
                    return null;
                }
                result.Add(hand[idx]);
                present |= 1 << color;
            }
            return result;
        }

        public Okey101Error TakeOkey(int tile, int meldIndex)
        {
            // Cleared first so a rejected call leaves -1, not the result of an earlier swap.
            LastOkeyTakenFrom = -1;
            if (HandOver || Phase != OkeyTurnPhase.Discard ||
                meldIndex < 0 || meldIndex >= Melds.Count)
            {
                return Okey101Error.NotAllowedNow;
            }
            var hand = Hands[Current];
            if (!hand.Contains(tile))
            {
                return Okey101Error.NotAllowedNow;
            }
            if (Opened[Current] == Okey101Open.None)
            {
                return Okey101Error.NotOpened;
            }
            System.Collections.Generic.List<int> taken;
            // OkeySwapTiles returns the hand tiles first and puts the meld's wilds in its out
            // parameter. Here those are named handTiles and taken.
            var handTiles = OkeySwapTiles(Current, tile, meldIndex, out taken);
            if (handTiles == null)
            {
                return Okey101Error.DoesNotFit;
            }
            var meld = Melds[meldIndex];
            // Runs and pairs swap one for one in place, keeping the meld's order and points.
            if (meld.Kind != OkeyMeldKind.Set)
            {
                int idx = meld.Tiles.IndexOf(taken[0]);
                meld.Tiles[idx] = handTiles[0];
            }
            else
            {
                // A set loses all its wilds, gains the supplied hand tiles, and has its points
                // recomputed as number times tile count.
                foreach (int wild in taken)
                {
                    meld.Tiles.Remove(wild);
                }
                meld.Tiles.AddRange(handTiles);
                meld.Points = meld.Number * meld.Tiles.Count;
            }
            foreach (int wild in handTiles)
            {
                hand.Remove(wild);
            }
            // Each wild goes to the hand; with several wilds, LastOkeyTakenFrom ends as the source
            // of the last one.
            foreach (int picked in taken)
            {
                hand.Add(picked);
                int owner;
                // Wilds with no recorded placer are credited to the meld's owner.
                int from = WildPlacer.TryGetValue(picked, out owner) ? owner : meld.Owner;
                WildPlacer.Remove(picked);
                LastOkeyTakenFrom = from;
            }
            return Okey101Error.None;
        }

        /// <summary>
        /// Wild tiles never count as layable, so DiscardPenaltyKind reports them as wild instead.
        /// </summary>
        public bool IsLayable(int tile)
        {
            if (OkeyTiles.IsWild(tile, OkeyKind))
            {
                return false;
            }
            foreach (var meld in Melds)
            {
                if (OkeyMeldRules.CanLayOff(meld, tile, OkeyKind, out _))
                {
                    return true;
                }
            }
            return false;
        }

        /// 0 none, 1 wild, 2 layable: these cost 101 when discarded.
        public int DiscardPenaltyKind(int player, int tile)
        {
            // A last tile is never penalized, because discarding it finishes the hand.
            if (Hands[player].Count <= 1)
            {
                return 0;
            }
            if (OkeyTiles.IsWild(tile, OkeyKind))
            {
                return 1;
            }
            return IsLayable(tile) ? 2 : 0;
        }

        public Okey101Error Discard(int tile)
        {
            if (HandOver || Phase != OkeyTurnPhase.Discard)
            {
                return Okey101Error.NotAllowedNow;
            }
            var hand = Hands[Current];
            if (!hand.Contains(tile))
            {
                return Okey101Error.NotAllowedNow;
            }
            if (TakenDiscard >= 0 && hand.Contains(TakenDiscard))
            {
                return Okey101Error.MustUseTakenTile;
            }
            // Worked out before removal, so the one-tile check above still sees the tile in hand.
            LastDiscardPenalty = DiscardPenaltyKind(Current, tile);
            hand.Remove(tile);
            Discards[Current].Add(tile);
            // An empty hand after the discard wins; finishing with a wild doubles the multiplier
            // in FinishHand.
            if (hand.Count == 0)
            {
                Winner = Current;
                FinishedWithOkey = OkeyTiles.IsWild(tile, OkeyKind);
                FinishHand();
                return Okey101Error.None;
            }
            // The penalty is skipped on a finishing discard because that path returns earlier.
            if (LastDiscardPenalty != 0)
            {
                Penalties[Current] += Penalty;
            }
            Current = Next(Current);
            Phase = OkeyTurnPhase.Draw;
            TakenDiscard = -1;
            // Per-turn state is cleared only here, when play actually passes to the next seat.
            OpenedThisTurn = false;
            LayOffsThisTurn = 0;
            // When the pile is empty after a turn, the hand ends with Winner still -1 and everyone
            // scores as a loser.
            if (DrawPile.Count == 0)
            {
                FinishHand();
            }
            return Okey101Error.None;
        }

        public int HandValue(int player)
        {
            int total = 0;
            foreach (int tile in Hands[player])
            {
                // A wild in hand counts its printed number; other tiles are valued by
                // OkeyMeldRules.TileValue.
                total += OkeyTiles.IsWild(tile, OkeyKind)
                    ? OkeyTiles.NumberOfKind(OkeyTiles.KindOf(tile))
                    : OkeyMeldRules.TileValue(tile, OkeyKind);
            }
            return total;
        }

        public int OkeysInHand(int player)
        {
            int count = 0;
            foreach (int tile in Hands[player])
            {
                if (OkeyTiles.IsWild(tile, OkeyKind))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Writes every field needed to rebuild the state; keys must match the ones Import reads.
        /// </summary>
        public string Export()
        {
            var w = new OkeyStateWriter();
            w.Put("hand", HandNumber);
            w.Put("handCount", HandCount);
            w.Put("dealer", Dealer);
            w.Put("current", Current);
            w.Put("phase", (int)Phase);
            w.Put("over", HandOver);
            w.Put("winner", Winner);
            w.Put("mult", Multiplier);
            w.Put("taken", TakenDiscard);
            w.Put("openedTurn", OpenedThisTurn);
            w.Put("layoffs", LayOffsThisTurn);
            w.Put("voided", HandVoided);
            w.Put("okeyFinish", FinishedWithOkey);
            w.Put("lastPenalty", LastDiscardPenalty);
            w.Put("okeyTakenFrom", LastOkeyTakenFrom);
            // The dictionary is flattened as alternating tile id and seat, the pairs Import walks
            // two at a time.
            var placers = new System.Collections.Generic.List<int>();
            foreach (var pair in WildPlacer)
            {
                placers.Add(pair.Key);
                placers.Add(pair.Value);
            }
            w.Put("wildPlacers", placers);
            w.Put("indicator", IndicatorTile);
            w.Put("okey", OkeyKind);
            w.Put("totals", Totals);
            w.Put("handScores", HandScores);
            w.Put("penalties", Penalties);
            var open = new int[PlayerCount];
            for (int p = 0; p < PlayerCount; p++)
            {
                open[p] = (int)Opened[p];
            }
            w.Put("opened", open);
            w.Put("pile", DrawPile);
            for (int p = 0; p < PlayerCount; p++)
            {
                w.Put("h" + p, Hands[p]);
                w.Put("d" + p, Discards[p]);
            }
            w.Put("meldCount", Melds.Count);
            for (int i = 0; i < Melds.Count; i++)
            {
                var meld = Melds[i];
                // The header order must match the data indexes Import assigns Kind, Owner, Color,
                // Start, Number and Points from.
                w.Put("m" + i, new int[] { (int)meld.Kind, meld.Owner, meld.Color, meld.Start, meld.Number, meld.Points });
                w.Put("mt" + i, meld.Tiles);
            }
            return w.ToString();
        }

        /// <summary>
        /// Rebuilds a game from Export text; missing keys fall back to the defaults given here, and
        /// the seed only feeds later shuffles.
        /// </summary>
        public static Okey101Game Import(string text, int seed)
        {
            var r = new OkeyStateReader(text);
            var game = new Okey101Game(seed);
            game.HandNumber = r.Int("hand", 0);
            game.HandCount = r.Int("handCount", 5);
            game.Dealer = r.Int("dealer", 0);
            game.Current = r.Int("current", 0);
            game.Phase = (OkeyTurnPhase)r.Int("phase", 0);
            game.HandOver = r.Bool("over");
            game.Winner = r.Int("winner", -1);
            game.Multiplier = r.Int("mult", 1);
            game.TakenDiscard = r.Int("taken", -1);
            game.OpenedThisTurn = r.Bool("openedTurn");
            game.LayOffsThisTurn = r.Int("layoffs", 0);
            game.HandVoided = r.Bool("voided");
            game.FinishedWithOkey = r.Bool("okeyFinish");
            game.LastDiscardPenalty = r.Int("lastPenalty", 0);
            game.LastOkeyTakenFrom = r.Int("okeyTakenFrom", -1);
            var placers = r.List("wildPlacers");
            // Reads id and seat pairs; an odd trailing value is ignored.
            for (int i = 0; i + 1 < placers.Count; i += 2)
            {
                game.WildPlacer[placers[i]] = placers[i + 1];
            }
            game.IndicatorTile = r.Int("indicator", -1);
            game.OkeyKind = r.Int("okey", -1);
            Fill(game.Totals, r.List("totals"));
            Fill(game.HandScores, r.List("handScores"));
            Fill(game.Penalties, r.List("penalties"));
            var open = r.List("opened");
            for (int p = 0; p < PlayerCount && p < open.Count; p++)
            {
                game.Opened[p] = (Okey101Open)open[p];
            }
            game.DrawPile.AddRange(r.List("pile"));
            for (int p = 0; p < PlayerCount; p++)
            {
                game.Hands[p].AddRange(r.List("h" + p));
                game.Discards[p].AddRange(r.List("d" + p));
            }
            int meldCount = r.Int("meldCount", 0);
            for (int i = 0; i < meldCount; i++)
            {
                var data = r.List("m" + i);
                // Meld headers with fewer than six values are skipped instead of being read out of
                // range.
                if (data.Count < 6)
                {
                    continue;
                }
                var meld = new OkeyTableMeld
                {
                    Kind = (OkeyMeldKind)data[0],
                    Owner = data[1],
                    Color = data[2],
                    Start = data[3],
                    Number = data[4],
                    Points = data[5],
                };
                meld.Tiles.AddRange(r.List("mt" + i));
                game.Melds.Add(meld);
            }
            return game;
        }

        private static void Fill(int[] target, System.Collections.Generic.List<int> source)
        {
            // Copies up to the shorter length, leaving the rest of target unchanged.
            for (int i = 0; i < target.Length && i < source.Count; i++)
            {
                target[i] = source[i];
            }
        }

        /// <summary>
        /// Multiplier starts at 1 and doubles for each of a wild finish, a pairs opener winning and
        /// a winner who opened on the final turn, so all three give 8.
        /// </summary>
        private void FinishHand()
        {
            HandOver = true;
            Multiplier = 1;
            if (Winner >= 0)
            {
                if (FinishedWithOkey)
                {
                    Multiplier *= 2;
                }
                if (Opened[Winner] == Okey101Open.Pairs)
                {
                    Multiplier *= 2;
                }
                if (OpenedThisTurn)
                {
                    Multiplier *= 2;
                }
            }
            for (int p = 0; p < PlayerCount; p++)
            {
                int score;
                if (p == Winner)
                {
                    // The winner scores negatively; with Multiplier 8 that is -808.
                    score = -Penalty * Multiplier;
                }
                else if (Opened[p] == Okey101Open.None)
                {
                    // A seat that never opened gets a flat 202 times the multiplier, whatever it
                    // holds.
                    score = UnopenedScore * Multiplier;
                }
                else
                {
                    // An opened seat pays its hand value, doubled for pair openers: 15 points with
                    // Multiplier 2 gives 15 * 2 * 2 = 60.
                    score = HandValue(p) * (Opened[p] == Okey101Open.Pairs ? 2 : 1) * Multiplier;
                }
                if (p != Winner)
                {
                    // Wild tiles still held by a loser cost 101 each and are not multiplied.
                    score += OkeysInHand(p) * Penalty;
                }
                // Penalties from this hand are added last, for the winner too, before going into
                // Totals.
                HandScores[p] = score + Penalties[p];
                Totals[p] += HandScores[p];
            }
        }
    }
}
