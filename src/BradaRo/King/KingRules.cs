/*
 * Provides the King card rules as stateless functions: who opens, which cards are legal, who takes
 * a trick and what a trick scores. KingDealState calls GetLegalCards before each play, then
 * FindTrickWinner and ScoreCards once four cards are down. Legality follows a fixed order. It
 * checks lead restrictions first, then following suit, including trump overtaking and forced
 * feeding of penalty cards. Last comes trumping or forced penalty discards when the player is
 * void. Penalty contracts score negative points and Trump scores positive.
 */
namespace BradaRo.King
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class KingRules
    {
        /// <summary>
        /// FindFirstPlayer returns the seat holding this card.
        /// </summary>
        private static readonly KingCard DiamondTwo = new KingCard(KingSuit.Diamonds, KingRank.Two);
        /// <summary>
        /// The king of hearts. Taking it costs 320 under Rifki, and a player who is void in the led
        /// suit must discard it first.
        /// </summary>
        private static readonly KingCard Rifki = new KingCard(KingSuit.Hearts, KingRank.King);

        public static int FindFirstPlayer(IReadOnlyList<IReadOnlyList<KingCard>> hands)
        {
            if (hands == null || hands.Count != 4)
            {
                throw new ArgumentException("King exactly four hands.", nameof(hands));
            }
            // Null hands are skipped. If no hand holds the card, the loop ends and the method
            // throws.
            for (int playerIndex = 0; playerIndex < hands.Count; playerIndex++)
            {
                if (hands[playerIndex] != null && hands[playerIndex].Contains(DiamondTwo))
                {
                    return playerIndex;
                }
            }
            throw new InvalidOperationException("Diamond Two was not dealt.");
        }

        public static IReadOnlyList<KingCard> GetLegalCards(
            IReadOnlyList<KingCard> hand,
            IReadOnlyList<KingCard> trick,
            KingContract contract,
            KingSuit? trumpSuit,
            bool heartsBroken)
        {
            if (hand == null || hand.Count == 0)
            {
                throw new ArgumentException("Hand cannot be empty.", nameof(hand));
            }
            if (trick == null)
            {
                throw new ArgumentNullException(nameof(trick));
            }
            if (contract == KingContract.Trump && trumpSuit == null)
            {
                throw new ArgumentException("Trump contract requires a trump suit.", nameof(trumpSuit));
            }

            if (trick.Count == 0)
            {
                return GetLeadCards(hand, contract, heartsBroken);
            }

            // The first card of the trick sets the suit others must follow.
            KingSuit leadSuit = trick[0].Suit;
            var followingSuit = hand.Where(card => card.Suit == leadSuit).ToList();
            if (followingSuit.Count > 0)
            {
                // The lead here is a trump, so the trick holds at least one trump and Max always
                // has input. For example, with spades as trump and a trick holding the nine and
                // queen, a hand with the five and king of spades may play only the king.
                if (contract == KingContract.Trump && leadSuit == trumpSuit.Value)
                {
                    KingRank highestTrump = trick
                        .Where(card => card.Suit == trumpSuit.Value)
                        .Max(card => card.Rank);
                    var mustOvertake = followingSuit.Where(card => card.Rank > highestTrump).ToList();
                    if (mustOvertake.Count > 0)
                    {
                        return mustOvertake;
                    }
                }

                // Under NoQueens and NoMen, a player following suit must drop a penalty card that
                // loses to the current high card. Otherwise any card of the suit is legal.
                IReadOnlyList<KingCard> penaltyCards = GetFeedablePenaltyCards(
                    followingSuit,
                    trick,
                    contract);
                return penaltyCards.Count > 0 ? penaltyCards : followingSuit;
            }

            // A player void in the led suit must trump if possible, with no need to overtake, or
            // else may play any card.
            if (contract == KingContract.Trump)
            {
                var trumpCards = hand.Where(card => card.Suit == trumpSuit.Value).ToList();
                return trumpCards.Count > 0 ? trumpCards : hand.ToList();
            }

            // A player void in the led suit under a penalty contract must discard a penalty card
            // when holding one.
            var mandatoryDiscards = GetForcedPenaltyDiscards(hand, contract);
            return mandatoryDiscards.Count > 0 ? mandatoryDiscards : hand.ToList();
        }

        public static int FindTrickWinner(
            IReadOnlyList<KingCard> trick,
            KingContract contract,
            KingSuit? trumpSuit)
        {
            if (trick == null || trick.Count != 4)
            {
                throw new ArgumentException("A completed trick must contain four cards.", nameof(trick));
            }
            KingSuit leadSuit = trick[0].Suit;
            // Trump decides the trick only if a trump was played. Otherwise the highest card of
            // the led suit wins.
            KingSuit scoringSuit = contract == KingContract.Trump &&
                trumpSuit.HasValue &&
                trick.Any(card => card.Suit == trumpSuit.Value)
                ? trumpSuit.Value
                : leadSuit;

            int winner = -1;
            KingRank winningRank = KingRank.Two;
            // Cards off the scoring suit are skipped. For example, with a lead of the ten of
            // hearts, then the ace of spades, then the jack of hearts, position 2 wins under a
            // hearts lead.
            for (int index = 0; index < trick.Count; index++)
            {
                KingCard card = trick[index];
                if (card.Suit != scoringSuit)
                {
                    continue;
                }
                if (winner < 0 || card.Rank > winningRank)
                {
                    winner = index;
                    winningRank = card.Rank;
                }
            }
            return winner;
        }

        public static int ScoreCards(KingContract contract, IReadOnlyList<KingCard> capturedCards, int trickNumber)
        {
            if (capturedCards == null)
            {
                throw new ArgumentNullException(nameof(capturedCards));
            }
            // Scores are per trick and go to the winner. Example: NoTricks gives -50 per trick,
            // NoHearts gives -30 per heart so three hearts give -90, LastTwo gives -180 for tricks
            // 12 and 13 only, and Trump gives +50 per trick.
            switch (contract)
            {
                case KingContract.NoTricks:
                    return -50;
                case KingContract.NoHearts:
                    return -30 * capturedCards.Count(card => card.Suit == KingSuit.Hearts);
                case KingContract.NoQueens:
                    return -100 * capturedCards.Count(card => card.Rank == KingRank.Queen);
                case KingContract.NoMen:
                    return -60 * capturedCards.Count(card =>
                        card.Rank == KingRank.Jack || card.Rank == KingRank.King);
                case KingContract.LastTwo:
                    return trickNumber >= 12 ? -180 : 0;
                case KingContract.Rifki:
                    return capturedCards.Contains(Rifki) ? -320 : 0;
                case KingContract.Trump:
                    return 50;
                default:
                    throw new ArgumentOutOfRangeException(nameof(contract));
            }
        }

        private static IReadOnlyList<KingCard> GetLeadCards(
            IReadOnlyList<KingCard> hand,
            KingContract contract,
            bool heartsBroken)
        {
            // Under NoHearts and Rifki, hearts may not be led until broken, unless the hand holds
            // nothing but hearts.
            if ((contract == KingContract.NoHearts || contract == KingContract.Rifki) && !heartsBroken)
            {
                var safeCards = hand.Where(card => card.Suit != KingSuit.Hearts).ToList();
                if (safeCards.Count > 0)
                {
                    return safeCards;
                }
            }
            return hand.ToList();
        }

        private static IReadOnlyList<KingCard> GetFeedablePenaltyCards(
            IReadOnlyList<KingCard> followingSuit,
            IReadOnlyList<KingCard> trick,
            KingContract contract)
        {
            // This is the highest card of the led suit so far, which decides whether a penalty
            // card would lose the trick.
            KingRank highestLedCard = trick
                .Where(card => card.Suit == trick[0].Suit)
                .Max(card => card.Rank);

            // Example: after the king of spades is led, a hand with the queen and four of spades
            // must play the queen.
            if (contract == KingContract.NoQueens)
            {
                return followingSuit
                    .Where(card => card.Rank == KingRank.Queen && highestLedCard > KingRank.Queen)
                    .ToList();
            }
            if (contract == KingContract.NoMen)
            {
                // Example: with the queen as high card, a hand with the jack and king may play
                // only the jack, since the king would not lose.
                return followingSuit
                    .Where(card => (card.Rank == KingRank.Jack || card.Rank == KingRank.King) &&
                        highestLedCard > card.Rank)
                    .ToList();
            }
            return Array.Empty<KingCard>();
        }

        private static List<KingCard> GetForcedPenaltyDiscards(
            IReadOnlyList<KingCard> hand,
            KingContract contract)
        {
            switch (contract)
            {
                case KingContract.NoHearts:
                    return hand.Where(card => card.Suit == KingSuit.Hearts).ToList();
                case KingContract.NoQueens:
                    return hand.Where(card => card.Rank == KingRank.Queen).ToList();
                case KingContract.NoMen:
                    return hand.Where(card => card.Rank == KingRank.Jack || card.Rank == KingRank.King).ToList();
                case KingContract.Rifki:
                    // Under Rifki, the king of hearts must go first. Without it, any heart is a
                    // forced discard.
                    return hand.Contains(Rifki)
                        ? new List<KingCard> { Rifki }
                        : hand.Where(card => card.Suit == KingSuit.Hearts).ToList();
                default:
                    return new List<KingCard>();
            }
        }
    }
}
