using System.Collections.Generic;

namespace BradaRo.Okey
{
    /// <summary>
    /// Decision helpers for a bot player in the 101 variant: whether to take the offered discard,
    /// which meld, pair or lay-off move to make, and which tile to throw. Each helper reads the
    /// game's hand, opened state and table melds and returns a choice. MeldStep is the only helper
    /// that acts on the game.
    /// </summary>
    public static class Okey101Bot
    {
        /// <summary>
        /// Returns false when no discard is offered. An opened player takes any tile that some
        /// table meld can accept. Otherwise the tile must improve the hand in the way the player
        /// opened, or let an unopened hand reach the opening threshold.
        /// </summary>
        public static bool WantsDiscard(Okey101Game game, int player)
        {
            int tile = game.AvailableDiscard();

            if (tile < 0)
            {
                return false;
            }

            List<int> hand = game.Hands[player];
            int kind = game.OkeyKind;
            Okey101Open opened = game.Opened[player];

            if (opened != Okey101Open.None)
            {
                foreach (OkeyTableMeld meld in game.Melds)
                {
                    if (OkeyMeldRules.CanLayOff(meld, tile, kind, out _))
                    {
                        return true;
                    }
                }
            }

            // A copy with the candidate added, so the player's real hand is left unchanged.
            List<int> hypothetical = new List<int>(hand) {tile};

            if (opened == Okey101Open.Melds)
            {
                OkeyArrangement arrangement = OkeyHandSolver.BestArrangement(hypothetical, kind, false, false);

                // The tile must end up inside a meld, and at least one tile must stay outside all
                // melds.
                return InMelds(arrangement, tile) && arrangement.Loose.Count >= 1;
            }

            if (opened == Okey101Open.Pairs)
            {
                foreach (List<int> pair in FindPairs(hypothetical, kind))
                {
                    if (pair.Contains(tile))
                    {
                        return true;
                    }
                }

                return false;
            }

            // If the hand already reaches the threshold without the tile, the tile is not needed
            // to open.
            if (OkeyHandSolver.BestArrangement(hand, kind, false, true).Points >= Okey101Game.OpenThreshold)
            {
                return false;
            }

            OkeyArrangement pooled = OkeyHandSolver.BestArrangement(hypothetical, kind, false, true);

            // The tile must be what lifts the pooled points to the threshold, be part of a meld,
            // and leave at least one loose tile.
            return pooled.Points >= Okey101Game.OpenThreshold && InMelds(pooled, tile) && pooled.Loose.Count >= 1;
        }

        private static bool InMelds(OkeyArrangement arrangement, int tile)
        {
            foreach (OkeyMeld meld in arrangement.Melds)
            {
                if (meld.Tiles.Contains(tile)) return true;
            }

            return false;
        }
        /// <summary>
        /// Wild tiles are skipped. The other tiles are bucketed by effective kind, and consecutive
        /// tiles in each bucket are paired. Three of a kind gives one pair and four give two, with
        /// any odd leftover dropped. Pair order follows dictionary enumeration.
        /// </summary>
        public static List<List<int>> FindPairs(List<int> hand, int okeyKind)
        {
            Dictionary<int, List<int>> byKind = new Dictionary<int, List<int>>();

            foreach (int tile in hand)
            {
                if (OkeyTiles.IsWild(tile, okeyKind))
                {
                    continue;
                }

                int kind = OkeyTiles.EffectiveKind(tile, okeyKind);

                if (!byKind.TryGetValue(kind, out List<int> tiles))
                {
                    byKind[kind] = tiles = new List<int>();
                }

                tiles.Add(tile);
            }

            List<List<int>> pairs = new List<List<int>>();

            foreach (List<int> tiles in byKind.Values)
            {
                for (int i = 0; i + 1 < tiles.Count; i += 2)
                {
                    pairs.Add(new List<int> {tiles[i], tiles[i + 1]});
                }
            }

            return pairs;
        }

