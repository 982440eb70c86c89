/*
 * Defines playing cards, a deck builder and Fisher–Yates shuffle, the schedule that decides which
 * contract each player may pick over the 20 deals, a dealt set of hands and trick records.
 * KingDeal.Create chains the deck helpers: it builds the ordered deck, shuffles it in place with
 * the caller's Random, deals round-robin and asks KingRules for the opening player.
 * KingContractSchedule is the only stateful type here: its list of selections is both the history
 * and the source of every count, and turn order is derived from its length rather than stored
 * separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BradaRo.King
{
    /// <summary>
    /// A value type compared by suit and rank only, so two separately built cards with the same
    /// fields are equal and hash alike.
    /// </summary>
    [Serializable]
    public struct KingCard : IEquatable<KingCard>
    {
        public KingSuit Suit;
        public KingRank Rank;

        public KingCard(KingSuit suit, KingRank rank)
        {
            Suit = suit;
            Rank = rank;
        }

        public bool Equals(KingCard other) => Suit == other.Suit && Rank == other.Rank;
        public override bool Equals(object obj) => obj is KingCard other && Equals(other);
        /// <summary>
        /// Multiplying the suit by 397 before the XOR spreads suits apart; for example, if Suit
        /// casts to 1 and Rank to 14, the hash is 397 ^ 14 = 387.
        /// </summary>
        public override int GetHashCode() => ((int)Suit * 397) ^ (int)Rank;
        public override string ToString() => $"{Suit} {Rank}";
    }

    public static class KingDeck
    {
        /// <summary>
        /// Emits 13 cards per KingSuit value in enum order, with ranks 2 through 14 cast straight
        /// to KingRank, so the result is sorted and must be shuffled before dealing.
        /// </summary>
        public static List<KingCard> Create()
        {
            var cards = new List<KingCard>(52);
            foreach (KingSuit suit in Enum.GetValues(typeof(KingSuit)))
                for (int rank = 2; rank <= 14; rank++)
                    cards.Add(new KingCard(suit, (KingRank)rank));
            return cards;
        }

        /// <summary>
        /// Walks from the last slot down, swapping each slot with a random slot at or below it, so
        /// every ordering is equally likely; lists of zero or one card are left as they are.
        /// </summary>
        public static void Shuffle(IList<KingCard> cards, Random random)
        {
            if (cards == null) throw new ArgumentNullException(nameof(cards));
            if (random == null) throw new ArgumentNullException(nameof(random));
            for (int index = cards.Count - 1; index > 0; index--)
            {
                // Next(index + 1) includes index itself, letting a card stay in place; with 3
                // cards, slot 2 draws from 0–2, then slot 1 draws from 0–1.
                int swapIndex = random.Next(index + 1);
                KingCard temporary = cards[index];
                cards[index] = cards[swapIndex];
                cards[swapIndex] = temporary;
            }
        }
    }

    [Serializable]
    public sealed class KingContractSelection
    {
        public int DealNumber;
        public int PlayerIndex;
        public KingContract Contract;
        /// <summary>
        /// Set only for Trump contracts; Select rejects a suit on penalty picks and requires one on
        /// trump picks.
        /// </summary>
        public KingSuit? TrumpSuit;
    }

    public sealed class KingContractSchedule
    {
        public const int PlayerCount = 4;
        /// <summary>
        /// The limits fit together: 4 players times 3 penalties plus 2 trumps gives exactly the 20
        /// deals.
        /// </summary>
        public const int TotalDeals = 20;
        public const int PenaltiesPerPlayer = 3;
        public const int TrumpsPerPlayer = 2;
        public const int MaximumSamePenalty = 2;

        /// <summary>
        /// The single source of truth: turn order, deal numbers and all per-player and per-contract
        /// counts are recomputed from this list on each call.
        /// </summary>
        private readonly List<KingContractSelection> selections = new List<KingContractSelection>(TotalDeals);

        public int FirstSelectorIndex { get; }
        /// <summary>
        /// Turns rotate from the first selector; for example, with FirstSelectorIndex 2 and 3
        /// selections made, (2 + 3) % 4 = 1 picks next, and -1 means no one picks once all 20 deals
        /// are chosen.
        /// </summary>
        public int CurrentSelectorIndex => IsComplete ? -1 : (FirstSelectorIndex + selections.Count) % PlayerCount;
        public int CompletedDealCount => selections.Count;
        public bool IsComplete => selections.Count == TotalDeals;
        public IReadOnlyList<KingContractSelection> Selections => selections;

        public KingContractSchedule(int firstSelectorIndex)
        {
            if (firstSelectorIndex < 0 || firstSelectorIndex >= PlayerCount)
                throw new ArgumentOutOfRangeException(nameof(firstSelectorIndex));
            FirstSelectorIndex = firstSelectorIndex;
        }

        public IReadOnlyList<KingContract> GetAvailableContracts(int playerIndex)
        {
            ValidatePlayerIndex(playerIndex);
            // Anyone other than the current selector gets an empty list rather than an error; only
            // an out-of-range index throws.
            if (IsComplete || playerIndex != CurrentSelectorIndex) return Array.Empty<KingContract>();
            var available = new List<KingContract>();
            foreach (KingContract contract in Enum.GetValues(typeof(KingContract)))
                if (CanSelect(playerIndex, contract)) available.Add(contract);
            return available;
        }

        public bool CanSelect(int playerIndex, KingContract contract)
        {
            ValidatePlayerIndex(playerIndex);
            if (IsComplete || playerIndex != CurrentSelectorIndex) return false;
            int penaltyCount = selections.Count(selection => selection.PlayerIndex == playerIndex && selection.Contract != KingContract.Trump);
            int trumpCount = selections.Count(selection => selection.PlayerIndex == playerIndex && selection.Contract == KingContract.Trump);
            // Trump is checked before the penalty limits, so it is capped only per player and
            // never by how often others chose it.
            if (contract == KingContract.Trump) return trumpCount < TrumpsPerPlayer;
            if (penaltyCount >= PenaltiesPerPlayer) return false;
            // This cap counts the contract across all players, so once two picks of a penalty
            // exist it is closed to everyone.
            return selections.Count(selection => selection.Contract == contract) < MaximumSamePenalty;
        }

        public KingContractSelection Select(int playerIndex, KingContract contract, KingSuit? trumpSuit = null)
        {
            // CanSelect also validates the index, so an out-of-range player throws
            // ArgumentOutOfRangeException before this InvalidOperationException can.
            if (!CanSelect(playerIndex, contract)) throw new InvalidOperationException("Contract is not available for this player.");
            if (contract == KingContract.Trump && trumpSuit == null) throw new ArgumentException("Trump selection requires a suit.", nameof(trumpSuit));
            if (contract != KingContract.Trump && trumpSuit != null) throw new ArgumentException("Penalty selection cannot have a trump suit.", nameof(trumpSuit));

            var selection = new KingContractSelection
            {
                DealNumber = selections.Count + 1,
                PlayerIndex = playerIndex,
                Contract = contract,
                TrumpSuit = trumpSuit
            };
            selections.Add(selection);
            return selection;
        }

        public int GetPenaltySelectionCount(int playerIndex)
        {
            ValidatePlayerIndex(playerIndex);
            return selections.Count(selection => selection.PlayerIndex == playerIndex && selection.Contract != KingContract.Trump);
        }

        public int GetTrumpSelectionCount(int playerIndex)
        {
            ValidatePlayerIndex(playerIndex);
            return selections.Count(selection => selection.PlayerIndex == playerIndex && selection.Contract == KingContract.Trump);
        }

        public int GetContractSelectionCount(KingContract contract) => selections.Count(selection => selection.Contract == contract);

        private static void ValidatePlayerIndex(int playerIndex)
        {
            if (playerIndex < 0 || playerIndex >= PlayerCount)
                throw new ArgumentOutOfRangeException(nameof(playerIndex));
        }
    }

    public sealed class KingDeal
    {
        private readonly List<IReadOnlyList<KingCard>> hands;
        public IReadOnlyList<IReadOnlyList<KingCard>> Hands => hands;
        public int FirstPlayerIndex { get; }
        /// <summary>
        /// Private, so hands only come from Create and always result from a shuffled full deck.
        /// </summary>
        private KingDeal(List<IReadOnlyList<KingCard>> hands, int firstPlayerIndex)
        {
            this.hands = hands;
            FirstPlayerIndex = firstPlayerIndex;
        }

        public static KingDeal Create(Random random)
        {
            if (random == null) throw new ArgumentNullException(nameof(random));
            var cards = KingDeck.Create();
            KingDeck.Shuffle(cards, random);
            var hands = new List<List<KingCard>>(4);
            for (int player = 0; player < 4; player++) hands.Add(new List<KingCard>(13));
            for (int index = 0; index < cards.Count; index++)
                hands[index % 4].Add(cards[index]);
            var immutableHands = hands.Select(hand => (IReadOnlyList<KingCard>)hand).ToList();
            // The opening player is chosen by KingRules.FindFirstPlayer from the dealt hands, not
            // fixed to a seat.
            int firstPlayer = KingRules.FindFirstPlayer(immutableHands);
            return new KingDeal(immutableHands, firstPlayer);
        }
    }

    [Serializable]
    public sealed class KingPlayedCard
    {
        public int PlayerIndex;
        public KingCard Card;
    }

    public sealed class KingTrickResult
    {
        public int TrickNumber { get; }
        public int WinnerPlayerIndex { get; }
        public int Score { get; }
        public IReadOnlyList<KingPlayedCard> Cards { get; }
        public KingTrickResult(int trickNumber, int winnerPlayerIndex, int score, IReadOnlyList<KingPlayedCard> cards)
        {
            TrickNumber = trickNumber;
            WinnerPlayerIndex = winnerPlayerIndex;
            Score = score;
            Cards = cards;
        }
    }
}
