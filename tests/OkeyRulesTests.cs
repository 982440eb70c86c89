using System;
using System.Collections.Generic;
using System.Linq;
using BradaRo.Okey;
using Xunit;

namespace Tests
{
    /// <summary>The Okey rules the offline and online tables rest on: melds, the 101 opening,
    /// finishing and scoring, and whole hands played by the project's bots.</summary>
    public class OkeyRulesTests
    {
        /// <summary>Okey kind used by the meld cases: black 13.</summary>
        static readonly int BlackThirteen = OkeyTiles.Kind(1, 13);

        /// <summary>"R3 B4' W J": colour R/B/G/Y and number, ' for the second copy, W a real tile
        /// of the okey kind, J a false joker.</summary>
        static List<int> Tiles(string text, int okeyKind) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => Tile(t, okeyKind)).ToList();

        /// <summary>
        /// A tile id is kind × 2 + copy; the two false jokers come right after the numbered tiles.
        /// </summary>
        static int Tile(string t, int okeyKind)
        {
            if (t == "J") return OkeyTiles.NumberedTileCount;
            if (t == "J'") return OkeyTiles.NumberedTileCount + 1;
            int copy = t.EndsWith("'") ? 1 : 0;
            // W is a real tile of the okey kind, so its id depends on the deal.
            if (t[0] == 'W') return okeyKind * 2 + copy;
            // Colours go by "RBGY" index; e.g. "R3'" is Kind(0, 3) × 2 + 1.
            return OkeyTiles.Kind("RBGY".IndexOf(t[0]), int.Parse(t.Substring(1).TrimEnd('\''))) * 2 + copy;
        }

        /// <summary>
        /// '|' separates the groups laid together.
        /// </summary>
        static List<List<int>> Groups(string text, int okeyKind) =>
            text.Split('|').Select(g => Tiles(g, okeyKind)).ToList();

        /// <summary>
        /// Points are the sum of the numbers, with an okey counting as the number it stands for: W
        /// R4 R5 is 3 + 4 + 5 = 12, and the ace after a king counts 12 + 13 + 1 = 26.
        /// </summary>
        [Theory]
        [InlineData("R3 R4 R5", false, "Run", 12)]
        [InlineData("R7 B7 G7", false, "Set", 21)]
        [InlineData("R7 B7 G7 Y7", false, "Set", 28)]
        [InlineData("R3 W R5", false, "Run", 12)]          // the okey fills a gap in a run
        [InlineData("W R4 R5", false, "Run", 12)]          // ... or its low end
        [InlineData("R7 W G7", false, "Set", 21)]          // the okey in a set counts its number
        [InlineData("B11 B12 J", false, "Run", 36)]        // a false joker is the okey kind (black 13)
        [InlineData("R12 R13 R1", true, "Run", 26)]        // ace after king, where allowed
        [InlineData("R12 R13 R1", false, null, 0)]         // ... and not in 101
        [InlineData("R3 B4 R5", false, null, 0)]           // mixed colours
        [InlineData("R7 R7' G7", false, null, 0)]          // one colour twice in a set
        [InlineData("R3 R5 R6", false, null, 0)]           // a gap with no okey
        [InlineData("R3 R4", false, null, 0)]              // too short
        [InlineData("W W'", false, null, 0)]
        public void MeldValidity(string tiles, bool aceHigh, string kind, int points)
        {
            var meld = OkeyMeldRules.TryMakeMeld(Tiles(tiles, BlackThirteen), BlackThirteen, aceHigh);
            if (kind == null) { Assert.Null(meld); return; }
            Assert.NotNull(meld);
            Assert.Equal(kind, meld.Kind.ToString());
            Assert.Equal(points, meld.Points);
        }

        /// <summary>
        /// A pair is two copies of one tile; the okey pairs with anything, and a false joker is
        /// only the okey kind.
        /// </summary>
        [Theory]
        [InlineData("R5 R5'", true)]
        [InlineData("R5 W", true)]       // the okey pairs with anything
        [InlineData("W W'", true)]
        [InlineData("G13 J", false)]     // a false joker is black 13, not green
        [InlineData("B13 J", true)]
        [InlineData("R5 B5", false)]
        public void Pairs(string tiles, bool valid)
        {
            Assert.Equal(valid, OkeyMeldRules.TryMakePair(Tiles(tiles, BlackThirteen), BlackThirteen) != null);
        }