        /// <summary>
        /// Executes the planned move and returns true only when the game reports no error. Any
        /// action other than "takeokey" or "layoff" goes to LayMelds, flagged as pairs when the
        /// action is "pairs".
        /// </summary>
        public static bool MeldStep(Okey101Game game, int player)
        {
            Move move = PlanMeld(game, player);

            if (move == null)
            {
                return false;
            }

            if (move.Action == "takeokey")
            {
                return game.TakeOkey(move.Tile, move.MeldIndex) == Okey101Error.None;
            }

            if (move.Action == "layoff")
            {
                return game.LayOff(move.Tile, move.MeldIndex) == Okey101Error.None;
            }

            return game.LayMelds(move.Groups, move.Action == "pairs") == Okey101Error.None;
        }
        /// <summary>
        /// Returns null when nothing should be played. An unopened player either opens with melds
        /// or pairs, or waits. An opened player tries, in order, an okey swap, new melds or pairs,
        /// and then a single lay-off.
        /// </summary>
        public static Move PlanMeld(Okey101Game game, int player)
        {
            List<int> hand = game.Hands[player];
            int kind = game.OkeyKind;

            if (hand.Count <= 1)
            {
                return null;
            }

            Okey101Open opened = game.Opened[player];

            if (opened == Okey101Open.None)
            {
                OkeyArrangement arrangement = OkeyHandSolver.BestArrangement(hand, kind, false, true);

                if (arrangement.Points >= Okey101Game.OpenThreshold)
                {
                    List<List<int>> groups = ToGroups(arrangement);
                    // Trimming can remove a tile or a whole group, so the points are checked again
                    // below and the open is abandoned if they fall short.
                    KeepOneTile(groups, hand.Count, game.TakenDiscard);

                    if (Points(groups, kind) < Okey101Game.OpenThreshold)
                    {
                        return null;
                    }

                    return new Move {Action = "melds", Groups = groups};
                }

                List<List<int>> pairs = FindPairs(hand, kind);

                // Pairs are used only when the meld arrangement is weak (under 75 points), even if
                // enough pairs exist.
                if (pairs.Count >= Okey101Game.MinOpenPairs && arrangement.Points < 75)
                {
                    return new Move {Action = "pairs", Groups = pairs};
                }

                return null;
            }

            // Okey swaps are tried only with more than three tiles in hand. The taken discard is
            // never used for a swap.
            if (hand.Count > 3)
            {
                foreach (int tile in hand)
                {
                    int meld = OkeyFreeingMeld(game, player, tile);

                    if (meld >= 0 && tile != game.TakenDiscard)
                    {
                        return new Move {Action = "takeokey", Tile = tile, MeldIndex = meld};
                    }
                }
            }

            if (opened == Okey101Open.Melds)
            {
                OkeyArrangement arrangement = OkeyHandSolver.BestArrangement(hand, kind, false, false);

                if (arrangement.Melds.Count > 0)
                {
                    List<List<int>> groups = ToGroups(arrangement);
                    KeepOneTile(groups, hand.Count, game.TakenDiscard);

                    if (groups.Count > 0)
                    {
                        return new Move {Action = "melds", Groups = groups};
                    }
                }
            }
            else
            {
                List<List<int>> pairs = FindPairs(hand, kind);
                KeepOneTile(pairs, hand.Count, game.TakenDiscard);

                if (pairs.Count > 0)
                {
                    return new Move {Action = "pairs", Groups = pairs};
                }
            }

            if (hand.Count >= 2)
            {
                int bestTile = -1;
                int bestMeld = -1;
                int bestValue = -1;

                foreach (int tile in hand)
                {
                    bool wild = OkeyTiles.IsWild(tile, kind);

                    if (wild && hand.Count > 3)
                    {
                        continue;
                    }

                    // Priority ranks the taken discard first (1000), then a wild tile (500), then
                    // face value. Wild tiles are considered only when three or fewer tiles remain.
                    int value = tile == game.TakenDiscard ? 1000 : wild ? 500 : OkeyMeldRules.TileValue(tile, kind);

                    // Checking the value first skips meld scanning for tiles that cannot beat the
                    // current best. The first accepting meld is kept.
                    if (value <= bestValue)
                    {
                        continue;
                    }

                    for (int index = 0; index < game.Melds.Count; index++)
                    {
                        if (OkeyMeldRules.CanLayOff(game.Melds[index], tile, kind, out _))
                        {
                            bestTile = tile;
                            bestMeld = index;
                            bestValue = value;
                            break;
                        }
                    }
                }

                if (bestTile >= 0)
                {
                    return new Move {Action = "layoff", Tile = bestTile, MeldIndex = bestMeld};
                }
            }

            return null;
        }

        /// <summary>
        /// Groups that TryMakeMeld rejects add nothing, so a group invalidated by trimming lowers
        /// the total.
        /// </summary>
        private static int Points(List<List<int>> groups, int okeyKind)
        {
            int points = 0;

            foreach (List<int> group in groups)
            {
                OkeyTableMeld meld = OkeyMeldRules.TryMakeMeld(group, okeyKind, false);

                if (meld != null)
                {
                    points += meld.Points;
                }
            }

            return points;
        }

        private static List<List<int>> ToGroups(OkeyArrangement arrangement)
        {
            List<List<int>> groups = new List<List<int>>();

            foreach (OkeyMeld meld in arrangement.Melds)
            {
                groups.Add(new List<int>(meld.Tiles));
            }

            return groups;
        }

