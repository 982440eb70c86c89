/*
 * Heuristics for a card-game bot: pick a contract (and a trump suit for contract 6) from a hand,
 * then pick one legal card per turn. ChooseContract scores penalty contracts 0–5 with
 * PenaltyAdvantage and contract 6 with TrumpTricks, keeping the highest score. ChooseCard splits
 * on contract 6 versus the rest and on leading versus following. Both paths work out unseen cards
 * with Outstanding and test a candidate with WouldWin. Every member is static and keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BradaRo.King;

namespace BradaRo.King
{
    public static class KingBot
    {
        /// <summary>
        /// available is read at indexes 0 to 6, so it needs at least seven entries. Ties keep the
        /// earlier option because only a strictly greater score replaces best, and penalty
        /// contracts always report trumpSuit -1.
        /// </summary>
        public static void ChooseContract(List<KingLocalMatch.Card> hand, bool[] available, out int contract, out int trumpSuit)
        {
            contract = -1;
            trumpSuit = -1;
            double best = double.NegativeInfinity;
            for (int candidate = 0; candidate < 6; candidate++)
            {
                if (!available[candidate]) continue;
                // Candidate 5 is skipped when suit 2 holds exactly one card and that card is rank
                // 13 or 14.
                if (candidate == 5 && Count(hand, 2) == 1 && hand.Any(card => card.suit == 2 && card.rank >= 13))
                {
                    continue;
                }

                double score = PenaltyAdvantage(hand, candidate);
                if (score > best) { best = score; contract = candidate; trumpSuit = -1; }
            }

            if (available[6])
            {
                for (int suit = 0; suit < 4; suit++)
                {
                    // The score is centred so that 3.25 expected tricks scores 0 and each further
                    // trick adds 50; for example, 4.25 tricks scores 50.
                    double score = 50 * (TrumpTricks(hand, suit) - 3.25);
                    if (score > best) { best = score; contract = 6; trumpSuit = suit; }
                }
            }

            // This is reached only when nothing was scored, for example when 5 is the only
            // available option and it was skipped. The first available index is then taken, or -1
            // if none is available, with the longest suit as trump when that index is 6.
            if (contract < 0)
            {
                contract = Array.FindIndex(available, item => item);
                trumpSuit = contract == 6 ? LongestSuit(hand) : -1;
            }
        }

        private static int Count(List<KingLocalMatch.Card> hand, int suit) => hand.Count(card => card.suit == suit);
        /// <summary>
        /// OrderByDescending is stable, so among suits of equal length the lowest suit index wins.
        /// </summary>
        private static int LongestSuit(List<KingLocalMatch.Card> hand) => Enumerable.Range(0, 4).OrderByDescending(suit => Count(hand, suit)).First();
        /// <summary>
        /// Pull weights ranks from 14 down to 9; every rank of 8 or below gives 0.03.
        /// </summary>
        private static double Pull(int rank) => rank == 14 ? 0.78 : rank == 13 ? 0.62 : rank == 12 ? 0.46 : rank == 11 ? 0.32 : rank == 10 ? 0.2 : rank == 9 ? 0.11 : 0.03;

        /// <summary>
        /// Each case turns a pull or risk estimate into a linear score where higher means more
        /// attractive, so the scores can be compared with each other and with the trump score.
        /// </summary>
        private static double PenaltyAdvantage(List<KingLocalMatch.Card> hand, int contract)
        {
            switch (contract)
            {
                case 0: {
                    double pull = 1.25 * hand.Sum(card => Pull(card.rank));
                    // For example, a summed Pull of 2.0 gives pull 2.5 and a score of -125 + 162.5
                    // = 37.5.
                    return -50 * pull + 162.5;
                }
                case 1: {
                    // Suit 2 cards count double and all other cards count 0.75.
                    double pull = 1.3 * hand.Sum(card => Pull(card.rank) * (card.suit == 2 ? 2 : 0.75));
                    return -30 * pull + 97.5;
                }
                case 2: {
                    double queenRisk = 0;
                    for (int suit = 0; suit < 4; suit++)
                    {
                        var cards = hand.Where(card => card.suit == suit).ToList();
                        // Two or more cards below rank 11 in the same suit scale the risk from
                        // that suit's 14 and 13 down to 0.55.
                        double protection = cards.Count(card => card.rank < 11) >= 2 ? 0.55 : 1;
                        if (cards.Any(card => card.rank == 14)) queenRisk += 0.5 * protection;
                        if (cards.Any(card => card.rank == 13)) queenRisk += 0.38 * protection;
                        // A rank 12 card adds a flat, unscaled 0.3 only when its suit holds two
                        // cards or fewer.
                        if (cards.Any(card => card.rank == 12) && cards.Count <= 2) queenRisk += 0.3;
                    }
                    return -100 * queenRisk + 100;
                }
                case 3: {
                    double menRisk = 0;
                    for (int suit = 0; suit < 4; suit++)
                    {
                        var cards = hand.Where(card => card.suit == suit).ToList();
                        double protection = cards.Count(card => card.rank < 11) >= 2 ? 0.6 : 1;
                        if (cards.Any(card => card.rank == 14)) menRisk += 0.85 * protection;
                        if (cards.Any(card => card.rank == 13)) menRisk += 0.45 * protection;
                        if (cards.Any(card => card.rank == 12)) menRisk += 0.35 * protection;
                        if (cards.Any(card => card.rank == 11) && cards.Count <= 2) menRisk += 0.25;
                    }
                    return -60 * menRisk + 120;
                }
                case 4: {
                    int low = hand.Count(card => card.rank <= 6);
                    // Risk rises by 0.06 for each low card short of four and is clamped to
                    // 0.05–0.6. With four low cards the score is 0; with ten, risk is clamped to
                    // 0.05 and the score is 72.
                    double risk = Math.Max(0.05, Math.Min(0.6, 0.25 + 0.06 * (4 - low)));
                    return -360 * risk + 90;
                }
                default: {
                    int hearts = Count(hand, 2);
                    double risk;
                    // Holding the suit 2 rank 13 card sets risk by length: three cards of suit 2
                    // give 0.5, which scores -80. Without rank 13 or 14 in suit 2, risk grows by
                    // 0.03 per card of rank 13 or higher.
                    if (hand.Any(card => card.suit == 2 && card.rank == 13))
                        risk = hearts >= 5 ? 0.15 : hearts == 4 ? 0.3 : hearts == 3 ? 0.5 : 0.8;
                    else if (hand.Any(card => card.suit == 2 && card.rank == 14))
                        risk = hearts >= 4 ? 0.25 : 0.45;
                    else
                        risk = 0.12 + 0.03 * hand.Count(card => card.rank >= 13);
                    return -320 * risk + 80;
                }
            }
        }

        /// <summary>
        /// Trump honours count only when the suit is long enough to guard them, and each trump
        /// beyond four adds 0.9. A five-card trump suit of ranks 14 to 10 gives 1 + .85 + .65 + .45
        /// + .9 = 3.85 before side suits.
        /// </summary>
        private static double TrumpTricks(List<KingLocalMatch.Card> hand, int trump)
        {
            var t = hand.Where(card => card.suit == trump).ToList();
            double tricks = 0;
            if (t.Any(card => card.rank == 14)) tricks += 1;
            if (t.Any(card => card.rank == 13) && t.Count >= 2) tricks += .85;
            if (t.Any(card => card.rank == 12) && t.Count >= 3) tricks += .65;
            if (t.Any(card => card.rank == 11) && t.Count >= 4) tricks += .45;
            tricks += Math.Max(0, t.Count - 4) * .9;
            for (int suit = 0; suit < 4; suit++)
            {
                if (suit == trump) continue;
                var cards = hand.Where(card => card.suit == suit).ToList();
                if (cards.Any(card => card.rank == 14)) tricks += .85;
                if (cards.Any(card => card.rank == 13) && cards.Count >= 2) tricks += .5;
                if (cards.Any(card => card.rank == 12) && cards.Count >= 3) tricks += .2;
                // With four or more trumps, each side suit of zero or one card adds 0.6.
                if (cards.Count <= 1 && t.Count >= 4) tricks += .6;
            }
            return tricks;
        }

        public static KingLocalMatch.Card ChooseCard(KingLocalMatch.BotView view)
        {
            var legal = view.legal;
            // A single legal card is returned without running any heuristics.
            if (legal.Count == 1) return legal[0];
            if (view.selection.contract == 6)
            {
                return view.trick.Count == 0 ? LeadTrump(view) : FollowTrump(view);
            }
            return view.trick.Count == 0 ? LeadPenalty(view) : FollowPenalty(view);
        }

        /// <summary>
        /// Contracts 0, 4, 6 and any other value mark no card as a penalty.
        /// </summary>
        private static bool IsPenalty(KingLocalMatch.Card card, int contract) => contract switch
        {
            1 => card.suit == 2,
            2 => card.rank == 12,
            3 => card.rank == 11 || card.rank == 13,
            5 => card.suit == 2 && card.rank == 13,
            _ => false,
        };

        private static bool WouldWin(KingLocalMatch.BotView view, KingLocalMatch.Card card)
        {
            // The trick is copied, so view.trick is not changed; the candidate wins if FindWinner
            // returns its last index.
            var trick = new List<KingLocalMatch.Card>(view.trick) { card };
            return KingLocalMatch.FindWinner(trick, view.selection) == trick.Count - 1;
        }

        private static List<KingLocalMatch.Card> Outstanding(KingLocalMatch.BotView view, int suit)
        {
            var cards = new List<KingLocalMatch.Card>();
            // Every rank from 2 to 14 of the suit that is neither held nor already played counts
            // as outstanding.
            for (int rank = 2; rank <= 14; rank++)
            {
                var card = new KingLocalMatch.Card(suit, rank);
                if (!view.hand.Contains(card) && !view.played.Contains(card)) cards.Add(card);
            }
            return cards;
        }

        /// <summary>
        /// Both helpers throw on an empty sequence because of First.
        /// </summary>
        private static KingLocalMatch.Card Highest(IEnumerable<KingLocalMatch.Card> cards) => cards.OrderByDescending(card => card.rank).First();
        private static KingLocalMatch.Card Lowest(IEnumerable<KingLocalMatch.Card> cards) => cards.OrderBy(card => card.rank).First();

        private static KingLocalMatch.Card LeadPenalty(KingLocalMatch.BotView view)
        {
            int contract = view.selection.contract;
            // Under contract 4, before eight tricks are complete, the bot leads its highest card
            // of rank 10 or more if it has one.
            if (contract == 4 && view.completedTricks < 8)
            {
                var high = view.legal.Where(card => card.rank >= 10).ToList();
                if (high.Count > 0) return Highest(high);
            }

            var best = view.legal[0];
            double bestScore = double.PositiveInfinity;
            foreach (var card in view.legal)
            {
                var outstanding = Outstanding(view, card.suit);
                int dangerous = outstanding.Count(item => item.rank < card.rank);
                // The lowest score is led. A suit with nothing outstanding scores 60. Otherwise
                // each lower outstanding card adds 4 and each higher one subtracts 0.3. For
                // example, a rank 5 card against outstanding ranks 2, 3, 9 and 11 gives 8 - 0.6 +
                // 0.5 = 7.9.
                double score = outstanding.Count == 0 ? 60 : dangerous * 4 - (outstanding.Count - dangerous) * .3;
                score += card.rank * .1;
                if (IsPenalty(card, contract)) score += 25;
                if (contract == 5 && card.suit == 2 && card.rank == 14) score += 30;
                // Contracts 2 and 3 discourage leading a card high enough to beat an outstanding
                // card of the penalty ranks.
                if (contract == 2 && card.rank > 12 && outstanding.Any(item => item.rank == 12)) score += 12;
                if (contract == 3 && card.rank == 14 && outstanding.Any(item => item.rank == 13 || item.rank == 11)) score += 12;
                if (score < bestScore) { bestScore = score; best = card; }
            }
            return best;
        }

        private static KingLocalMatch.Card FollowPenalty(KingLocalMatch.BotView view)
        {
            int contract = view.selection.contract;
            int leadSuit = view.trick[0].suit;
            var legal = view.legal;
            // A legal list that mixes in other suits means the bot cannot follow, so it discards.
            // Each card scores its rank plus 1.5 for every card its suit is short of four in hand;
            // a rank 10 card in a one-card suit scores 14.5.
            if (!legal.All(card => card.suit == leadSuit))
            {
                if (legal.All(card => IsPenalty(card, contract))) return Highest(legal);
                return legal.OrderByDescending(card => card.rank + (4 - Math.Min(4, Count(view.hand, card.suit))) * 1.5 + (contract == 5 && card.suit == 2 ? 3 : 0)).First();
            }

            // A trick that already holds three cards is treated as the final seat.
            bool lastToPlay = view.trick.Count == 3;
            var losing = legal.Where(card => !WouldWin(view, card)).ToList();
            var winning = legal.Where(card => WouldWin(view, card)).ToList();
            // Winning on purpose is considered only when this flag is false. For contracts other
            // than 0 and 4, that means the bot plays last and the trick holds no penalty card.
            bool targetAlreadyInTrick = contract switch
            {
                0 => true,
                4 => view.completedTricks >= 9,
                _ => view.trick.Any(card => IsPenalty(card, contract)) || !lastToPlay,
            };

            if (winning.Count > 0 && !targetAlreadyInTrick)
            {
                var safeWin = winning.Where(card => !IsPenalty(card, contract)).ToList();
                if (safeWin.Count > 0) return Highest(safeWin);
            }
            if (losing.Count > 0)
            {
                // When ducking is possible, the highest losing penalty card is shed first, and
                // otherwise the highest losing card.
                var acceptedPenalty = losing.Where(card => IsPenalty(card, contract)).ToList();
                return acceptedPenalty.Count > 0 ? Highest(acceptedPenalty) : Highest(losing);
            }
            var nonPenaltyWins = winning.Where(card => !IsPenalty(card, contract)).ToList();
            if (nonPenaltyWins.Count == 0) nonPenaltyWins = winning;
            // When every legal card wins, the bot avoids penalty cards where it can. It takes the
            // trick high when playing last and wins as cheaply as possible otherwise.
            return lastToPlay ? Highest(nonPenaltyWins) : Lowest(nonPenaltyWins);
        }

        private static KingLocalMatch.Card LeadTrump(KingLocalMatch.BotView view)
        {
            int trump = view.selection.trumpSuit;
            var legal = view.legal;
            var trumps = view.hand.Where(card => card.suit == trump).ToList();
            var outstandingTrumps = Outstanding(view, trump);
            if (trumps.Count > 0 && outstandingTrumps.Count > 0)
            {
                var best = Highest(trumps);
                // Trumps are drawn from the top only when the best trump in hand beats every
                // unseen trump and the hand holds at least two trumps.
                if (best.rank > outstandingTrumps.Max(card => card.rank) && trumps.Count >= 2) return best;
            }

            // These are side-suit cards that beat every unseen card of their suit. OrderBy
            // followed by Last picks the one whose suit has the most outstanding cards.
            var suitLeads = legal.Where(card => card.suit != trump).Where(card =>
            {
                var outstanding = Outstanding(view, card.suit);
                return outstanding.Count > 0 && card.rank > outstanding.Max(item => item.rank);
            }).ToList();
            if (suitLeads.Count > 0)
                return suitLeads.OrderBy(card => Outstanding(view, card.suit).Count).Last();
            // When no trumps remain unseen and only trumps are legal, the highest trump is led.
            if (trumps.Count > 0 && outstandingTrumps.Count == 0 && legal.All(card => card.suit == trump)) return Highest(trumps);
            var nonTrump = legal.Where(card => card.suit != trump).ToList();
            if (nonTrump.Count == 0)
            {
                return Lowest(legal);
            }
            // The bot leads the lowest card of its most common legal non-trump suit; on equal
            // counts the first group found wins.
            int suit = nonTrump.GroupBy(card => card.suit).OrderByDescending(group => group.Count()).First().Key;
            return Lowest(nonTrump.Where(card => card.suit == suit));
        }

        private static KingLocalMatch.Card FollowTrump(KingLocalMatch.BotView view)
        {
            var legal = view.legal;
            bool lastToPlay = view.trick.Count == 3;
            var winning = legal.Where(card => WouldWin(view, card)).ToList();
            // With no winning card it plays its lowest card, and when playing last it wins with
            // the cheapest winner.
            if (winning.Count == 0) return Lowest(legal);
            if (lastToPlay) return Lowest(winning);
            int trump = view.selection.trumpSuit;
            var cheapestWin = Lowest(winning);
            var strongest = Highest(winning);
            var outstanding = Outstanding(view, strongest.suit);
            // The strongest winner is played when no unseen card of its suit can beat it.
            if (outstanding.Count == 0 || strongest.rank > outstanding.Max(card => card.rank)) return strongest;
            // When the lead was not trump and the cheapest winner is a trump, the trick is taken
            // with that trump.
            if (cheapestWin.suit == trump && view.trick[0].suit != trump) return cheapestWin;
            // Otherwise a winner of rank 12 or higher is played, and below that the bot ducks with
            // its lowest legal card.
            return strongest.rank < 12 ? Lowest(legal) : strongest;
        }
    }
}
