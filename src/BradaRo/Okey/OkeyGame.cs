using System.Collections.Generic;

namespace BradaRo.Okey
{
    /// <summary>
    /// A four-player table with an indicator tile whose follower is the okey
    /// (wild) kind. The seat after the dealer starts with 15 tiles and the others
    /// with 14; each turn a player draws from the pile or takes the previous
    /// player's discard, then discards. A player finishes by discarding a tile
    /// that leaves a complete hand of melds or seven pairs, and every other
    /// player loses the hand's points. The match is over once a score reaches 0.
    ///
    /// Pure rules - no UI state, and the deal follows from the seed.
    /// Export/Import serialize a whole state as text.
    /// </summary>
    public sealed class OkeyGame
    {
        /// <summary>
        /// Seats are numbered 0 to 3; Next and Previous wrap modulo this count, so it must match
        /// the size of every per-seat array.
        /// </summary>
        public const int PlayerCount = 4;
        /// <summary>
        /// Every seat starts the match here and loses points each finish; the match ends once any
        /// score reaches 0 or below.
        /// </summary>
        public const int StartingScore = 20;
        readonly System.Random random;

        /// <summary>Fixed points a finish costs every other player, by its
        /// hand (normal 2, seven pairs 6, an okey discard 6, a pairs hand
        /// with the okey discard 12).</summary>
        public static int FinishPoints(OkeyHandResult kind) => kind switch
        {
            OkeyHandResult.Normal => 2,
            OkeyHandResult.OkeyDiscard => 6,
            OkeyHandResult.Pairs => 6,
            OkeyHandResult.PairsOkey => 12,
            _ => 0,
        };

        /// <summary>
        /// Separates seven-pairs finishes from meld finishes whether or not the okey was the
        /// discard.
        /// </summary>
        public static bool IsPairsResult(OkeyHandResult kind) =>
            kind == OkeyHandResult.Pairs || kind == OkeyHandResult.PairsOkey;

        /// <summary>
        /// The seat whose turn it is; after a deal it is the seat after the dealer, which starts in
        /// the discard phase with 15 tiles.
        /// </summary>
        public int Current { get; private set; }
        public OkeyTurnPhase Phase { get; private set; }
        public bool HandOver { get; private set; }
        public OkeyHandResult Result { get; private set; }
        /// <summary>Number of the current hand in the match, counting from one.</summary>
        public int HandNumber { get; private set; }
        /// <summary>The indicator tile of the hand; the okey kind follows from it.</summary>
        public int IndicatorTile { get; private set; } = -1;
        /// <summary>
        /// Kind that acts as wild this hand; -1 until the first deal.
        /// </summary>
        public int OkeyKind { get; private set; } = -1;
        /// <summary>
        /// Tile identifiers per seat; a tile can be in at most one of the hands, the discards, the
        /// draw pile and the indicator.
        /// </summary>
        public readonly List<int>[] Hands = new List<int>[PlayerCount];
        /// <summary>
        /// Each seat's own discards, newest last; only the previous seat's top tile can be taken.
        /// </summary>
        public readonly List<int>[] Discards = new List<int>[PlayerCount];
        /// <summary>Bottom of the pile first: the next draw is at the end.</summary>
        public readonly List<int> DrawPile = new List<int>();
        public readonly int[] Scores = new int[PlayerCount];
        /// <summary>
        /// Starts at the last seat so the first StartHand advances it to seat 0, and the starter is
        /// then seat 1.
        /// </summary>
        public int Dealer { get; private set; } = PlayerCount - 1;
        public int Winner { get; private set; } = -1;
        /// <summary>Seats that have shown the indicator this hand, in order.</summary>
        public readonly List<int> IndicatorShowers = new List<int>();
        /// <summary>The tile a hand finished on, recorded for the table to show; -1
        /// when there is none (no finish, or a hand restored from an older save).</summary>
        public int FinishTile { get; private set; } = -1;

        /// <summary>
        /// The seed fixes every shuffle of the match; two games with one seed deal the same hands.
        /// </summary>
        public OkeyGame(int seed)
        {
            random = new System.Random(seed);
            for (int p = 0; p < PlayerCount; p++)
            {
                Hands[p] = new List<int>();
                Discards[p] = new List<int>();
                Scores[p] = StartingScore;
            }
        }

        /// <summary>
        /// Play order wraps: Next(3) is 0 and Previous(0) is 3.
        /// </summary>
        public static int Next(int player) => (player + 1) % PlayerCount;
        public static int Previous(int player) => (player + PlayerCount - 1) % PlayerCount;

        /// <summary>
        /// Checked across all seats, so a match can end with several scores at or below 0 at once.
        /// </summary>
        public bool MatchOver
        {
            get
            {
                foreach (int score in Scores)
                    if (score <= 0)
                        return true;
                return false;
            }
        }