        /// <summary>
        /// Makes sure the groups use at most handCount − 1 tiles. For example, 14 grouped tiles
        /// from a 14-tile hand exceed the limit of 13. The call makes at most one change: it first
        /// drops the last tile of a group with four or more tiles, unless that tile is
        /// protectedTile. Failing that, it drops the last group that does not contain
        /// protectedTile.
        /// </summary>
        private static void KeepOneTile(List<List<int>> groups, int handCount, int protectedTile)
        {
            int tiles = 0;

            foreach (List<int> group in groups)
            {
                tiles += group.Count;
            }

            if (tiles <= handCount - 1 || groups.Count == 0)
            {
                return;
            }

            foreach (List<int> group in groups)
            {
                if (group.Count >= 4 && group[group.Count - 1] != protectedTile)
                {
                    group.RemoveAt(group.Count - 1);
                    return;
                }
            }

            for (int index = groups.Count - 1; index >= 0; index--)
            {
                if (!groups[index].Contains(protectedTile))
                {
                    groups.RemoveAt(index);
                    return;
                }
            }
        }

        /// <summary>
        /// Wild tiles return −1 right away. Otherwise returns the index of the first table meld
        /// where OkeySwapTiles succeeds and gains at least one tile, or −1 if there is none.
        /// </summary>
        public static int OkeyFreeingMeld(Okey101Game game, int player, int tile)
        {
            if (OkeyTiles.IsWild(tile, game.OkeyKind))
            {
                return -1;
            }

            for (int index = 0; index < game.Melds.Count; index++)
            {
                if (game.OkeySwapTiles(player, tile, index, out List<int> gained) != null && gained.Count > 0)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// A single remaining tile is returned as is. The preferred candidates skip the taken
        /// discard, tiles with a discard penalty, and tiles usable for an okey swap. The first
        /// fallback is any non-wild tile other than the taken discard, and the last fallback is the
        /// whole hand.
        /// </summary>
        public static int ChooseDiscard(Okey101Game game, int player)
        {
            List<int> hand = game.Hands[player];
            int kind = game.OkeyKind;

            if (hand.Count == 1)
            {
                return hand[0];
            }

            List<int> options = new List<int>();

            foreach (int tile in hand)
            {
                if (tile == game.TakenDiscard)
                {
                    continue;
                }

                if (game.DiscardPenaltyKind(player, tile) == 0 && OkeyFreeingMeld(game, player, tile) < 0)
                {
                    options.Add(tile);
                }
            }

            if (options.Count == 0)
            {
                foreach (int tile in hand)
                {
                    if (tile != game.TakenDiscard && !OkeyTiles.IsWild(tile, kind))
                    {
                        options.Add(tile);
                    }
                }
            }

            if (options.Count == 0)
            {
                options.AddRange(hand);
            }

            bool open = game.Opened[player] != Okey101Open.None;
            int best = options[0];
            long bestScore = long.MinValue;
            HashSet<int> seen = new HashSet<int>();

            foreach (int tile in options)
            {
                // Identical non-wild tiles share a key and are scored once. Each wild tile gets
                // its own key (100 + tile), so they are never merged.
                int identity = OkeyTiles.IsWild(tile, kind) ? 100 + tile : OkeyTiles.EffectiveKind(tile, kind);

                if (!seen.Add(identity))
                {
                    continue;
                }

                int index = hand.IndexOf(tile);
                int tileValue = OkeyTiles.IsWild(tile, kind) ? 0 : OkeyMeldRules.TileValue(tile, kind);
                int potential = OkeyBot.Potential(hand, index, kind);

                // The tile is removed temporarily to score the rest, then reinserted at the same
                // index so the hand order is preserved.
                hand.RemoveAt(index);
                OkeyArrangement rest = OkeyHandSolver.BestArrangement(hand, kind, false, !open);
                hand.Insert(index, tile);

                // The remaining hand dominates the score: tiles covered by melds when opened,
                // points when unopened. Potential costs 10 per unit and face value breaks ties
                // toward throwing high tiles. For example, 60 points, potential 3 and value 7 give
                // 60000 − 30 + 7 = 59977.
                long score = open
                    ? rest.CoveredCount * 1000L - potential * 10L + tileValue
                    : rest.Points * 1000L - potential * 10L + tileValue;

                // The strict comparison means that on equal scores the earlier option wins.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = tile;
                }
            }

            return best;
        }

        /// <summary>
        /// Action is "melds", "pairs", "takeokey" or "layoff". Groups is used by the first two
        /// actions, and Tile with MeldIndex by the last two. Both default to −1.
        /// </summary>
        public sealed class Move
        {
            public string Action;

            public List<List<int>> Groups;

            public int Tile = -1;

            public int MeldIndex = -1;
        }
    }
}