        // ---- rigged deals ------------------------------------------------------------------

        /// <summary>A seed whose deal leaves the named tiles free: none is the indicator, and none
        /// but the W tiles is of the okey kind.</summary>
        static int FreeSeed(Func<int, (int indicator, int okeyKind)> deal, string text)
        {
            var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // No bound: seeds are tried until one deal leaves every named tile free.
            for (int seed = 1; ; seed++)
            {
                var (indicator, okey) = deal(seed);
                // The indicator lies outside hands and pile, so it cannot be rigged into the hand;
                // a tile of the okey kind would act as wild and change the group. W and J are
                // exempt by design.
                if (tokens.All(t => t[0] == 'W' || t[0] == 'J'
                        || (Tile(t, okey) != indicator && OkeyTiles.KindOf(Tile(t, okey)) != okey)))
                    return seed;
            }
        }

        static Okey101Game Rigged101(string hand, out int okeyKind)
        {
            string text = hand.Replace('|', ' ');
            // The probe game shares the seed with the game made below, so the deal checked is the
            // deal that gets rigged.
            int seed = FreeSeed(s => { var g = new Okey101Game(s); g.StartHand(); return (g.IndicatorTile, g.OkeyKind); }, text);
            var game = new Okey101Game(seed);
            game.StartHand();
            okeyKind = game.OkeyKind;
            // The named tiles go to the current seat, taken from the other hands and the draw
            // pile.
            var others = game.Hands.Where((h, p) => p != game.Current).Append(game.DrawPile);
            OkeyTableTests.Rig(game.Hands[game.Current], others, Tiles(text, okeyKind));
            return game;
        }

        static OkeyGame RiggedStandard(string hand, out int okeyKind)
        {
            string text = hand.Replace('|', ' ');
            int seed = FreeSeed(s => { var g = new OkeyGame(s); g.StartHand(); return (g.IndicatorTile, g.OkeyKind); }, text);
            var game = new OkeyGame(seed);
            game.StartHand();
            okeyKind = game.OkeyKind;
            var others = game.Hands.Where((h, p) => p != game.Current).Append(game.DrawPile);
            OkeyTableTests.Rig(game.Hands[game.Current], others, Tiles(text, okeyKind));
            return game;
        }

        // ---- 101: opening ---------------------------------------------------------------------

        [Theory]
        [InlineData("R10 R11 R12 R13|B10 G10 Y10|B11 B12 B13", false, Okey101Error.None)]      // 46 + 30 + 36 = 112
        [InlineData("R10 R11 R12 R13|B10 G10 Y10", false, Okey101Error.NotEnoughPoints)]       // 76
        [InlineData("R10 R11 R12 R13|B10 G10 Y10|B11 B12", false, Okey101Error.InvalidMeld)]
        [InlineData("R3 R3'|B4 B4'|G5 G5'|Y6 Y6'|R8 R8'", true, Okey101Error.None)]            // five pairs
        [InlineData("R3 R3'|B4 B4'|G5 G5'|Y6 Y6'", true, Okey101Error.NotEnoughPairs)]
        [InlineData("R3 R3'|B4 G4|G5 G5'|Y6 Y6'|R8 R8'", true, Okey101Error.InvalidMeld)]
        public void OpeningNeeds101PointsOrFivePairs(string groups, bool pairs, Okey101Error expected)
        {
            var game = Rigged101(groups, out int okey);
            // The hand size is taken before laying, to check how many tiles left it.
            int seat = game.Current, before = game.Hands[seat].Count;
            Assert.Equal(expected, game.LayMelds(Groups(groups, okey), pairs));
            if (expected == Okey101Error.None)
            {
                Assert.Equal(pairs ? Okey101Open.Pairs : Okey101Open.Melds, game.Opened[seat]);
                Assert.Equal(before - Groups(groups, okey).Sum(g => g.Count), game.Hands[seat].Count);
            }
            else
            {
                // A refused opening leaves hand and table as they were.
                Assert.Equal(Okey101Open.None, game.Opened[seat]);
                Assert.Equal(before, game.Hands[seat].Count);
                Assert.Empty(game.Melds);
            }
        }