        /// <summary>Deals a new hand: the indicator comes off the shuffled set, the
        /// seat after the dealer gets 15 tiles and starts by discarding, the others
        /// get 14, and the rest forms the draw pile.</summary>
        public void StartHand()
        {
            HandNumber++;
            // Moved before dealing so the 15-tile holder rotates each hand.
            Dealer = Next(Dealer);
            HandOver = false;
            Result = OkeyHandResult.None;
            Winner = -1;
            FinishTile = -1;
            IndicatorShowers.Clear();
            DrawPile.Clear();
            for (int p = 0; p < PlayerCount; p++)
            {
                Hands[p].Clear();
                Discards[p].Clear();
            }
            // Drawn from the game's own random source, so later deals depend on how many hands
            // came before.
            List<int> set = OkeyTiles.CreateShuffledSet(random);
            // The first tile that is not a false joker becomes the indicator.
            int ix = 0;
            // A false joker cannot define the okey kind, so it is skipped and stays in the set to
            // be dealt.
            while (OkeyTiles.IsFalseJoker(set[ix]))
                ix++;
            IndicatorTile = set[ix];
            set.RemoveAt(ix);
            // The okey kind is the successor of the indicator's kind.
            OkeyKind = OkeyTiles.OkeyKindFor(OkeyTiles.KindOf(IndicatorTile));
            int holder = Next(Dealer);
            int index = 0;
            for (int p = 0; p < PlayerCount; p++)
            {
                // With four seats this deals 15 + 14 + 14 + 14 = 57 tiles; the rest of the
                // shuffled set becomes the pile.
                int hand = p == holder ? 15 : 14;
                Hands[p].AddRange(set.GetRange(index, hand));
                index += hand;
            }
            DrawPile.AddRange(set.GetRange(index, set.Count - index));
            Current = holder;
            // The holder has 15 tiles and no tile to draw, so play opens in the discard phase.
            Phase = OkeyTurnPhase.Discard;
        }

        /// <summary>Top tile of the previous player's discard pile, or -1 when empty.</summary>
        public int AvailableDiscard()
        {
            // Only the previous seat's newest discard can be taken; older ones stay buried.
            List<int> pile = Discards[Previous(Current)];
            return pile.Count > 0 ? pile[pile.Count - 1] : -1;
        }

        /// <summary>The current player draws the top tile of the pile. Returns
        /// the drawn tile, or -1 when there is nothing to draw.</summary>
        public int DrawFromPile()
        {
            // An empty pile returns -1 without changing the phase; the player must take the
            // discard instead.
            if (HandOver || Phase != OkeyTurnPhase.Draw || DrawPile.Count == 0)
                return -1;
            int tile = DrawPile[DrawPile.Count - 1];
            DrawPile.RemoveAt(DrawPile.Count - 1);
            Hands[Current].Add(tile);
            Phase = OkeyTurnPhase.Discard;
            return tile;
        }

        /// <summary>The current player takes the previous player's top discard. Returns the tile.</summary>
        public int TakeDiscard()
        {
            if (HandOver || Phase != OkeyTurnPhase.Draw)
                return -1;
            List<int> pile = Discards[Previous(Current)];
            if (pile.Count == 0)
                return -1;
            int tile = pile[pile.Count - 1];
            pile.RemoveAt(pile.Count - 1);
            Hands[Current].Add(tile);
            Phase = OkeyTurnPhase.Discard;
            return tile;
        }

        /// <summary>Discards a tile; the turn passes. False when it cannot be discarded now.</summary>
        public bool Discard(int tile)
        {
            // Remove fails for a tile not held, so an unknown tile leaves the state unchanged.
            if (HandOver || Phase != OkeyTurnPhase.Discard || !Hands[Current].Remove(tile))
                return false;
            Discards[Current].Add(tile);
            Current = Next(Current);
            Phase = OkeyTurnPhase.Draw;
            // With the pile empty, the next player can only take the discard; if even that cannot
            // finish, the hand ends with no winner and no penalty.
            if (DrawPile.Count == 0 && !CanFinishWithDiscard(Current))
            {
                HandOver = true;
                Result = OkeyHandResult.NoTilesLeft;
            }
            return true;
        }

        /// <summary>True when the player, taking the available discard, could
        /// finish by discarding one of the tiles then held.</summary>
        bool CanFinishWithDiscard(int player)
        {
            int prospect = AvailableDiscard();
            if (prospect < 0)
                return false;
            // Holding the tile before discarding gives 15 tiles, so the hand must
            // then be complete minus one tile.
            List<int> holding = new List<int>(Hands[player]) { prospect };
            // Each tile is tried as the discard and reinserted at the same index so the loop
            // indices stay valid.
            for (int i = 0; i < holding.Count; i++)
            {
                int tile = holding[i];
                holding.RemoveAt(i);
                bool ok = OkeyHandSolver.IsWinningHand(holding, OkeyKind)
                          || OkeyHandSolver.IsSevenPairs(holding, OkeyKind);
                holding.Insert(i, tile);
                if (ok)
                    return true;
            }
            return false;
        }

