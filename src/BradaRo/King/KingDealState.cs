/*
 * Tracks one deal of four players through thirteen tricks, taking validated hands and a contract,
 * enforcing turn order and legality through KingRules, and adding each trick's points to its
 * winner. PlayCard is the only method that changes state. It removes the card from the hand,
 * appends it to the current trick, and either passes the turn to the next seat or, on the fourth
 * card, scores the trick and gives the lead to the winner. HeartsBroken becomes true once any
 * heart is played and feeds the lead restrictions in KingRules. After the thirteenth trick,
 * CurrentPlayerIndex is -1 and further plays throw.
 */
namespace BradaRo.King
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class KingDealState
    {
        /// <summary>
        /// Per-seat copies of the hands, indexed 0–3, which shrink as cards are played.
        /// </summary>
        private readonly List<List<KingCard>> hands;
        /// <summary>
        /// Plays of the unfinished trick in order. Entry 0 is the lead, from which KingRules takes
        /// the led suit.
        /// </summary>
        private readonly List<KingPlayedCard> currentTrick = new List<KingPlayedCard>(4);
        private readonly List<KingTrickResult> completedTricks = new List<KingTrickResult>(13);
        /// <summary>
        /// Points for this deal per seat. Each finished trick adds to the winner's entry only.
        /// </summary>
        private readonly int[] scores = new int[4];

        public KingContract Contract { get; }
        public KingSuit? TrumpSuit { get; }
        public int ContractOwnerIndex { get; }
        public int CurrentPlayerIndex { get; private set; }
        public int CompletedTrickCount => completedTricks.Count;
        public bool HeartsBroken { get; private set; }
        /// <summary>
        /// Thirteen tricks of four cards use all 52 validated cards.
        /// </summary>
        public bool IsComplete => completedTricks.Count == 13;
        public IReadOnlyList<KingPlayedCard> CurrentTrick => currentTrick;
        public IReadOnlyList<KingTrickResult> CompletedTricks => completedTricks;
        public IReadOnlyList<int> Scores => scores;

        public KingDealState(
            IReadOnlyList<IReadOnlyList<KingCard>> initialHands,
            KingContract contract,
            int contractOwnerIndex,
            KingSuit? trumpSuit = null)
        {
            ValidateHands(initialHands);
            ValidatePlayerIndex(contractOwnerIndex);
            // These two checks let KingRules rely on trumpSuit.Value whenever the contract is
            // Trump.
            if (contract == KingContract.Trump && trumpSuit == null)
            {
                throw new ArgumentException("Trump contract requires a suit.", nameof(trumpSuit));
            }
            if (contract != KingContract.Trump && trumpSuit != null)
            {
                throw new ArgumentException("Penalty contract cannot have a trump suit.", nameof(trumpSuit));
            }

            // Hands are copied so that removing played cards never touches the caller's lists.
            hands = initialHands.Select(hand => hand.ToList()).ToList();
            Contract = contract;
            TrumpSuit = trumpSuit;
            ContractOwnerIndex = contractOwnerIndex;
            // The player who chose the contract leads the first trick.
            CurrentPlayerIndex = contractOwnerIndex;
        }

        public IReadOnlyList<KingCard> GetHand(int playerIndex)
        {
            ValidatePlayerIndex(playerIndex);
            // Returns a copy, so callers cannot alter the live hand.
            return hands[playerIndex].ToList();
        }

        public IReadOnlyList<KingCard> GetLegalCardsForCurrentPlayer()
        {
            if (IsComplete)
            {
                // Returns early because KingRules rejects an empty hand, which every seat has
                // after the last trick.
                return Array.Empty<KingCard>();
            }

            return KingRules.GetLegalCards(
                hands[CurrentPlayerIndex],
                currentTrick.Select(play => play.Card).ToList(),
                Contract,
                TrumpSuit,
                HeartsBroken);
        }

        public KingTrickResult PlayCard(int playerIndex, KingCard card)
        {
            if (IsComplete)
            {
                throw new InvalidOperationException("Deal is already complete.");
            }
            ValidatePlayerIndex(playerIndex);
            if (playerIndex != CurrentPlayerIndex)
            {
                throw new InvalidOperationException("It is not this player's turn.");
            }
            // All checks run before any change, so a rejected play leaves the deal untouched.
            if (!hands[playerIndex].Contains(card))
            {
                throw new InvalidOperationException("Player does not own this card.");
            }
            if (!GetLegalCardsForCurrentPlayer().Contains(card))
            {
                throw new InvalidOperationException("Card is not legal in the current trick.");
            }

            hands[playerIndex].Remove(card);
            currentTrick.Add(new KingPlayedCard { PlayerIndex = playerIndex, Card = card });
            // Any heart, including a discard, breaks hearts for later leads under NoHearts and
            // Rifki.
            if (card.Suit == KingSuit.Hearts)
            {
                HeartsBroken = true;
            }

            if (currentTrick.Count < 4)
            {
                // Seats rotate by index, so seat 3 passes to seat 0.
                CurrentPlayerIndex = (CurrentPlayerIndex + 1) % 4;
                // A null result means the trick is still open.
                return null;
            }

            return CompleteCurrentTrick();
        }

        private KingTrickResult CompleteCurrentTrick()
        {
            List<KingCard> cards = currentTrick.Select(play => play.Card).ToList();
            // The winner comes back as a position within the trick and is mapped to a seat on the
            // next line. For example, if seat 2 leads and position 3 wins, the winner is seat 1.
            int winningIndex = KingRules.FindTrickWinner(cards, Contract, TrumpSuit);
            int winner = currentTrick[winningIndex].PlayerIndex;
            // Tricks are numbered from 1. ScoreCards needs the number for LastTwo, which charges
            // tricks 12 and 13.
            int trickNumber = completedTricks.Count + 1;
            int points = KingRules.ScoreCards(Contract, cards, trickNumber);
            scores[winner] += points;

            // New play objects are built so the returned result keeps its cards after currentTrick
            // is cleared below.
            List<KingPlayedCard> copiedTrick = currentTrick.Select(play => new KingPlayedCard
            {
                PlayerIndex = play.PlayerIndex,
                Card = play.Card
            }).ToList();
            var result = new KingTrickResult(trickNumber, winner, points, copiedTrick);
            completedTricks.Add(result);
            currentTrick.Clear();
            // The trick winner leads next, and -1 marks that no one is to play once the deal is
            // over.
            CurrentPlayerIndex = IsComplete ? -1 : winner;
            return result;
        }

        private static void ValidateHands(IReadOnlyList<IReadOnlyList<KingCard>> initialHands)
        {
            if (initialHands == null || initialHands.Count != 4)
            {
                throw new ArgumentException("King requires four hands.", nameof(initialHands));
            }

            // One set is shared across all hands, so a card repeated inside a hand or across two
            // hands is caught.
            var cards = new HashSet<KingCard>();
            foreach (IReadOnlyList<KingCard> hand in initialHands)
            {
                if (hand == null || hand.Count != 13)
                {
                    throw new ArgumentException("Every hand must contain 13 cards.", nameof(initialHands));
                }
                foreach (KingCard card in hand)
                {
                    if (!cards.Add(card))
                    {
                        throw new ArgumentException("A card cannot exist in two hands.", nameof(initialHands));
                    }
                }
            }
            if (cards.Count != 52)
            {
                throw new ArgumentException("A deal must contain all 52 cards.", nameof(initialHands));
            }
        }

        private static void ValidatePlayerIndex(int playerIndex)
        {
            if (playerIndex < 0 || playerIndex >= 4)
            {
                throw new ArgumentOutOfRangeException(nameof(playerIndex));
            }
        }
    }
}
