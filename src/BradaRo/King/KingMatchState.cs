/*
 * Runs a match of twenty deals. Each deal starts as pending hands, a player picks a contract
 * through KingContractSchedule, and the hands then become a KingDealState that is played card by
 * card. When the active deal finishes, its scores are added to the running totals and stored with
 * the selection. The caller must then call StartNextDeal before the next SelectContract. Phase is
 * computed from this state rather than stored.
 */
namespace BradaRo.King
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Record of a finished deal: the contract selection and the per-seat points it produced.
    /// </summary>
    public sealed class KingCompletedDeal
    {
        public KingContractSelection Selection { get; }
        public IReadOnlyList<int> Scores { get; }

        public KingCompletedDeal(KingContractSelection selection, IReadOnlyList<int> scores)
        {
            Selection = selection;
            Scores = scores;
        }
    }

    public sealed class KingMatchState
    {
        /// <summary>
        /// Running totals per seat, summed from each finished deal.
        /// </summary>
        private readonly int[] totalScores = new int[4];
        private readonly List<KingCompletedDeal> completedDeals = new List<KingCompletedDeal>(20);
        /// <summary>
        /// Hands dealt but not yet bound to a contract. It is null during play and after a deal
        /// ends, until StartNextDeal runs.
        /// </summary>
        private KingDeal pendingDeal;
        /// <summary>
        /// Held alongside ActiveDeal so the finished deal can be recorded with the selection that
        /// started it.
        /// </summary>
        private KingContractSelection activeSelection;

        public KingContractSchedule Schedule { get; private set; }
        public KingDealState ActiveDeal { get; private set; }
        public IReadOnlyList<int> TotalScores => totalScores;
        public IReadOnlyList<KingCompletedDeal> CompletedDeals => completedDeals;

        public KingMatchPhase Phase
        {
            get
            {
                // The match is complete only when the schedule is finished and twenty deals are
                // recorded.
                if (Schedule != null && Schedule.IsComplete && completedDeals.Count == 20)
                {
                    return KingMatchPhase.Complete;
                }
                return ActiveDeal == null ? KingMatchPhase.AwaitingContract : KingMatchPhase.PlayingDeal;
            }
        }

        public int CurrentSelectorIndex => Schedule == null ? -1 : Schedule.CurrentSelectorIndex;

        private KingMatchState()
        { }

        /// <summary>
        /// The first deal is dealt at once, and its first player seeds the schedule's order of
        /// selectors.
        /// </summary>
        public static KingMatchState Create(Random random)
        {
            var state = new KingMatchState { pendingDeal = KingDeal.Create(random) };
            state.Schedule = new KingContractSchedule(state.pendingDeal.FirstPlayerIndex);
            return state;
        }

        public IReadOnlyList<KingCard> GetPendingHand(int playerIndex)
        {
            // After a deal ends and before StartNextDeal, the phase is AwaitingContract but no
            // hands exist, so an empty list is returned.
            if (Phase != KingMatchPhase.AwaitingContract || pendingDeal == null)
            {
                return Array.Empty<KingCard>();
            }
            if (playerIndex < 0 || playerIndex >= 4)
            {
                throw new ArgumentOutOfRangeException(nameof(playerIndex));
            }
            return pendingDeal.Hands[playerIndex].ToList();
        }

        public KingDealState SelectContract(int playerIndex, KingContract contract, KingSuit? trumpSuit = null)
        {
            if (Phase != KingMatchPhase.AwaitingContract || pendingDeal == null)
            {
                throw new InvalidOperationException("Match is not awaiting a contract.");
            }

            // The schedule records the choice before the deal is built. The selecting player
            // becomes the deal's contract owner and first leader.
            activeSelection = Schedule.Select(playerIndex, contract, trumpSuit);
            ActiveDeal = new KingDealState(
                pendingDeal.Hands,
                contract,
                playerIndex,
                trumpSuit);
            // Clearing the pending deal means StartNextDeal is required before another contract
            // can be chosen.
            pendingDeal = null;
            return ActiveDeal;
        }

        public KingTrickResult PlayCard(int playerIndex, KingCard card)
        {
            if (Phase != KingMatchPhase.PlayingDeal || ActiveDeal == null)
            {
                throw new InvalidOperationException("There is no active deal.");
            }
            KingTrickResult trick = ActiveDeal.PlayCard(playerIndex, card);
            // Completion is checked after every card, so totals update in the same call that plays
            // the last card.
            if (ActiveDeal.IsComplete)
            {
                CompleteActiveDeal();
            }
            return trick;
        }

        public void StartNextDeal(Random random)
        {
            if (random == null)
            {
                throw new ArgumentNullException(nameof(random));
            }
            if (Phase == KingMatchPhase.PlayingDeal)
            {
                throw new InvalidOperationException("Current deal is still active.");
            }
            if (Phase == KingMatchPhase.Complete)
            {
                throw new InvalidOperationException("Match is already complete.");
            }
            // Stops a prepared but unplayed deal from being replaced.
            if (pendingDeal != null)
            {
                throw new InvalidOperationException("Next deal was already prepared.");
            }
            pendingDeal = KingDeal.Create(random);
        }

        private void CompleteActiveDeal()
        {
            if (ActiveDeal == null || !ActiveDeal.IsComplete)
            {
                throw new InvalidOperationException("Active deal is not complete.");
            }
            // The scores are copied so the record does not depend on the discarded deal state.
            int[] dealScores = ActiveDeal.Scores.ToArray();
            for (int playerIndex = 0; playerIndex < 4; playerIndex++)
            {
                totalScores[playerIndex] += dealScores[playerIndex];
            }
            completedDeals.Add(new KingCompletedDeal(activeSelection, dealScores));
            // Clearing the active deal returns Phase to AwaitingContract, or to Complete after the
            // last deal.
            ActiveDeal = null;
            activeSelection = null;
        }
    }
}