        [Fact]
        public void GoingOutFromTheHandDoublesTheScores()
        {
            // 21 tiles in two runs (91 + 36 points) and Y5 left to throw.
            const string melds = "R1 R2 R3 R4 R5 R6 R7 R8 R9 R10 R11 R12 R13|B1 B2 B3 B4 B5 B6 B7 B8";
            var game = Rigged101(melds + "|Y5", out int okey);
            int seat = game.Current;
            // The first seat holds 22 tiles: 13 + 8 in runs plus Y5.
            Assert.Equal(22, game.Hands[seat].Count);
            Assert.Equal(Okey101Error.None, game.LayMelds(Groups(melds, okey), false));
            Assert.Equal(Okey101Error.None, game.Discard(Tile("Y5", okey)));

            Assert.True(game.HandOver);
            Assert.Equal(seat, game.Winner);
            Assert.Equal(2, game.Multiplier);              // opened on the winning turn
            // -202 is the winner's -101, doubled.
            Assert.Equal(-202, game.HandScores[seat]);
            for (int p = 0; p < 4; p++)
                if (p != seat)                             // unopened: 202, doubled, plus 101 per okey held
                    Assert.Equal(404 + game.OkeysInHand(p) * 101, game.HandScores[p]);
        }

        [Fact]
        public void TakenDiscardMustBeUsedOrReturnedWithPenalty()
        {
            var game = new Okey101Game(7);
            game.StartHand();
            int first = game.Current;
            int thrown = game.Hands[first][0];
            // The first seat throws without drawing, since it starts with one tile extra.
            Assert.Equal(Okey101Error.None, game.Discard(thrown));
            Assert.Equal(thrown, game.TakeDiscard());
            // A wild tile is avoided so that the throw tests the taken-tile rule alone.
            int other = game.Hands[game.Current].First(t => t != thrown && !OkeyTiles.IsWild(t, game.OkeyKind));
            Assert.Equal(Okey101Error.MustUseTakenTile, game.Discard(other));
            // Returning the taken tile costs that seat 101.
            Assert.True(game.ReturnTakenDiscard() >= 0);
            Assert.Equal(101, game.Penalties[game.Current]);
            Assert.Equal(Okey101Error.None, game.Discard(other));
        }

        // ---- standard: finishing -------------------------------------------------------------

        [Theory]
        [InlineData("R1 R2 R3 R4 B5 G5 Y5 B8 B9 B10 B11 G11 G12 G13 Y9", "Y9", OkeyHandResult.Normal, 2)]
        [InlineData("R1 R2 R3 R4 B5 G5 Y5 B8 B9 B10 B11 G11 G12 G13 W", "W", OkeyHandResult.OkeyDiscard, 6)]
        [InlineData("R1 R1' B2 B2' G3 G3' Y4 Y4' R6 R6' B7 B7' G9 G9' Y9", "Y9", OkeyHandResult.Pairs, 6)]
        [InlineData("R1 R1' B2 B2' G3 G3' Y4 Y4' R6 R6' B7 B7' G9 G9' W", "W", OkeyHandResult.PairsOkey, 12)]
        [InlineData("R1 R2 R3 R4 B5 G5 Y5 B8 B9 B10 B11 G11 G12 G13 Y9", "R1", OkeyHandResult.None, 0)]
        public void FinishingCostsTheOthers(string hand, string thrown, OkeyHandResult result, int cost)
        {
            var game = RiggedStandard(hand, out int okey);
            int seat = game.Current;
            // The starting seat holds 15 tiles and finishes by throwing one, leaving 14 in groups.
            Assert.Equal(15, game.Hands[seat].Count);
            int tile = Tile(thrown, okey);
            Assert.Equal(result, game.FinishKind(seat, tile));
            Assert.Equal(result != OkeyHandResult.None, game.Finish(tile));
            for (int p = 0; p < 4; p++)
                Assert.Equal(OkeyGame.StartingScore - (p == seat ? 0 : cost), game.Scores[p]);
            Assert.Equal(result != OkeyHandResult.None, game.HandOver);
        }