        /// <summary>The hand kind a player finishing on this discard would have, or
        /// <see cref="OkeyHandResult.None"/> when the remaining tiles form neither
        /// complete melds nor seven pairs.</summary>
        public OkeyHandResult FinishKind(int player, int discardTile)
        {
            // Finishing needs exactly 15 tiles, i.e. after drawing and before discarding; any
            // other count is never a finish.
            if (!Hands[player].Contains(discardTile) || Hands[player].Count != 15)
                return OkeyHandResult.None;
            List<int> remaining = new List<int>(Hands[player]);
            remaining.Remove(discardTile);
            bool pairs = OkeyHandSolver.IsSevenPairs(remaining, OkeyKind);
            bool sets = OkeyHandSolver.IsWinningHand(remaining, OkeyKind);
            if (!pairs && !sets)
                return OkeyHandResult.None;
            // The okey discard bonus depends only on the tile thrown, not on the melds left.
            if (OkeyTiles.IsWild(discardTile, OkeyKind))
                return pairs ? OkeyHandResult.PairsOkey : OkeyHandResult.OkeyDiscard;
            return pairs ? OkeyHandResult.Pairs : OkeyHandResult.Normal;
        }

        /// <summary>
        /// Discards the tile and finishes the hand if it completes the player's hand
        /// (see <see cref="FinishKind"/>): the other three lose the hand's fixed points
        /// (2, 6, 6 or 12) and the finisher loses nothing. False when the discard
        /// does not finish.
        /// </summary>
        public bool Finish(int discardTile)
        {
            if (HandOver || Phase != OkeyTurnPhase.Discard)
                return false;
            OkeyHandResult kind = FinishKind(Current, discardTile);
            if (kind == OkeyHandResult.None)
                return false;
            // Removed from the hand but not added to a discard pile; FinishTile alone records it.
            Hands[Current].Remove(discardTile);
            FinishTile = discardTile;
            HandOver = true;
            Result = kind;
            Winner = Current;
            // The finisher keeps their score; e.g. a pairs finish on the okey takes 12 from each
            // of the other three.
            ApplyPenalty(Current, FinishPoints(kind));
            return true;
        }

        /// <summary>The whole state as text.</summary>
        public string Export()
        {
            OkeyStateWriter writer = new OkeyStateWriter();
            writer.Put("hand", HandNumber);
            writer.Put("dealer", Dealer);
            writer.Put("current", Current);
            writer.Put("phase", (int)Phase);
            writer.Put("over", HandOver);
            writer.Put("result", (int)Result);
            writer.Put("winner", Winner);
            writer.Put("indicator", IndicatorTile);
            writer.Put("okey", OkeyKind);
            writer.Put("finish", FinishTile);
            writer.Put("scores", Scores);
            writer.Put("showers", IndicatorShowers);
            writer.Put("pile", DrawPile);
            for (int p = 0; p < PlayerCount; p++)
            {
                writer.Put($"h{p}", Hands[p]);
                writer.Put($"d{p}", Discards[p]);
            }
            return writer.ToString();
        }

        /// <summary>
        /// The seed only seeds future deals; restored hands and piles come from the text. Missing
        /// winner, indicator, okey and finish keys default to -1, and a shorter scores list leaves
        /// the remaining seats at the starting score.
        /// </summary>
        public static OkeyGame Import(string text, int seed)
        {
            OkeyStateReader reader = new OkeyStateReader(text);
            OkeyGame game = new OkeyGame(seed);
            game.HandNumber = reader.Int("hand");
            game.Dealer = reader.Int("dealer");
            game.Current = reader.Int("current");
            game.Phase = (OkeyTurnPhase)reader.Int("phase");
            game.HandOver = reader.Bool("over");
            game.Result = (OkeyHandResult)reader.Int("result");
            game.Winner = reader.Int("winner", -1);
            game.IndicatorTile = reader.Int("indicator", -1);
            game.OkeyKind = reader.Int("okey", -1);
            game.FinishTile = reader.Int("finish", -1);
            List<int> scores = reader.List("scores");
            for (int p = 0; p < PlayerCount && p < scores.Count; p++)
                game.Scores[p] = scores[p];
            game.IndicatorShowers.AddRange(reader.List("showers"));
            game.DrawPile.AddRange(reader.List("pile"));
            for (int p = 0; p < PlayerCount; p++)
            {
                game.Hands[p].AddRange(reader.List($"h{p}"));
                game.Discards[p].AddRange(reader.List($"d{p}"));
            }
            return game;
        }

        /// <summary>
        /// Penalty goes to all seats but one; scores may fall below 0.
        /// </summary>
        void ApplyPenalty(int exceptPlayer, int points)
        {
            for (int p = 0; p < PlayerCount; p++)
                if (p != exceptPlayer)
                    Scores[p] -= points;
        }
    }
}
