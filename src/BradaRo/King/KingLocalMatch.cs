/*
 * Runs a four-seat, twenty-deal King match entirely in memory, with no stored phase. The current
 * deal, whose turn it is and which timed display window is open are all recomputed on each call
 * from the recorded selections, the plays and their timestamps, checked against the caller's
 * `now`. SelectContract and PlayCard check a move and return an error message, or null on success.
 * On success they append to the selection list or to the deal's play list. BuildPlayState replays
 * those plays over the deal's original hands to find the remaining cards, the trick leader and the
 * legal cards. Scores, taken counts and captured cards are recalculated trick by trick on demand,
 * and BuildState and ViewFor package the result for one seat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BradaRo.King
{
    public sealed class KingLocalMatch
    {
        /// <summary>
        /// Four seats with 13 cards each use the whole 52-card deck. Because SelectorSeat rotates
        /// modulo 4 over 20 deals, each seat selects in exactly five deals.
        /// </summary>
        public const int SeatCount = 4;
        public const int DealCount = 20;
        private readonly string[] names;
        /// <summary>
        /// One seeded generator is shared by every shuffle, including redeals. Hands for a given
        /// seed therefore repeat only if the same sequence of shuffles happens.
        /// </summary>
        private readonly System.Random random;
        /// <summary>
        /// Fixed for the whole match: the seat that held the card with suit 1 and rank 2 in deal 1.
        /// Every selector seat is an offset from it.
        /// </summary>
        private readonly int firstPlayerSeat;
        /// <summary>
        /// The three timed windows are measured in seconds from a recorded timestamp and compared
        /// with `now`. A window is open while stamp plus seconds is later than `now`.
        /// </summary>
        public double TrickShowSeconds = 2;
        public double DealSummarySeconds = 5;
        public double RedealNoticeSeconds = 4;
        /// <summary>
        /// Holds at most one entry per deal, because SelectContract refuses a second one. An entry
        /// is removed again when a deal is redealt after the rank-12 cards split evenly.
        /// </summary>
        private readonly List<Selection> selections = new List<Selection>();
        /// <summary>
        /// Plays are kept in the order they were made, and each run of four consecutive plays forms
        /// one trick.
        /// </summary>
        private readonly Dictionary<int, List<Play>> playsByDeal = new Dictionary<int, List<Play>>();
        private readonly Dictionary<int, DealInfo> deals = new Dictionary<int, DealInfo>();
        public KingLocalMatch(string[] seatNames, int seed)
        {
            names = seatNames;
            random = new System.Random(seed);
            var hands = Deal(1).hands;
            // Deal 1 is shuffled and cached here. All 52 cards are dealt, so FindIndex always
            // finds a seat holding this card.
            firstPlayerSeat = Array.FindIndex(hands, hand => hand.Contains(new Card(1, 2)));
        }
        public IReadOnlyList<Selection> Selections => selections;
        public string NameOf(int seat) => names[seat];
        public static string SeatId(int seat) => "yerel-" + seat;
        /// <summary>
        /// Returns the cached hands for a deal, shuffling them on first access. Hands for later
        /// deals therefore depend on the order in which deals are first touched.
        /// </summary>
        private DealInfo Deal(int dealNumber)
        {
            DealInfo current;
            if (!deals.TryGetValue(dealNumber, out current))
            {
                current = new DealInfo { hands = Shuffle() };
                deals[dealNumber] = current;
            }
            return current;
        }
        /// <summary>
        /// Fisher–Yates shuffle, then round-robin dealing: deck index 0 goes to seat 0, index 1 to
        /// seat 1, index 4 back to seat 0, and so on, giving each seat 13 cards.
        /// </summary>
        private List<Card>[] Shuffle()
        {
            var cards = new List<Card>(52);
            for (int suit = 0; suit < 4; suit++)
            {
                for (int rank = 2; rank <= 14; rank++) cards.Add(new Card(suit, rank));
            }
            for (int index = cards.Count - 1; index > 0; index--)
            {
                int other = random.Next(index + 1);
                var temp = cards[index]; cards[index] = cards[other]; cards[other] = temp;
            }
            var hands = new List<Card>[SeatCount];
            for (int seat = 0; seat < SeatCount; seat++) hands[seat] = new List<Card>(13);
            for (int index = 0; index < cards.Count; index++) hands[index % SeatCount].Add(cards[index]);
            return hands;
        }
        /// <summary>
        /// Replaces the deal's hands in place. For deal 1 it reshuffles until firstPlayerSeat again
        /// holds the suit-1 rank-2 card, so the selector chosen in the constructor stays consistent
        /// with the new hands.
        /// </summary>
        private void Redeal(int dealNumber, string reason, DateTime now)
        {
            var deal = Deal(dealNumber);
            deal.hands = Shuffle();
            while (dealNumber == 1 && !deal.hands[firstPlayerSeat].Contains(new Card(1, 2)))
                deal.hands = Shuffle();
            // The redeal count, reason and time feed the redeal notice window in
            // IsShowingSomething and BuildState.
            deal.redealCount++;
            deal.redealReason = reason;
            deal.redealtAt = now;
        }
        /// <summary>
        /// Rotates one seat per deal from firstPlayerSeat. For example, with firstPlayerSeat 2,
        /// deal 1 gives seat 2 and deal 3 gives (2 + 3 - 1) % 4 = 0.
        /// </summary>
        public int SelectorSeat(int dealNumber) => (firstPlayerSeat + dealNumber - 1) % SeatCount;
        /// <summary>
        /// Stores an empty list on the first lookup, so read-only queries also add dictionary
        /// entries. PlayCard appends to the returned list directly.
        /// </summary>
        private List<Play> DealPlays(int dealNumber)
        {
            List<Play> cards;
            if (!playsByDeal.TryGetValue(dealNumber, out cards))
            {
                cards = new List<Play>(52);
                playsByDeal[dealNumber] = cards;
            }
            return cards;
        }
        private Selection SelectionOf(int dealNumber) => selections.FirstOrDefault(item => item.dealNumber == dealNumber);

        /// <summary>
        /// Returns the first deal that has no contract yet, is still being played, or ended less
        /// than DealSummarySeconds ago. It returns DealCount + 1 once all 20 deals are finished and
        /// their summaries have passed.
        /// </summary>
        public int CurrentDealNumber(DateTime now)
        {
            for (int dealNumber = 1; dealNumber <= DealCount; dealNumber++)
            {
                var selection = SelectionOf(dealNumber);
                var dealPlays = DealPlays(dealNumber);
                if (selection == null || !IsDealComplete(selection, dealPlays)) return dealNumber;
                // A completed deal stays current during its summary window. For example, if the
                // last card fell at 10:00:00 and it is now 10:00:03, the result is still that
                // deal.
                if (dealPlays.Count > 0 && dealPlays[dealPlays.Count - 1].playedAt.AddSeconds(DealSummarySeconds) > now)
                    return dealNumber;
            }
            return DealCount + 1;
        }
        /// <summary>
        /// After deal 20 completes, the match counts as complete once TrickShowSeconds have passed.
        /// With the defaults that is 2 seconds, while CurrentDealNumber still reports deal 20 until
        /// 5 seconds have passed. BuildState checks this first, so the final deal summary is cut
        /// short.
        /// </summary>
        public bool IsMatchComplete(DateTime now)
        {
            if (CurrentDealNumber(now) > DealCount) return true;
            var selection = SelectionOf(DealCount);
            if (selection == null) return false;
            var dealPlays = DealPlays(DealCount);
            return IsDealComplete(selection, dealPlays) && dealPlays.Count > 0 && dealPlays[dealPlays.Count - 1].playedAt.AddSeconds(TrickShowSeconds) <= now;
        }
        /// <summary>
        /// True while a redeal notice, a deal summary or a just-finished trick should be on screen.
        /// </summary>
        public bool IsShowingSomething(DateTime now)
        {
            int dealNumber = CurrentDealNumber(now);
            if (dealNumber > DealCount) return false;
            var deal = Deal(dealNumber);
            if (deal.redealCount > 0 && deal.redealtAt.AddSeconds(RedealNoticeSeconds) > now) return true;
            var selection = SelectionOf(dealNumber);
            var dealPlays = DealPlays(dealNumber);
            // CurrentDealNumber only returns a completed deal while its summary window is open, so
            // reaching this point means a summary is showing.
            if (selection != null && IsDealComplete(selection, dealPlays)) return true;
            // A count that is a non-zero multiple of four means the last trick just closed and no
            // card of the next trick has been played.
            return dealPlays.Count >= 4 && dealPlays.Count % 4 == 0 &&
                   dealPlays[dealPlays.Count - 1].playedAt.AddSeconds(TrickShowSeconds) > now;
        }
        /// <summary>
        /// Returns the seat that must choose a contract, or -1 once a contract is chosen or the
        /// match is over.
        /// </summary>
        public int WaitingSelectorSeat(DateTime now)
        {
            int dealNumber = CurrentDealNumber(now);
            return dealNumber <= DealCount && SelectionOf(dealNumber) == null ? SelectorSeat(dealNumber) : -1;
        }
        /// <summary>
        /// Returns -1 when there is no contract yet, when the match is over, or when the deal is
        /// complete, because BuildPlayState yields -1 then.
        /// </summary>
        public int CurrentPlayerSeat(DateTime now)
        {
            int dealNumber = CurrentDealNumber(now);
            var selection = dealNumber > DealCount ? null : SelectionOf(dealNumber);
            return selection == null ? -1 : BuildPlayState(Deal(dealNumber).hands, SelectorSeat(dealNumber), selection, DealPlays(dealNumber)).currentPlayerSeat;
        }

        /// <summary>
        /// Index 6 is the trump contract and indices 0–5 are penalty contracts. Use counts cover
        /// every deal of the match so far, not only the current one.
        /// </summary>
        public bool[] AvailableContracts(int selectorSeat)
        {
            var available = new bool[7];
            int penaltyUses = selections.Count(item => item.selectorSeat == selectorSeat && item.contract != 6);
            int trumpUses = selections.Count(item => item.selectorSeat == selectorSeat && item.contract == 6);
            for (int contract = 0; contract < 6; contract++)
                available[contract] = penaltyUses < 3 && selections.Count(item => item.contract == contract) < 2;
            available[6] = trumpUses < 2;
            return available;
        }

        /// <summary>
        /// Counts left from five picks per seat, two of which may be trump. Remaining penalty picks
        /// equal turnsLeft minus kozLeft only while the seat has kept within those limits.
        /// </summary>
        public void SelectionsLeft(int seat, out int kozLeft, out int turnsLeft)
        {
            int turns = selections.Count(item => item.selectorSeat == seat);
            kozLeft = 2 - selections.Count(item => item.selectorSeat == seat && item.contract == 6);
            turnsLeft = 5 - turns;
        }

        /// <summary>
        /// Builds a snapshot of the current deal for a seat, with copies of lists so the caller
        /// cannot change match state. Unlike BuildState, the legal list here is not emptied while a
        /// finished trick is on display.
        /// </summary>
        public BotView ViewFor(int seat, DateTime now)
        {
            int dealNumber = CurrentDealNumber(now);
            if (dealNumber > DealCount) return null;
            var selection = SelectionOf(dealNumber);
            var dealPlays = DealPlays(dealNumber);
            var state = BuildPlayState(Deal(dealNumber).hands, SelectorSeat(dealNumber), selection, dealPlays);
            return new BotView
            {
                seat = seat, dealNumber = dealNumber, selection = selection,
                hand = state.hands[seat].ToList(),
                legal = state.currentPlayerSeat == seat ? state.legalCards.ToList() : new List<Card>(),
                trick = state.currentTrick.Select(play => play.Card).ToList(),
                played = dealPlays.Select(play => play.Card).ToList(),
                history = dealPlays.ToList(), firstLeader = SelectorSeat(dealNumber),
                completedTricks = dealPlays.Count / 4
            };
        }

        /// <summary>
        /// Checks, in order: match over, selector's turn, contract range, trump suit, an existing
        /// selection, then the per-seat and per-contract limits. It returns the first failing
        /// message, or null when the contract is recorded or the deal is redealt.
        /// </summary>
        public string SelectContract(int seat, int contract, int trumpSuit, DateTime now, out bool redealt)
        {
            redealt = false;
            int dealNumber = CurrentDealNumber(now);
            if (dealNumber > DealCount) return "King maçı tamamlandı.";
            int selectorSeat = SelectorSeat(dealNumber);
            if (seat != selectorSeat) return "Kontrat seçme sırası bu oyuncuda değil.";
            if (contract < 0 || contract > 6) return "Geçersiz kontrat.";
            if (contract == 6 && (trumpSuit < 0 || trumpSuit > 3)) return "Koz kontratı için renk seçilmelidir.";
            // Non-trump selections always store -1, so FindWinner and GetLegalCards only see a
            // trump suit under contract 6.
            if (contract != 6) trumpSuit = -1;
            if (SelectionOf(dealNumber) != null) return "Bu dağıtımın kontratı zaten seçildi.";
            int penaltyUses = selections.Count(item => item.selectorSeat == seat && item.contract != 6);
            int trumpUses = selections.Count(item => item.selectorSeat == seat && item.contract == 6);
            if (contract == 6 && trumpUses >= 2) return "Bu oyuncu iki koz hakkını kullandı.";
            if (contract != 6 && penaltyUses >= 3) return "Bu oyuncu üç ceza hakkını kullandı.";
            if (contract != 6 && selections.Count(item => item.contract == contract) >= 2)
                return "Bu ceza kontratı iki kez oynandı.";

            var hands = Deal(dealNumber).hands;
            // Contract 5 is blocked by a hand holding exactly one suit-2 card that is rank 13 or
            // 14. If the selector holds such a hand, the selector is refused while any other
            // contract is still open. Otherwise the deal is redealt.
            if (contract == 5)
            {
                if (HasSingletonHeartHonor(hands[selectorSeat]))
                {
                    bool[] available = AvailableContracts(selectorSeat);
                    if (Enumerable.Range(0, 7).Any(other => other != 5 && available[other]))
                        return "Elinizde tek kupa olarak as veya papaz varken Rıfkı seçemezsiniz.";
                    // No selection is recorded on a redeal, and SelectorSeat depends only on the
                    // deal number, so the same seat chooses again on the new hands.
                    Redeal(dealNumber, "RifkiSingletonHeartHonor", now);
                    redealt = true;
                    return null;
                }
                // Any other seat with such a singleton also forces a redeal instead of recording
                // the pick.
                for (int playerSeat = 0; playerSeat < SeatCount; playerSeat++)
                {
                    if (playerSeat == selectorSeat || !HasSingletonHeartHonor(hands[playerSeat]))
                        continue;
                    Redeal(dealNumber, "RifkiSingletonHeartHonor", now);
                    redealt = true;
                    return null;
                }
            }

            selections.Add(new Selection
            {
                dealNumber = dealNumber,
                selectorSeat = seat,
                contract = contract,
                trumpSuit = trumpSuit
            });
            return null;
        }

        /// <summary>
        /// Checks that a contract exists, that the deal is unfinished, that no finished trick is on
        /// display, the turn, ownership of the card and legality, then appends the play. It returns
        /// an error message or null.
        /// </summary>
        public string PlayCard(int seat, int suit, int rank, DateTime now, out bool redealt)
        {
            redealt = false;
            int dealNumber = CurrentDealNumber(now);
            var selection = dealNumber > DealCount ? null : SelectionOf(dealNumber);
            if (selection == null) return "Kart oynamadan önce kontrat seçilmelidir.";
            var dealPlays = DealPlays(dealNumber);
            if (IsDealComplete(selection, dealPlays)) return "Bu dağıtım tamamlandı; sonuç gösteriliyor.";
            var state = BuildPlayState(Deal(dealNumber).hands, SelectorSeat(dealNumber), selection, dealPlays);
            // Cards are refused during the TrickShowSeconds window after a trick closes, so every
            // client sees the finished trick before the next lead.
            if (dealPlays.Count >= 4 && dealPlays.Count % 4 == 0 &&
                dealPlays[dealPlays.Count - 1].playedAt.AddSeconds(TrickShowSeconds) > now)
                return "El sonucu gösteriliyor.";
            if (seat != state.currentPlayerSeat) return "Oyun sırası bu oyuncuda değil.";
            var card = new Card(suit, rank);
            if (!state.hands[seat].Contains(card)) return "Bu kart oyuncunun elinde değil.";
            if (!state.legalCards.Contains(card)) return "Bu kart King kurallarına göre oynanamaz.";
            var play = new Play
            {
                dealNumber = dealNumber,
                playOrder = dealPlays.Count,
                seat = seat,
                suit = suit,
                rank = rank,
                playedAt = now
            };
            dealPlays.Add(play);
            // Under contract 2 the deal ends once all four rank-12 cards are captured. If each
            // seat took exactly one, the plays and the selection are discarded and the hands are
            // reshuffled, so the same selector picks again.
            if (selection.contract == 2 && IsDealComplete(selection, dealPlays) &&
                CalculateTakenCounts(dealPlays, selection).All(count => count == 1))
            {
                playsByDeal.Remove(dealNumber);
                selections.Remove(selection);
                Redeal(dealNumber, "QueensSplitEqually", now);
                redealt = true;
            }
            return null;
        }

        /// <summary>
        /// True only when the hand has exactly one suit-2 card and that card is rank 13 or 14.
        /// </summary>
        private static bool HasSingletonHeartHonor(List<Card> hand)
            => hand.Count(card => card.suit == 2) == 1 && hand.Any(card => card.suit == 2 && (card.rank == 13 || card.rank == 14));
        /// <summary>
        /// Only cards from finished tricks count, so a partly played trick never ends a deal. For
        /// example, under contract 2, if the fourth rank-12 card falls in trick 6, the deal ends
        /// after 24 plays. Contracts 0, 4 and 6 run all 13 tricks.
        /// </summary>
        public static bool IsDealComplete(Selection contract, List<Play> dealPlays)
        {
            int tricks = dealPlays.Count / 4;
            var scoring = dealPlays.Take(tricks * 4);
            switch (contract.contract)
            {
                case 1: return scoring.Count(card => card.suit == 2) >= 13;
                case 2: return scoring.Count(card => card.rank == 12) >= 4;
                case 3: return scoring.Count(card => card.rank == 11 || card.rank == 13) >= 8;
                case 5: return scoring.Any(card => card.suit == 2 && card.rank == 13);
                default: return tricks >= 52 / 4;
            }
        }

        /// <summary>
        /// Returns the index within the trick, not a seat. If the trick holds any trump under
        /// contract 6, the highest trump wins; otherwise the highest card of the led suit wins.
        /// </summary>
        public static int FindWinner(List<Card> trick, Selection contract)
        {
            int leadSuit = trick[0].suit;
            if (contract != null && contract.contract == 6 && contract.trumpSuit >= 0 &&
                trick.Any(card => card.suit == contract.trumpSuit))
            {
                leadSuit = contract.trumpSuit;
            }
            int winner = 0;
            for (int index = 1; index < trick.Count; index++)
            {
                if (trick[index].suit != leadSuit) continue;
                // Index 0 may be off-suit when trump replaces the lead suit, so the first matching
                // card takes over. For example, with lead suit 0 rank 14 and trump suit 3, a
                // suit-3 rank-2 card at index 2 wins.
                if (trick[winner].suit != leadSuit || trick[index].rank > trick[winner].rank)
                    winner = index;
            }
            return winner;
        }

        /// <summary>
        /// Returns the subset of the hand that may be played. It never returns an empty list while
        /// the hand has cards, because each restriction falls back to a wider set when nothing
        /// matches.
        /// </summary>
        public static List<Card> GetLegalCards(List<Card> hand, List<Card> trick, int contract, int trumpSuit, bool heartsBroken)
        {
            if (trick.Count == 0)
            {
                // Under contracts 1 and 5, suit 2 cannot be led until a suit-2 card has appeared
                // in the deal, unless the hand holds nothing else.
                if ((contract == 1 || contract == 5) && !heartsBroken)
                {
                    var withoutHearts = hand.Where(card => card.suit != 2).ToList();
                    if (withoutHearts.Count > 0) return withoutHearts;
                }
                return hand.ToList();
            }

            int leadSuit = trick[0].suit;
            var follow = hand.Where(card => card.suit == leadSuit).ToList();
            if (follow.Count > 0)
            {
                // When trump is led, a follower must beat the highest trump already played if
                // able. Otherwise any trump is allowed.
                if (contract == 6 && leadSuit == trumpSuit)
                {
                    int highest = trick.Where(card => card.suit == trumpSuit).Max(card => card.rank);
                    var overcuts = follow.Where(card => card.rank > highest).ToList();
                    if (overcuts.Count > 0) return overcuts;
                }
                int highestLed = trick.Where(card => card.suit == leadSuit).Max(card => card.rank);
                // Under contract 2, a rank-12 card of the led suit must be played when a higher
                // card of that suit is already in the trick. For example, if rank 14 was led, a
                // held rank-12 card of that suit is the only legal choice.
                if (contract == 2)
                {
                    var nonBlockingQueens = follow.Where(card => card.rank == 12 && highestLed > 12).ToList();
                    if (nonBlockingQueens.Count > 0) return nonBlockingQueens;
                }
                if (contract == 3)
                {
                    // Under contract 3, a held rank 11 or 13 of the led suit is forced when a
                    // higher led card is already down. With rank 12 highest, only rank 11
                    // qualifies.
                    var nonBlockingJacksKings = follow.Where(card =>
                        (card.rank == 11 || card.rank == 13) && highestLed > card.rank).ToList();
                    if (nonBlockingJacksKings.Count > 0) return nonBlockingJacksKings;
                }
                return follow;
            }

            // A void player under contract 6 must play a trump if holding one. There is no
            // requirement to beat an earlier trump here.
            if (contract == 6)
            {
                var trumps = hand.Where(card => card.suit == trumpSuit).ToList();
                return trumps.Count > 0 ? trumps : hand.ToList();
            }

            // A void player under a penalty contract must discard a penalty card if holding one.
            // Under contract 5 that means the suit-2 rank-13 card if held, otherwise any suit-2
            // card. Contracts 0 and 4 allow any card.
            List<Card> targets;
            switch (contract)
            {
                case 1: targets = hand.Where(card => card.suit == 2).ToList(); break;
                case 2: targets = hand.Where(card => card.rank == 12).ToList(); break;
                case 3: targets = hand.Where(card => card.rank == 11 || card.rank == 13).ToList(); break;
                case 5: targets = hand.Any(card => card.suit == 2 && card.rank == 13) ? hand.Where(card => card.suit == 2 && card.rank == 13).ToList() : hand.Where(card => card.suit == 2).ToList(); break;
                default: targets = new List<Card>(); break;
            }
            return targets.Count > 0 ? targets : hand.ToList();
        }

        /// <summary>
        /// Rebuilds the live deal state from scratch: copies the dealt hands, removes every played
        /// card, and replays each finished trick so the winner leads the next one.
        /// </summary>
        private PlayState BuildPlayState(List<Card>[] originalHands, int leaderOfFirstTrick, Selection contract, List<Play> dealPlays)
        {
            var state = new PlayState
            {
                hands = originalHands.Select(hand => hand.ToList()).ToArray()
            };
            foreach (var play in dealPlays) state.hands[play.seat].Remove(play.Card);
            int leader = leaderOfFirstTrick;
            int tricks = dealPlays.Count / 4;
            for (int trickIndex = 0; trickIndex < tricks; trickIndex++)
            {
                var trickPlays = dealPlays.Skip(trickIndex * 4).Take(4).ToList();
                int winnerIndex = FindWinner(trickPlays.Select(play => play.Card).ToList(), contract);
                leader = trickPlays[winnerIndex].seat;
            }

            state.currentTrick = dealPlays.Skip(tricks * 4).ToList();
            state.completedTrick = new List<Play>();
            // Fills the finished-trick fields only while no card of the next trick has been
            // played. They stay filled after the show time passes, and callers compare that time
            // with `now`.
            if (state.currentTrick.Count == 0 && dealPlays.Count >= 4)
            {
                state.completedTrick = dealPlays.Skip(dealPlays.Count - 4).Take(4).ToList();
                state.completedTrickWinnerSeat = state.completedTrick[FindWinner(state.completedTrick.Select(play => play.Card).ToList(), contract)].seat;
                state.showCompletedTrickUntil = state.completedTrick[3].playedAt.AddSeconds(TrickShowSeconds);
            }
            bool roundComplete = contract != null && IsDealComplete(contract, dealPlays);
            // For example, with leader seat 3 and two cards already in the current trick, the turn
            // passes to seat (3 + 2) % 4 = 1.
            state.currentPlayerSeat = roundComplete || contract == null ? -1 : (leader + state.currentTrick.Count) % SeatCount;
            // Any suit-2 card in the deal counts, but when leading the current trick is empty, so
            // only earlier tricks matter.
            bool heartsBroken = dealPlays.Any(play => play.suit == 2);
            state.legalCards = state.currentPlayerSeat < 0 ? new List<Card>() :
                GetLegalCards(state.hands[state.currentPlayerSeat], state.currentTrick.Select(play => play.Card).ToList(),
                    contract.contract, contract.trumpSuit, heartsBroken);
            return state;
        }
        /// <summary>
        /// Adds each finished trick's value to the seat that won it. Under contract 3, a trick
        /// holding both a rank-11 and a rank-13 card gives its winner -120; under contract 6, every
        /// trick is worth +50.
        /// </summary>
        public static int[] CalculateScores(List<Play> dealPlays, Selection contract)
        {
            var scores = new int[SeatCount];
            if (contract == null) return scores;
            int tricks = dealPlays.Count / 4;
            for (int trickIndex = 0; trickIndex < tricks; trickIndex++)
            {
                var trickPlays = dealPlays.Skip(trickIndex * 4).Take(4).ToList();
                var cards = trickPlays.Select(play => play.Card).ToList();
                int winner = trickPlays[FindWinner(cards, contract)].seat;
                int score;
                switch (contract.contract)
                {
                    case 0: score = -50; break;
                    case 1: score = -30 * cards.Count(card => card.suit == 2); break;
                    case 2: score = -100 * cards.Count(card => card.rank == 12); break;
                    case 3: score = -60 * cards.Count(card => card.rank == 11 || card.rank == 13); break;
                    // trickIndex is zero-based, so only tricks 12 and 13 score under contract 4.
                    case 4: score = trickIndex + 1 >= 12 ? -180 : 0; break;
                    case 5: score = cards.Any(card => card.suit == 2 && card.rank == 13) ? -320 : 0; break;
                    case 6: score = 50; break;
                    default: score = 0; break;
                }
                scores[winner] += score;
            }
            return scores;
        }

        /// <summary>
        /// Mirrors CalculateScores but counts captured items instead of points. PlayCard relies on
        /// this for contract 2, where a result of [1,1,1,1] means an even split.
        /// </summary>
        public static int[] CalculateTakenCounts(List<Play> dealPlays, Selection contract)
        {
            var counts = new int[SeatCount];
            if (contract == null) return counts;
            int tricks = dealPlays.Count / 4;
            for (int trickIndex = 0; trickIndex < tricks; trickIndex++)
            {
                var trickPlays = dealPlays.Skip(trickIndex * 4).Take(4).ToList();
                int winner = trickPlays[FindWinner(trickPlays.Select(play => play.Card).ToList(), contract)].seat;
                switch (contract.contract)
                {
                    case 0: counts[winner]++; break;
                    case 1: counts[winner] += trickPlays.Count(card => card.suit == 2); break;
                    case 2: counts[winner] += trickPlays.Count(card => card.rank == 12); break;
                    case 3: counts[winner] += trickPlays.Count(card => card.rank == 11 || card.rank == 13); break;
                    case 4: counts[winner] += trickIndex >= 11 ? 1 : 0; break;
                    case 5: counts[winner] += trickPlays.Any(card => card.suit == 2 && card.rank == 13) ? 1 : 0; break;
                    case 6: counts[winner]++; break;
                }
            }
            return counts;
        }

        /// <summary>
        /// Includes the current deal's finished tricks even before the deal ends, because each
        /// contract's plays are scored as they stand.
        /// </summary>
        public int[] TotalScores()
        {
            var scores = new int[SeatCount];
            foreach (var contract in selections)
            {
                int[] dealScores = CalculateScores(DealPlays(contract.dealNumber), contract);
                for (int seat = 0; seat < SeatCount; seat++) scores[seat] += dealScores[seat];
            }
            return scores;
        }
        /// <summary>
        /// Lists captured cards per winner. For contracts 0 and 6, and for the last two tricks
        /// under contract 4, the trick's first play stands as one entry per trick.
        /// </summary>
        private KingCapturedPenaltyDto[] CapturedPenalties(List<Play> dealPlays, Selection contract)
        {
            var penalties = new List<KingCapturedPenaltyDto>();
            if (contract == null) return penalties.ToArray();
            int tricks = dealPlays.Count / 4;
            for (int trickIndex = 0; trickIndex < tricks; trickIndex++)
            {
                var trickPlays = dealPlays.Skip(trickIndex * 4).Take(4).ToList();
                int winner = trickPlays[FindWinner(trickPlays.Select(play => play.Card).ToList(), contract)].seat;
                IEnumerable<Play> scoring;
                switch (contract.contract)
                {
                    case 0: scoring = trickPlays.Take(1); break;
                    case 1: scoring = trickPlays.Where(card => card.suit == 2); break;
                    case 2: scoring = trickPlays.Where(card => card.rank == 12); break;
                    case 3: scoring = trickPlays.Where(card => card.rank == 11 || card.rank == 13); break;
                    case 4: scoring = trickIndex >= 11 ? trickPlays.Take(1) : Enumerable.Empty<Play>(); break;
                    case 5: scoring = trickPlays.Where(card => card.suit == 2 && card.rank == 13); break;
                    case 6: scoring = trickPlays.Take(1); break; // Koz
                    default: scoring = Enumerable.Empty<Play>(); break;
                }
                foreach (var card in scoring)
                    penalties.Add(new KingCapturedPenaltyDto { seatIndex = winner, suit = card.suit, rank = card.rank });
            }
            return penalties.ToArray();
        }
        /// <summary>
        /// Round-trip ISO 8601 text with invariant culture, so timestamps parse back the same on
        /// any machine.
        /// </summary>
        private static string Stamp(DateTime time) => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        private OnlineMatchParticipantDto[] Participants()
        {
            var players = new OnlineMatchParticipantDto[SeatCount];
            for (int seat = 0; seat < SeatCount; seat++) players[seat] = new OnlineMatchParticipantDto
            {
                playerId = SeatId(seat), displayName = names[seat], seatIndex = seat
            };
            return players;
        }

        /// <summary>
        /// One entry per chosen contract, ordered by deal number, including the current deal with
        /// its partial scores.
        /// </summary>
        private KingDealHistoryDto[] DealHistory()
        {
            return selections.OrderBy(selection => selection.dealNumber).Select(selection =>
            {
                var plays = DealPlays(selection.dealNumber);
                return new KingDealHistoryDto
                {
                    dealNumber = selection.dealNumber,
                    selectorSeat = selection.selectorSeat,
                    contract = selection.contract,
                    trumpSuit = selection.trumpSuit,
                    isComplete = IsDealComplete(selection, plays),
                    scores = CalculateScores(plays, selection)
                };
            }).ToArray();
        }
        private static KingTableCardDto[] Table(List<Play> cards) => cards.Select(play => new KingTableCardDto
        {
            seatIndex = play.seat, suit = play.suit, rank = play.rank
        }).ToArray();

        /// <summary>
        /// Builds the full view for one seat. A finished match returns only totals and the result;
        /// otherwise the current deal's selection, trick, timers, scores and that seat's sorted
        /// hand are filled in.
        /// </summary>
        public KingInitialStateDto BuildState(int viewSeat, DateTime now)
        {
            var state = new KingInitialStateDto
            {
                matchId = "yerel",
                playerSeat = viewSeat,
                firstPlayerSeat = firstPlayerSeat,
                participants = Participants(),
                disconnectedPlayers = new KingAbsentPlayerDto[0],
                exitedPlayers = new KingAbsentPlayerDto[0], endVoterPlayerIds = new string[0],
                rematchYesPlayerIds = new string[0], rematchNoPlayerIds = new string[0],
                rematchMatchId = "", redealReason = "", dealHistory = DealHistory(), scores = TotalScores(),
                winnerSeat = -1, completedTrickWinnerSeat = -1
            };
            if (IsMatchComplete(now))
            {
                int best = state.scores.Max();
                // The winner is the single seat with the highest total. For example, totals [-300,
                // 150, 150, -50] give two seats on 150, so the result is a draw with winnerSeat
                // -1.
                var winners = Enumerable.Range(0, SeatCount).Where(seat => state.scores[seat] == best).ToArray();
                state.dealNumber = DealCount; state.isComplete = true;
                state.winnerSeat = winners.Length == 1 ? winners[0] : -1;
                state.isDraw = winners.Length != 1;
                state.hand = new KingCardDto[0]; state.legalCards = new KingCardDto[0];
                return state;
            }
            // IsMatchComplete is already false here, so this is at most DealCount and Deal is not
            // asked for a nonexistent deal.
            int dealNumber = CurrentDealNumber(now);
            var deal = Deal(dealNumber);
            var selection = SelectionOf(dealNumber);
            var dealPlays = DealPlays(dealNumber);
            int selectorSeat = SelectorSeat(dealNumber);
            var playState = BuildPlayState(deal.hands, selectorSeat, selection, dealPlays);
            // The same window in which CurrentDealNumber keeps a completed deal current.
            bool isDealSummary = selection != null && IsDealComplete(selection, dealPlays) && dealPlays.Count > 0 &&
                                 dealPlays[dealPlays.Count - 1].playedAt.AddSeconds(DealSummarySeconds) > now;
            state.dealNumber = dealNumber; state.selectorSeat = selectorSeat;
            state.availableContracts = AvailableContracts(selectorSeat);
            state.redealCount = deal.redealCount;
            state.redealReason = deal.redealReason ?? "";
            state.redealNoticeUntil = deal.redealCount > 0 ? Stamp(deal.redealtAt.AddSeconds(RedealNoticeSeconds)) : "";
            state.hasContractSelection = selection != null;
            state.contractSelection = selection == null ? null : new KingContractSelectionDto
            {
                contract = selection.contract, trumpSuit = selection.trumpSuit,
                selectorPlayerId = SeatId(selection.selectorSeat)
            };
            state.currentPlayerSeat = playState.currentPlayerSeat;
            state.currentTrick = Table(playState.currentTrick);
            state.completedTrick = Table(playState.completedTrick);
            state.completedTrickWinnerSeat = playState.completedTrickWinnerSeat;
            state.showCompletedTrickUntil = playState.showCompletedTrickUntil.HasValue ? Stamp(playState.showCompletedTrickUntil.Value) : "";
            state.capturedPenalties = CapturedPenalties(dealPlays, selection);
            state.isDealSummary = isDealSummary;
            state.dealSummaryUntil = isDealSummary ? Stamp(dealPlays[dealPlays.Count - 1].playedAt.AddSeconds(DealSummarySeconds)) : "";
            state.dealScores = CalculateScores(dealPlays, selection);
            state.dealTakenCounts = CalculateTakenCounts(dealPlays, selection);
            // Legal cards are withheld from the current player while the finished trick is
            // displayed, matching the refusal in PlayCard.
            bool showingTrick = playState.showCompletedTrickUntil.HasValue && playState.showCompletedTrickUntil.Value > now;
            state.legalCards = viewSeat == playState.currentPlayerSeat && !showingTrick ? playState.legalCards.Select(card => new KingCardDto
            {
                suit = card.suit, rank = card.rank
            }).ToArray() : new KingCardDto[0];
            // Cards are sorted by suit ascending, then rank descending within a suit.
            state.hand = playState.hands[viewSeat].OrderBy(card => card.suit).ThenByDescending(card => card.rank)
                .Select(card => new KingCardDto { suit = card.suit, rank = card.rank }).ToArray();
            return state;
        }

        /// <summary>
        /// Compared by suit and rank, so List Contains and Remove match equal cards regardless of
        /// which instance was stored.
        /// </summary>
        public struct Card : IEquatable<Card>
        {
            public int suit; public int rank;
            public Card(int suit, int rank) { this.suit = suit; this.rank = rank; }
            public bool Equals(Card other) => suit == other.suit && rank == other.rank;
            public override bool Equals(object obj) => obj is Card card && Equals(card);
            /// <summary>
            /// Ranks run 2–14, below 16, so every card of the deck gets a distinct hash.
            /// </summary>
            public override int GetHashCode() => suit * 16 + rank;
        }
        public sealed class Selection
        {
            /// <summary>
            /// trumpSuit stays -1 unless contract is 6.
            /// </summary>
            public int dealNumber; public int selectorSeat; public int contract; public int trumpSuit = -1;
        }
        public sealed class Play
        {
            public int dealNumber; public int playOrder; public int seat; public int suit; public int rank; public DateTime playedAt;
            /// <summary>
            /// Creates a new Card value each time it is read.
            /// </summary>
            public Card Card => new Card(suit, rank);
        }
        private sealed class DealInfo
        {
            /// <summary>
            /// redealtAt is meaningful only when redealCount is above zero.
            /// </summary>
            public List<Card>[] hands; public int redealCount; public DateTime redealtAt; public string redealReason = "";
        }
        /// <summary>
        /// Copied lists of the current deal for a seat. legal is empty unless it is this seat's
        /// turn, and completedTricks counts full groups of four plays.
        /// </summary>
        public sealed class BotView
        {
            public int seat; public int dealNumber; public int completedTricks;
            public Selection selection;
            public List<Card> hand; public List<Card> legal; public List<Card> trick;
            public List<Card> played;
            public List<Play> history;
            public int firstLeader;
        }
        /// <summary>
        /// Output of BuildPlayState. -1 in the seat fields means no winner or nobody to play, and a
        /// null show time means no trick has been finished yet.
        /// </summary>
        private sealed class PlayState
        {
            public List<Card>[] hands; public List<Play> currentTrick; public List<Play> completedTrick;
            public int completedTrickWinnerSeat = -1; public DateTime? showCompletedTrickUntil;
            public int currentPlayerSeat = -1; public List<Card> legalCards;
        }
    }
}