        // ---- whole hands by the bots -----------------------------------------------------------

        static int TileTotal(List<int>[] hands, List<int>[] discards, List<int> pile, IEnumerable<OkeyTableMeld> melds, int extra) =>
            hands.Sum(h => h.Count) + discards.Sum(d => d.Count) + pile.Count + melds.Sum(m => m.Tiles.Count) + 1 + extra;

        [Theory]
        [InlineData(1)]
        [InlineData(42)]
        public void StandardMatchPlayedByBotsEnds(int seed)
        {
            var game = new OkeyGame(seed);
            int hands = 0;
            // Capped at 60 hands so a match that never ends fails instead of looping.
            while (!game.MatchOver && hands < 60)
            {
                game.StartHand();
                hands++;
                for (int steps = 0; !game.HandOver; steps++)
                {
                    Assert.True(steps < 400, "hand does not end");
                    int seat = game.Current;
                    if (game.Phase == OkeyTurnPhase.Draw)
                    {
                        int drawn = OkeyBot.ShouldTakeDiscard(game, seat) ? game.TakeDiscard() : game.DrawFromPile();
                        // If the chosen draw gives -1, the discard is taken instead.
                        if (drawn < 0) drawn = game.TakeDiscard();
                        Assert.True(drawn >= 0);
                    }
                    int tile = OkeyBot.ChooseDiscard(game, seat, out bool finishes);
                    Assert.True(finishes ? game.Finish(tile) : game.Discard(tile));
                    // A finish tile, when set aside, still counts toward the 106.
                    Assert.Equal(106, TileTotal(game.Hands, game.Discards, game.DrawPile, new OkeyTableMeld[0], game.FinishTile >= 0 ? 1 : 0));
                }
                Assert.True(game.Result != OkeyHandResult.None);
                // Only a hand that ran out of tiles ends without a winner.
                Assert.Equal(game.Result == OkeyHandResult.NoTilesLeft, game.Winner < 0);
            }
            Assert.True(game.MatchOver);
            // Scores start at StartingScore and only fall, so the match ends with some seat at or
            // below zero.
            Assert.Contains(game.Scores, s => s <= 0);
        }

        [Fact]
        public void YuzBirMatchPlayedByBotsEnds()
        {
            // Two hands keep the match short.
            var game = new Okey101Game(5) { HandCount = 2 };
            while (!game.MatchOver)
            {
                game.StartHand();
                for (int steps = 0; !game.HandOver; steps++)
                {
                    Assert.True(steps < 400, "hand does not end");
                    int seat = game.Current;
                    if (game.Phase == OkeyTurnPhase.Draw)
                    {
                        int drew = Okey101Bot.WantsDiscard(game, seat) ? game.TakeDiscard() : game.DrawFromPile();
                        // If taking the discard fails, the seat draws from the pile.
                        if (drew < 0) game.DrawFromPile();
                    }
                    // Meld steps are capped at 60 per turn; a step can end the hand by going out.
                    for (int guard = 0; guard < 60 && !game.HandOver && Okey101Bot.MeldStep(game, seat); guard++) { }
                    if (game.HandOver) break;
                    var status = game.Discard(Okey101Bot.ChooseDiscard(game, seat));
                    // A taken discard that is still unused must go back, at a penalty, before the
                    // seat melds again and throws.
                    if (status == Okey101Error.MustUseTakenTile)
                    {
                        game.ReturnTakenDiscard();
                        for (int guard = 0; guard < 60 && Okey101Bot.MeldStep(game, seat); guard++) { }
                        status = game.Discard(Okey101Bot.ChooseDiscard(game, seat));
                    }
                    Assert.Equal(Okey101Error.None, status);
                    // Tiles on the table count here, and there is no finish tile to add.
                    Assert.Equal(106, TileTotal(game.Hands, game.Discards, game.DrawPile, game.Melds, 0));
                }
                // Each hand's scores are added to the totals; the winner is the only one below zero.
                if (game.Winner >= 0 && !game.HandVoided)
                    Assert.True(game.HandScores[game.Winner] < 0);
            }
            Assert.Equal(2, game.HandNumber);
        }
    }
}
