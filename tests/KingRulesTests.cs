/*
 * Exercises the rules of KingLocalMatch through its static helpers and through seeded matches
 * driven by a clock the tests move by hand. Cards are written as a suit letter and a rank, and the
 * letter's position in "CDHS" is the suit number. Match tests build a match with NewMatch, choose
 * a contract for the waiting selector, then call PlayOut or PlayDeals, which move the clock 10 ms
 * per step and play random legal cards. Several tests try seeds one by one until the deal they
 * need turns up. Actions return an error string, or null on success, so the asserts compare
 * messages directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BradaRo.King;
using Xunit;
using Card = BradaRo.King.KingLocalMatch.Card;

namespace Tests
{
    /// <summary>The rules of KingLocalMatch that the local and online King matches rest on.</summary>
    public class KingRulesTests
    {
        /// <summary>
        /// Seat names for seats 0 to 3, passed to every match that NewMatch builds.
        /// </summary>
        static readonly string[] Names = { "Sen", "Ali", "Ayşe", "Can" };
        /// <summary>
        /// Expected sum of one finished deal's scores, indexed by contract 0 to 6; divided by
        /// UnitScores it gives the units a deal hands out, e.g. -650 / -50 = 13 for contract 0 and
        /// -400 / -100 = 4 for contract 2.
        /// </summary>
        static readonly int[] DealTotals = { -650, -390, -400, -480, -360, -320, 650 };
        /// <summary>
        /// Points per taken unit for each contract; a seat's deal score must equal this times its
        /// dealTakenCounts entry, so contract 6 with 3 taken gives 150.
        /// </summary>
        static readonly int[] UnitScores = { -50, -30, -100, -60, -180, -320, 50 };

        // A match on a test clock: every window is zero, so each step only needs the clock to move on.
        internal static KingLocalMatch NewMatch(int seed, out DateTime now)
        {
            var match = new KingLocalMatch(Names, seed) { TrickShowSeconds = 0, DealSummarySeconds = 0, RedealNoticeSeconds = 0 };
            now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return match;
        }

        /// <summary>
        /// The suit is the index of the first letter in "CDHS" (C=0, D=1, H=2, S=3) and the rest is
        /// the rank, so "S12" is suit 3, rank 12; empty text gives an empty list, used for an empty
        /// trick.
        /// </summary>
        static List<Card> Cards(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(c => new Card("CDHS".IndexOf(c[0]), int.Parse(c.Substring(1)))).ToList();

        /// <summary>
        /// Inverse of Cards, keeping the input order, so string comparisons also check card order.
        /// </summary>
        static string Text(IEnumerable<Card> cards) => string.Join(" ", cards.Select(c => "CDHS"[c.suit] + c.rank.ToString()));

        /// <summary>
        /// Copies the hand that this seat sees at the given time into Card values.
        /// </summary>
        static List<Card> Hand(KingLocalMatch match, int seat, DateTime now)
            => match.BuildState(seat, now).hand.Select(c => new Card(c.suit, c.rank)).ToList();

        /// <summary>
        /// True when the hand holds exactly one heart (suit 2) and that heart has rank 13 or
        /// higher.
        /// </summary>
        static bool SingletonHonor(List<Card> hand)
            => hand.Count(c => c.suit == 2) == 1 && hand.Any(c => c.suit == 2 && c.rank >= 13);

        /// <summary>Plays random legal cards until the deal ends; true when the engine redealt it instead.</summary>
        static bool PlayOut(KingLocalMatch match, ref DateTime now, Random pick)
        {
            // Remembers the deal, so a change of deal number ends the loop as a normal finish.
            int deal = match.CurrentDealNumber(now);
            while (true)
            {
                // Moves the clock past the zero-length windows so the engine can go on to its next
                // step.
                now = now.AddMilliseconds(10);
                if (match.CurrentDealNumber(now) != deal) return false;
                int seat = match.CurrentPlayerSeat(now);
                // No seat on turn is also treated as the end of the deal.
                if (seat < 0) return false;
                var legal = match.ViewFor(seat, now).legal;
                // Picking only among legal cards keeps every play valid, so PlayCard must return
                // null.
                var card = legal[pick.Next(legal.Count)];
                Assert.Null(match.PlayCard(seat, card.suit, card.rank, now, out bool redealt));
                // A redeal ends the deal without a score; true tells the caller it was not a
                // normal finish.
                if (redealt) return true;
            }
        }

        /// <summary>
        /// Each row gives the contract, the trick so far, the hand, the trump suit (-1 for none),
        /// whether a heart has fallen, and the expected legal cards in hand order.
        /// </summary>
        [Theory]
        [InlineData(0, "C5", "C2 C14 D3 H9", -1, false, "C2 C14")]          // follow the led suit
        [InlineData(0, "C5", "D3 H9 S12", -1, false, "D3 H9 S12")]          // void: anything
        [InlineData(1, "C5", "D3 H9 H2", -1, false, "H9 H2")]               // no hearts, void: a heart
        [InlineData(1, "", "D3 H9 H2", -1, false, "D3")]                    // no hearts: no heart lead before one falls
        [InlineData(1, "", "D3 H9 H2", -1, true, "D3 H9 H2")]               // ... after one fell, any lead
        [InlineData(5, "", "H9 H2", -1, false, "H9 H2")]                    // only hearts left: a heart lead
        [InlineData(2, "S13", "S12 S3 D12", -1, false, "S12")]              // no queens: a beaten queen must go
        [InlineData(2, "S5", "S12 S3", -1, false, "S12 S3")]                // ... a queen that would win need not
        [InlineData(3, "D14", "D11 D13 D2", -1, false, "D11 D13")]          // no men: beaten jack or king must go
        [InlineData(5, "C5", "H13 H3 D2", -1, false, "H13")]                // rifki, void: the king of hearts
        [InlineData(5, "C5", "H4 H3 D2", -1, false, "H4 H3")]               // ... else any heart
        [InlineData(6, "C5", "S2 S9 D14", 3, false, "S2 S9")]               // trump, void: must trump
        [InlineData(6, "S10", "S12 S2 S11", 3, false, "S12 S11")]           // trump led: must overtrump
        [InlineData(6, "S10 S13", "S12 S2", 3, false, "S12 S2")]            // ... unless it cannot
        public void LegalCards_FollowSuitAndContractDuties(int contract, string trick, string hand, int trump, bool broken, string legal)
        {
            Assert.Equal(legal, Text(KingLocalMatch.GetLegalCards(Cards(hand), Cards(trick), contract, trump, broken)));
        }

        /// <summary>
        /// Each row gives the contract, the trump suit, the four cards in play order and the
        /// expected winner's index in that order.
        /// </summary>
        [Theory]
        [InlineData(0, -1, "C5 C14 D14 C2", 1)]     // highest of the led suit
        [InlineData(6, 1, "C5 C14 D2 C2", 2)]       // a trump beats the led suit
        [InlineData(6, 1, "D3 C14 D2 D13", 3)]      // highest trump
        [InlineData(0, -1, "H2 S14 D14 C14", 0)]    // off-suit aces never win
        public void FindWinner_LedSuitOrTrump(int contract, int trump, string trick, int winner)
        {
            var selection = new KingLocalMatch.Selection { contract = contract, trumpSuit = trump };
            Assert.Equal(winner, KingLocalMatch.FindWinner(Cards(trick), selection));
        }

        [Fact]
        public void PlayCard_RefusesPlaysOutOfOrderOrAgainstSuit()
        {
            var match = NewMatch(7, out var now);
            int selector = match.WaitingSelectorSeat(now);
            Assert.Contains(new Card(1, 2), Hand(match, selector, now));   // deal 1: the two of diamonds chooses
            // A play is refused before any contract is chosen, even from the selector.
            Assert.Equal("Kart oynamadan önce kontrat seçilmelidir.", match.PlayCard(selector, 1, 2, now, out _));
            // Refusals run in this order: wrong seat, then trump with suit -1, then a valid
            // choice, then a second choice for the same deal.
            Assert.Equal("Kontrat seçme sırası bu oyuncuda değil.", match.SelectContract((selector + 1) % 4, 0, -1, now, out _));
            Assert.Equal("Koz kontratı için renk seçilmelidir.", match.SelectContract(selector, 6, -1, now, out _));
            Assert.Null(match.SelectContract(selector, 0, -1, now, out _));
            Assert.Equal("Bu dağıtımın kontratı zaten seçildi.", match.SelectContract(selector, 1, -1, now, out _));

            // The selector leads, and the test expects the first card of its hand to be accepted
            // under contract 0.
            var lead = Hand(match, selector, now)[0];
            Assert.Equal("Oyun sırası bu oyuncuda değil.", match.PlayCard((selector + 1) % 4, lead.suit, lead.rank, now, out _));
            Assert.Null(match.PlayCard(selector, lead.suit, lead.rank, now, out _));
            // The next seat holds the led suit and something else (seed 7): its off-suit card is refused.
            int next = (selector + 1) % 4;
            var hand = Hand(match, next, now);
            var off = hand.FirstOrDefault(c => c.suit != lead.suit);
            var follow = hand.Where(c => c.suit == lead.suit).ToList();
            Assert.True(follow.Count > 0 && follow.Count < hand.Count);
            Assert.Equal("Bu kart King kurallarına göre oynanamaz.", match.PlayCard(next, off.suit, off.rank, now, out _));
            // The led card now lies in the trick, so the next seat's attempt to play it is refused
            // as not held.
            Assert.Equal("Bu kart oyuncunun elinde değil.", match.PlayCard(next, lead.suit, lead.rank, now, out _));
            // The next seat's legal cards are exactly its led-suit cards, in hand order.
            Assert.Equal(Text(follow), Text(match.ViewFor(next, now).legal));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        public void DealScore_EachContractChargesItsCards(int contract)
        {
            // Seeds rise until one gives an accepted, unredealt deal that finishes under this
            // contract.
            for (int seed = 1; ; seed++)
            {
                var match = NewMatch(seed, out var now);
                int selector = match.WaitingSelectorSeat(now);
                // Contract 6 is chosen with suit 2; a refusal or a redeal moves on to the next
                // seed.
                if (match.SelectContract(selector, contract, contract == 6 ? 2 : -1, now, out bool redealt) != null || redealt) continue;
                match.DealSummarySeconds = 1;   // the finished deal stays on show with its counts
                if (PlayOut(match, ref now, new Random(seed))) continue;   // queens split evenly: another seed
                var last = match.BuildState(0, now);
                Assert.True(last.isDealSummary);
                var deal = last.dealHistory.Single();
                Assert.True(deal.isComplete);
                Assert.Equal(DealTotals[contract], deal.scores.Sum());
                // With one deal played, the match totals equal that deal's scores.
                Assert.Equal(deal.scores, match.TotalScores());
                for (int seat = 0; seat < 4; seat++)
                    Assert.Equal(UnitScores[contract] * last.dealTakenCounts[seat], deal.scores[seat]);
                // Contract 4 hands out two units, matching -360 / -180 in the tables.
                if (contract == 4) Assert.Equal(2, last.dealTakenCounts.Sum());
                // Contract 5 charges one seat: -320 in total over -320 per unit is a single unit.
                if (contract == 5) Assert.Single(deal.scores, s => s != 0);
                return;
            }
        }

        /// <summary>Chooses random open contracts and plays random legal cards until the given deal is done.</summary>
        internal static int PlayDeals(KingLocalMatch match, ref DateTime now, Random pick, int lastDeal)
        {
            int redeals = 0;
            while (!match.IsMatchComplete(now) && match.CurrentDealNumber(now) <= lastDeal)
            {
                now = now.AddMilliseconds(10);
                int selector = match.WaitingSelectorSeat(now);
                Assert.True(selector >= 0);
                // The selector turns one seat per deal from deal 1's selector: if SelectorSeat(1)
                // is 2, deal 4 gives (2 + 4 - 1) % 4 = 1.
                Assert.Equal((match.SelectorSeat(1) + match.CurrentDealNumber(now) - 1) % 4, selector);
                var available = match.AvailableContracts(selector);
                for (int c = 0; c < 7; c++)
                    if (!available[c]) Assert.NotNull(match.SelectContract(selector, c, c == 6 ? 0 : -1, now, out _));
                var open = Enumerable.Range(0, 7).Where(c => available[c]).ToList();
                Assert.NotEmpty(open);
                int choice = open[pick.Next(open.Count)];
                string error = match.SelectContract(selector, choice, choice == 6 ? pick.Next(4) : -1, now, out bool redealt);
                // A refusal or a redeal leaves the same deal open, so the loop chooses again and
                // counts it.
                if (error != null || redealt) { redeals++; continue; }   // rifki refused or redealt: choose again
                if (PlayOut(match, ref now, pick)) redeals++;
            }
            // Redeals and refused choices are counted together.
            return redeals;
        }

        [Fact]
        public void Schedule_FullMatchGivesEachSeatThreePenaltiesAndTwoTrumps()
        {
            var match = NewMatch(11, out var now);
            PlayDeals(match, ref now, new Random(11), KingLocalMatch.DealCount);
            var end = match.BuildState(0, now);
            Assert.True(end.isComplete);
            // 20 selections: each of the four seats has three penalties and two trumps, and each
            // of the six penalty contracts is played twice (12 = 4 × 3).
            Assert.Equal(20, match.Selections.Count);
            for (int seat = 0; seat < 4; seat++)
            {
                Assert.Equal(3, match.Selections.Count(s => s.selectorSeat == seat && s.contract != 6));
                Assert.Equal(2, match.Selections.Count(s => s.selectorSeat == seat && s.contract == 6));
            }
            for (int c = 0; c < 6; c++) Assert.Equal(2, match.Selections.Count(s => s.contract == c));
            // Scores balance: the penalties give 2 × (-650 - 390 - 400 - 480 - 360 - 320) = -5200,
            // against 8 trump deals × 650 = 5200.
            Assert.Equal(0, end.scores.Sum());
            // After the last deal, any selection is refused with the match-over message.
            Assert.Equal("King maçı tamamlandı.", match.SelectContract(0, 6, 0, now, out _));
            int best = end.scores.Max();
            // isDraw must be set exactly when the top score is shared.
            Assert.Equal(end.scores.Count(s => s == best) > 1, end.isDraw);
        }

        /// <summary>
        /// Each plan lists the contracts chosen deal after deal; the next selector's try at the
        /// refused contract must give the message.
        /// </summary>
        [Theory]
        [InlineData("0 0", 0, "Bu ceza kontratı iki kez oynandı.")]
        [InlineData("6 6 6 6 6 6 6 6", 6, "Bu oyuncu iki koz hakkını kullandı.")]
        [InlineData("5 5 0 0 1 1 2 2 3 3 4 4", 1, "Bu oyuncu üç ceza hakkını kullandı.")]
        public void Schedule_RefusesAContractNoLongerAvailable(string plan, int refused, string message)
        {
            var match = NewMatch(3, out var now);
            var pick = new Random(3);
            foreach (int contract in plan.Split(' ').Select(int.Parse))
            {
                bool redealt;
                do
                {
                    // A rifki or queens redeal replays the same deal with the same choice.
                    int selector = match.WaitingSelectorSeat(now);
                    // Trump plans use suit 3; a redealt deal is chosen again with the same
                    // contract until it is played through.
                    Assert.Null(match.SelectContract(selector, contract, contract == 6 ? 3 : -1, now, out redealt));
                    // Only a deal chosen without a redeal is played out; a true result from
                    // PlayOut is a queens redeal.
                    if (!redealt) redealt = PlayOut(match, ref now, pick);
                } while (redealt);
            }
            int next = match.WaitingSelectorSeat(now);
            // In the third plan every penalty has also been played twice, yet the expected message
            // is the seat's three-penalty one.
            Assert.False(match.AvailableContracts(next)[refused]);
            Assert.Equal(message, match.SelectContract(next, refused, refused == 6 ? 0 : -1, now, out _));
            // A refused choice leaves the deal without a contract.
            Assert.False(match.BuildState(0, now).hasContractSelection);
        }

        [Fact]
        public void Rifki_RefusedToASelectorWithALoneHeartHonour()
        {
            // Seeds rise until deal 1's selector holds a single heart of rank 13 or higher.
            for (int seed = 1; ; seed++)
            {
                var match = NewMatch(seed, out var now);
                int selector = match.WaitingSelectorSeat(now);
                if (!SingletonHonor(Hand(match, selector, now))) continue;
                Assert.Equal("Elinizde tek kupa olarak as veya papaz varken Rıfkı seçemezsiniz.",
                    match.SelectContract(selector, 5, -1, now, out bool redealt));
                // The refusal neither redeals nor passes the choice on: the same seat still waits
                // and redealCount stays 0.
                Assert.False(redealt);
                Assert.Equal(selector, match.WaitingSelectorSeat(now));
                Assert.Equal(0, match.BuildState(0, now).redealCount);
                return;
            }
        }

        [Fact]
        public void Rifki_RedealsWhenAnotherSeatHasALoneHeartHonour()
        {
            for (int seed = 1; ; seed++)
            {
                var match = NewMatch(seed, out var now);
                int selector = match.WaitingSelectorSeat(now);
                // Needs a selector who may choose rifki and at least one other seat with a single
                // high heart.
                if (SingletonHonor(Hand(match, selector, now)) ||
                    !Enumerable.Range(0, 4).Any(s => s != selector && SingletonHonor(Hand(match, s, now)))) continue;
                var before = Hand(match, selector, now);
                // A 4-second notice keeps the redeal on show at the same clock time, which
                // IsShowingSomething then confirms.
                match.RedealNoticeSeconds = 4;
                Assert.Null(match.SelectContract(selector, 5, -1, now, out bool redealt));
                Assert.True(redealt);
                var state = match.BuildState(selector, now);
                Assert.False(state.hasContractSelection);
                Assert.Equal(selector, match.WaitingSelectorSeat(now));
                Assert.Equal(1, state.redealCount);
                Assert.Equal("RifkiSingletonHeartHonor", state.redealReason);
                Assert.True(match.IsShowingSomething(now));
                // The cards are dealt again, so the selector's hand changes.
                Assert.NotEqual(Text(before), Text(Hand(match, selector, now)));
                Assert.Contains(new Card(1, 2), Hand(match, selector, now));   // deal 1 keeps its chooser
                return;
            }
        }

        [Fact]
        public void NoQueens_RedealsWhenEachSeatTookOneQueen()
        {
            // Up to 499 seeds are tried; here PlayOut returning true means the queens redeal.
            for (int seed = 1; seed < 500; seed++)
            {
                var match = NewMatch(seed, out var now);
                int selector = match.WaitingSelectorSeat(now);
                Assert.Null(match.SelectContract(selector, 2, -1, now, out _));
                if (!PlayOut(match, ref now, new Random(seed))) continue;
                var state = match.BuildState(0, now);
                Assert.Equal(1, state.dealNumber);
                Assert.False(state.hasContractSelection);
                Assert.Equal(selector, match.WaitingSelectorSeat(now));
                Assert.Equal("QueensSplitEqually", state.redealReason);
                // A redeal records no deal and changes no score.
                Assert.Empty(state.dealHistory);
                Assert.Equal(new[] { 0, 0, 0, 0 }, state.scores);
                Assert.Equal(13, state.hand.Length);
                // Contract 2 stays open to the selector after its deal was redealt.
                Assert.True(match.AvailableContracts(selector)[2]);
                return;
            }
            Assert.Fail("no deal split the queens");
        }
    }
}
