/*
 * Chooses moves for a computer seat in an OkeyGame using deadwood counts from OkeyHandSolver:
 * ShouldTakeDiscard decides between the visible discard and the pile, and ChooseDiscard picks the
 * tile to throw. Both rely on BestAfterDiscard, which tries removing each distinct non-wild kind
 * in turn, while Potential breaks deadwood ties by how closely a tile links to the rest of the
 * hand.
 */
namespace BradaRo.Okey
{
    public static class OkeyBot
    {
        /// Take the visible discard when the pile is empty, or when taking it lowers
        /// the deadwood left after the best discard.
        public static bool ShouldTakeDiscard(OkeyGame game, int player)
        {
            int tile = game.AvailableDiscard();
            if (tile < 0)
            {
                return false;
            }
            // With nothing left to draw, the discard is the only source, so it is taken.
            if (game.DrawPile.Count == 0)
            {
                return true;
            }
            var hand = game.Hands[player];
            int current = OkeyHandSolver.DeadwoodCount(hand, game.OkeyKind);
            // Works on a copy so the game's hand is not changed while the extra tile is tried.
            var withTile = new System.Collections.Generic.List<int>(hand);
            withTile.Add(tile);
            int discard;
            int best = BestAfterDiscard(withTile, game.OkeyKind, out discard);
            // Taken only on strict improvement; equal deadwood keeps drawing from the pile.
            return best < current;
        }

        /// A tile that finishes the hand is always discarded; otherwise drop the tile whose
        /// removal leaves the least deadwood.
        public static int ChooseDiscard(OkeyGame game, int player, out bool finish)
        {
            var hand = game.Hands[player];
            finish = false;
            int best = -1;
            var bestKind = OkeyHandResult.None;
            foreach (int tile in hand)
            {
                var kind = game.FinishKind(player, tile);
                // Only a strictly higher rank replaces the current pick, so on equal ranks the
                // earliest tile in hand is kept.
                if (kind != OkeyHandResult.None && (best < 0 || Rank(kind) > Rank(bestKind)))
                {
                    best = tile;
                    bestKind = kind;
                }
            }
            if (best >= 0)
            {
                finish = true;
                return best;
            }
            int discard;
            // The hand list is changed and restored inside BestAfterDiscard, so it ends with its
            // original contents.
            BestAfterDiscard(hand, game.OkeyKind, out discard);
            return discard;
        }

        /// <summary>
        /// Ranks finishing kinds for ChooseDiscard: PairsOkey 4, OkeyDiscard 3, Pairs 2, any other
        /// kind 1.
        /// </summary>
        private static int Rank(OkeyHandResult kind)
        {
            switch (kind)
            {
                case OkeyHandResult.PairsOkey:
                    return 4;
                case OkeyHandResult.Pairs:
                    return 2;
                case OkeyHandResult.OkeyDiscard:
                    return 3;
                default:
                    return 1;
            }
        }

        /// Returns the deadwood left after discarding the chosen tile, which comes back
        /// through *discard*.
        private static int BestAfterDiscard(System.Collections.Generic.List<int> tiles, int okeyKind, out int discard)
        {
            int best = int.MaxValue;
            int bestPotential = int.MaxValue;
            // Starts at the first tile, which stays the result when every tile is wild and the
            // loop skips them all.
            discard = tiles[0];
            var seenKind = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < tiles.Count; i++)
            {
                int tile = tiles[i];
                if (OkeyTiles.IsWild(tile, okeyKind))
                {
                    continue;
                }
                int kind = OkeyTiles.EffectiveKind(tile, okeyKind);
                // Copies of an effective kind leave the same deadwood, so only the first of each
                // is tried.
                if (!seenKind.Add(kind))
                {
                    continue;
                }
                // Removes and reinserts at the same index, so the caller's list is restored and
                // index i is valid for Potential.
                tiles.RemoveAt(i);
                int dead = OkeyHandSolver.DeadwoodCount(tiles, okeyKind);
                tiles.Insert(i, tile);
                // On equal deadwood, discard the tile that connects least to the rest.
                int potential = Potential(tiles, i, okeyKind);
                if (dead < best || (dead == best && potential < bestPotential))
                {
                    best = dead;
                    bestPotential = potential;
                    discard = tile;
                }
            }
            return best;
        }

        /// Connectivity of a hand tile: neighbours in its colour, plus the same number in
        /// another colour. Higher means a worse discard.
        internal static int Potential(System.Collections.Generic.List<int> tiles, int index, int okeyKind)
        {
            int kind = OkeyTiles.EffectiveKind(tiles[index], okeyKind);
            int color = OkeyTiles.ColorOfKind(kind);
            int number = OkeyTiles.NumberOfKind(kind);
            int score = 0;
            for (int i = 0; i < tiles.Count; i++)
            {
                if (i == index || OkeyTiles.IsWild(tiles[i], okeyKind))
                {
                    continue;
                }
                int other = OkeyTiles.EffectiveKind(tiles[i], okeyKind);
                int otherColor = OkeyTiles.ColorOfKind(other);
                int otherNumber = OkeyTiles.NumberOfKind(other);
                // Within a colour: an adjacent number adds 3, a gap of two adds 1 and a duplicate
                // adds 1; a same-coloured 5 scores 3 against a 4 or 6 and 1 against a 3, 7 or
                // another 5.
                if (otherColor == color)
                {
                    int gap = System.Math.Abs(otherNumber - number);
                    if (gap == 1)
                    {
                        score += 3;
                    }
                    else if (gap == 2)
                    {
                        score += 1;
                    }
                    else if (gap == 0)
                    {
                        score += 1;
                    }
                }
                else if (otherNumber == number)
                {
                    score += 2;
                }
            }
            return score;
        }
    }
}
