/*
 * Drives the computer-controlled seats of a KingLocalMatch and provides a bitboard simulator of
 * one deal. KingBotDriver.Tick is polled with the current time. On the first poll for a new
 * decision point it schedules a delayed action and starts a background KingBrain search. On a
 * later poll it applies the result, falling back to KingBot or to the first legal option when the
 * search failed or the match rejects the move. KingSim keeps each hand as a 52-bit mask indexed
 * suit * 13 + rank - 2, enforces contract-specific legality, scores finished tricks and offers a
 * rule-based Policy for choosing cards.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace BradaRo.King
{
    public sealed class KingBotDriver
    {
        /// <summary>
        /// When true, seat 0 is played by the bot too; otherwise Tick leaves seat 0 alone.
        /// </summary>
        public static bool AutoPlayHuman = false;
        public static int Worlds = 200;
        /// <summary>
        /// Read inside the background task, so a change applies to searches that have not yet
        /// started.
        /// </summary>
        public static int ContractWorlds = 120;
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Identifies the decision point being worked on; empty means none, so the next Tick starts
        /// a fresh one.
        /// </summary>
        private string waitingKey = "";
        private DateTime actAt;
        /// <summary>
        /// Search for the current key; set back to null once its result is consumed.
        /// </summary>
        private System.Threading.Tasks.Task<Decision> thinking;
        private struct Decision
        {
            public int contract;
            public int trump;
            public KingLocalMatch.Card card;
        }

        /// <summary>
        /// Must be called repeatedly: the first call for a decision point only starts work, and a
        /// later call once actAt has passed and the task has finished performs the move.
        /// </summary>
        public void Tick(KingLocalMatch match, DateTime now, double speed)
        {
            // Clearing the key here forces a fresh delay and search once play resumes.
            if (match.IsMatchComplete(now) || match.IsShowingSomething(now)) { waitingKey = ""; return; }
            int selector = match.WaitingSelectorSeat(now);
            int seat = selector >= 0 ? selector : match.CurrentPlayerSeat(now);
            if (seat < 0 || (seat == 0 && !AutoPlayHuman)) { waitingKey = ""; return; }
            var view = match.ViewFor(seat, now);
            if (view == null) return;
            // Example: deal 3, seat 2, five cards played, card play gives "3:2:5:o". Any new card
            // or a switch to contract selection changes the key and restarts the wait.
            string key = view.dealNumber + ":" + seat + ":" + view.played.Count + ":" + (selector >= 0 ? "k" : "o");
            if (key != waitingKey)
            {
                waitingKey = key;
                // Example: choosing a contract at speed 2 waits 1.8 / 2 = 0.9 s. Speeds below 1
                // are clamped, so delays are never stretched.
                double baseDelay = selector >= 0 ? 1.8 : (0.75 + random.NextDouble() * 0.55);
                actAt = now.AddSeconds(baseDelay / Math.Max(1.0, speed));
                bool choosing = selector >= 0;
                bool[] options = choosing ? match.AvailableContracts(seat) : null;
                int seed = random.Next();
                int worlds = Worlds;
                int kozLeft, turnsLeft;
                match.SelectionsLeft(seat, out kozLeft, out turnsLeft);
                // The task captures only locals and builds its own KingBrain from a seed, so the
                // shared random is not touched off the calling thread.
                thinking = System.Threading.Tasks.Task.Run(() =>
                {
                    var brain = new KingBrain(seed);
                    Decision d = new Decision();
                    if (choosing) brain.ChooseContract(view.hand, options, ContractWorlds, kozLeft, turnsLeft, out d.contract, out d.trump);
                    else if (view.legal.Count > 0) d.card = brain.ChooseCard(view, worlds);
                    return d;
                });
                return;
            }
            if (now < actAt || (thinking != null && !thinking.IsCompleted)) return;
            // A faulted or cancelled task yields an empty Decision, and the rule-based KingBot
            // picks instead.
            bool ok = thinking != null && thinking.Status == System.Threading.Tasks.TaskStatus.RanToCompletion;
            Decision p = ok ? thinking.Result : new Decision();
            thinking = null;
            waitingKey = "";
            if (selector >= 0)
            {
                int contract = p.contract, trump = p.trump;
                if (!ok) KingBot.ChooseContract(view.hand, match.AvailableContracts(seat), out contract, out trump);
                // A non-null result from SelectContract is treated as a rejection.
                if (match.SelectContract(seat, contract, trump, now, out _) != null) FallbackContract(match, seat, now);
            }
            else
            {
                if (view.legal.Count == 0) return;
                var c = ok ? p.card : KingBot.ChooseCard(view);
                // If the chosen card is refused, the first legal card is played instead.
                if (match.PlayCard(seat, c.suit, c.rank, now, out _) != null)
                {
                    var first = view.legal[0];
                    match.PlayCard(seat, first.suit, first.rank, now, out _);
                }
            }
        }

        /// <summary>
        /// Tries contracts from 6 down to 0 and stops at the first one the match accepts; only
        /// contract 6 is given trump 0, the others -1.
        /// </summary>
        private static void FallbackContract(KingLocalMatch match, int seat, DateTime now)
        {
            var options = match.AvailableContracts(seat);
            for (int c = 6; c >= 0; c--)
                if (options[c] && match.SelectContract(seat, c, c == 6 ? 0 : -1, now, out _) == null) return;
        }
    }

    public sealed class KingSim
    {
        /// <summary>
        /// Card indices: suit 2 * 13 + rank index 11 = 37 and + 12 = 38.
        /// </summary>
        public const int KingOfHearts = 37, AceOfHearts = 38;
        /// <summary>
        /// The low 52 bits, one per card.
        /// </summary>
        public const ulong All = 0x000FFFFFFFFFFFFFUL;
        /// <summary>
        /// Rank index 10 in each suit, with suits 13 bits apart.
        /// </summary>
        public const ulong Queens = (1UL << 10) | (1UL << 23) | (1UL << 36) | (1UL << 49);
        public const ulong Jacks = (1UL << 9) | (1UL << 22) | (1UL << 35) | (1UL << 48);
        public const ulong Kings = (1UL << 11) | (1UL << 24) | (1UL << 37) | (1UL << 50);
        public const ulong Men = Jacks | Kings;

        public readonly ulong[] hand = new ulong[4];
        public readonly int[] score = new int[4];
        /// <summary>
        /// Cards of the current trick in play order; trick[0] decides the led suit.
        /// </summary>
        public readonly int[] trick = new int[4];
        public int contract, trump, tricksDone, leader, trickCount, cardsLeft, penaltiesLeft;
        public bool heartsBroken;
        public static readonly ulong[] Suit = { 8191UL, 8191UL << 13, 8191UL << 26, 8191UL << 39 };

        /// <summary>
        /// Example: suit 2 with rank 13 gives 26 + 11 = 37, KingOfHearts; ToCard reverses it.
        /// </summary>
        public static int Index(KingLocalMatch.Card card) { return card.suit * 13 + card.rank - 2; }
        public static KingLocalMatch.Card ToCard(int index) { return new KingLocalMatch.Card(index / 13, index % 13 + 2); }
        /// <summary>
        /// Takes the 0-based rank index 0..12, unlike Index, which takes ranks 2..14.
        /// </summary>
        public static ulong Bit(int suit, int rank) { return 1UL << suit * 13 + rank; }
        public static int Count(ulong value) { int n = 0; while (value != 0) { value &= value - 1; n++; } return n; }
        /// <summary>
        /// Binary search for the highest set bit; returns 0 for an empty mask, the same as for bit
        /// 0.
        /// </summary>
        public static int High(ulong value) { int s = 0; if (value >= 1UL << 32) { value >>= 32; s += 32; } if (value >= 1UL << 16) { value >>= 16; s += 16; } if (value >= 1UL << 8) { value >>= 8; s += 8; } if (value >= 1UL << 4) { value >>= 4; s += 4; } if (value >= 1UL << 2) { value >>= 2; s += 2; } if (value >= 2) s++; return s; }
        /// <summary>
        /// Isolates the lowest set bit with value &amp; -value, then finds its position.
        /// </summary>
        public static int Low(ulong value) { return High(value & (~value + 1UL)); }
        /// <summary>
        /// Cards of the suit strictly above the rank index. Example: Above(1, 7) keeps bits 21..25,
        /// rank indices 8..12 of suit 1.
        /// </summary>
        private static ulong Above(int suit, int rank) { return Suit[suit] & ~((((1UL << ((suit * 13 + rank) + 1)) - 1UL))); }

        /// <summary>
        /// Overwrites every field in place, so one instance can be reused per sampled world without
        /// new arrays.
        /// </summary>
        public void CopyFrom(KingSim other)
        {
            hand[0] = other.hand[0]; hand[1] = other.hand[1]; hand[2] = other.hand[2]; hand[3] = other.hand[3];
            score[0] = other.score[0]; score[1] = other.score[1]; score[2] = other.score[2]; score[3] = other.score[3];
            trick[0] = other.trick[0]; trick[1] = other.trick[1]; trick[2] = other.trick[2]; trick[3] = other.trick[3];
            contract = other.contract; trump = other.trump; tricksDone = other.tricksDone; leader = other.leader; trickCount = other.trickCount;
            cardsLeft = other.cardsLeft; penaltiesLeft = other.penaltiesLeft; heartsBroken = other.heartsBroken;
        }

        /// <summary>
        /// Seat to play: the leader advanced by the cards already in the trick, modulo 4.
        /// </summary>
        public int Current { get { return (leader + trickCount) & 3; } }
        /// <summary>
        /// The penalty contracts 1, 2, 3 and 5 end early once every penalty card has been taken.
        /// </summary>
        public bool Done { get { return tricksDone >= 13 || cardsLeft == 0 || (penaltiesLeft <= 0 && (contract == 1 || contract == 2 || contract == 3 || contract == 5)); } }

        /// <summary>
        /// How many penalty cards each contract has; 99 marks contracts that never end early.
        /// </summary>
        public static int PenaltyCards(int contract)
        {
            switch (contract) { case 5: return 1; case 3: return 8; case 2: return 4; case 1: return 13; default: return 99; }
        }

        public static int PenaltiesIn(int contract, int card)
        {
            int suit = card / 13, rank = card % 13;
            switch (contract)
            {
                case 1: return suit == 2 ? 1 : 0;
                case 2: return rank == 10 ? 1 : 0;
                case 3: return rank == 9 || rank == 11 ? 1 : 0;
                case 5: return card == KingOfHearts ? 1 : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Returns the legal subset of the seat's hand, narrowing to a forced set and falling back
        /// to the whole hand when that set is empty.
        /// </summary>
        public ulong Legal(int seat)
        {
            ulong mine = hand[seat];
            if (trickCount == 0)
            {
                // In contracts 1 and 5 hearts cannot be led until one has been played, unless only
                // hearts remain.
                if ((contract == 1 || contract == 5) && !heartsBroken) { ulong safe = mine & ~Suit[2]; if (safe != 0) return safe; }
                return mine;
            }
            int led = trick[0] / 13;
            ulong follow = mine & Suit[led];
            if (follow != 0)
            {
                int high = -1;
                for (int i = 0; i < trickCount; i++) if (trick[i] / 13 == led && trick[i] % 13 > high) high = trick[i] % 13;
                // In contract 6 a trump lead must be overtaken when possible; high is always at
                // least 0 because trick[0] is of the led suit.
                if (contract == 6 && led == trump) { ulong up = follow & Above(led, high); if (up != 0) return up; }
                // A held penalty card must be played under a higher card already played in the led suit.
                if (contract == 2 && high > 10 && (follow & Bit(led, 10)) != 0) return Bit(led, 10);
                // A held jack is forced once a higher card is down, a held king once an ace is
                // down.
                if (contract == 3)
                {
                    ulong m = 0UL;
                    if (high > 9) m |= follow & Bit(led, 9);
                    if (high > 11) m |= follow & Bit(led, 11);
                    if (m != 0) return m;
                }
                return follow;
            }
            // Void in contract 6: a trump must be played if held.
            if (contract == 6)
            {
                ulong up = mine & Suit[trump];
                return up != 0 ? up : mine;
            }
            ulong required;
            switch (contract)
            {
                case 1: required = mine & Suit[2]; break;
                case 2: required = mine & Queens; break;
                case 3: required = mine & Men; break;
                // Without the led suit, the King of Hearts must be discarded if held, otherwise a Heart.
                case 5: required = (mine & Bit(2, 11)) != 0 ? Bit(2, 11) : mine & Suit[2]; break;
                default: required = 0UL; break;
            }
            return required != 0 ? required : mine;
        }

        /// <summary>
        /// In contract 6 any trump played makes trump the winning suit. Example: trump 3, cards 5,
        /// 40, 12 gives led suit 3, and index 1 wins.
        /// </summary>
        private int WinningIndex(int count)
        {
            int led = trick[0] / 13;
            if (contract == 6) for (int i = 0; i < count; i++) if (trick[i] / 13 == trump) led = trump;
            int best = 0, rank = -1;
            for (int i = 0; i < count; i++)
                if (trick[i] / 13 == led && trick[i] % 13 > rank) { rank = trick[i] % 13; best = i; }
            return best;
        }

        /// <summary>
        /// Plays for Current, so calls must follow seat order; the fourth card scores the trick and
        /// makes the winner the next leader.
        /// </summary>
        public void Play(int card)
        {
            int seat = (leader + trickCount) & 3;
            hand[seat] &= ~(1UL << card);
            cardsLeft--; trick[trickCount++] = card;
            if (card / 13 == 2) heartsBroken = true;
            if (trickCount < 4) return;
            int winner = (leader + WinningIndex(4)) & 3;
            switch (contract)
            {
                case 0: score[winner] -= 50; break;
                // Only the twelfth and thirteenth tricks cost points in contract 4.
                case 4: if (tricksDone >= 11) score[winner] -= 180; break;
                case 6: score[winner] += 50; break;
                default:
                    int take = PenaltiesIn(contract, trick[0]) + PenaltiesIn(contract, trick[1]) + PenaltiesIn(contract, trick[2]) + PenaltiesIn(contract, trick[3]);
                    // Example, contract 3: a trick holding one jack and one king takes 2 * 60 =
                    // 120 from the winner and lowers penaltiesLeft by 2.
                    if (take > 0) { score[winner] -= take * (contract == 1 ? 30 : contract == 2 ? 100 : contract == 3 ? 60 : 320); penaltiesLeft -= take; }
                    break;
            }
            tricksDone++; leader = winner; trickCount = 0;
        }

        private bool IsPenalty(int card) { return PenaltiesIn(contract, card) > 0; }
        /// <summary>
        /// Uses trick[trickCount] as a scratch slot without advancing trickCount, so the trick
        /// state is unchanged for Play.
        /// </summary>
        private bool WouldWin(int card) { trick[trickCount] = card; return WinningIndex(trickCount + 1) == trickCount; }

        /// <summary>
        /// Compares by rank only; on equal ranks the lowest suit wins because bits are scanned from
        /// low to high. Returns -1 when empty.
        /// </summary>
        private static int HighestRank(ulong cards)
        {
            int h = -1, rank = -1;
            while (cards != 0)
            {
                int i = Low(cards);
                cards &= cards - 1;
                if (i % 13 > rank) { rank = i % 13; h = i; }
            }
            return h;
        }

        private static int LowestRank(ulong cards)
        {
            int h = -1, rank = 99;
            while (cards != 0)
            {
                int i = Low(cards);
                cards &= cards - 1;
                if (i % 13 < rank) { rank = i % 13; h = i; }
            }
            return h;
        }

        private ulong Others(int seat) { return (hand[0] | hand[1] | hand[2] | hand[3]) & ~hand[seat]; }

        /// <summary>
        /// An empty or single-card mask returns its lowest bit directly.
        /// </summary>
        public int Policy(int seat, ulong legal)
        {
            if ((legal & (legal - 1)) == 0) return Low(legal);
            if (contract == 6)
            {
                return trickCount == 0 ? LeadTrump(seat, legal) : FollowTrump(seat, legal);
            }
            return trickCount == 0 ? LeadPenalty(seat, legal) : FollowPenalty(seat, legal);
        }

        private int LeadPenalty(int seat, ulong legal)
        {
            // In contract 4, during the first eight tricks, the highest-ranked legal card with
            // rank index 8..12 is led.
            if (contract == 4 && tricksDone < 8)
            {
                ulong forced = 0UL;
                for (int suit = 0; suit < 4; suit++) forced |= legal & Above(suit, 7);
                if (forced != 0) return HighestRank(forced);
            }
            ulong others = Others(seat);
            int best = -1; double bestValue = double.PositiveInfinity;
            while (legal != 0)
            {
                int card = Low(legal); legal &= legal - 1;
                int suit = card / 13, rank = card % 13;
                ulong suitSpace = others & Suit[suit];
                int haveSuit = Count(suitSpace), higher = Count(suitSpace & Above(suit, rank));
                int safe = haveSuit - higher;
                // Lowest value is led. A suit nobody else holds scores 60. Otherwise each lower
                // outstanding card adds 4 and each higher one subtracts 0.3. Example: a 5 (index
                // 3) against outstanding indices 0, 1 and 10 gives 2 * 4 - 0.3 + 0.5 = 8.2.
                double value = haveSuit == 0 ? 60.0 : safe * 4.0 - higher * 0.3;
                value += (rank + 2) * 0.1;
                if (IsPenalty(card)) value += 25;
                if (contract == 5 && card == AceOfHearts) value += 30;
                // Leading above an outstanding penalty card of the same suit is discouraged.
                if (contract == 2 && rank > 10 && (suitSpace & Bit(suit, 10)) != 0) value += 12;
                if (contract == 3 && rank == 12 && (suitSpace & (Bit(suit, 9) | Bit(suit, 11))) != 0) value += 12;
                if (value < bestValue) { bestValue = value; best = card; }
            }
            return best;
        }

        private int FollowPenalty(int seat, ulong legal)
        {
            int led = trick[0] / 13;
            // Off-suit cards are legal only when void, so this branch chooses a discard.
            if ((legal & ~Suit[led]) != 0)
            {
                ulong forcedPenalty = legal; bool allForced = true;
                while (forcedPenalty != 0) { int c = Low(forcedPenalty); forcedPenalty &= forcedPenalty - 1; if (!IsPenalty(c)) allForced = false; }
                if (allForced) return HighestRank(legal);
                int best = -1; double bestValue = double.NegativeInfinity;
                ulong tmp = legal; while (tmp != 0)
                {
                    int card = Low(tmp); tmp &= tmp - 1; int suit = card / 13;
                    int count = Count(hand[seat] & Suit[suit]);
                    // Favours high cards from short suits. Example: a lone 9 scores 9 + 3 * 1.5 =
                    // 13.5, an ace from four cards 14.
                    double value = (card % 13 + 2) + (4 - Math.Min(4, count)) * 1.5 + (contract == 5 && suit == 2 ? 3 : 0);
                    if (value > bestValue) { bestValue = value; best = card; }
                }
                return best;
            }

            bool last = trickCount == 3;
            // When following suit all legal cards share one suit, so High and Low order them by
            // rank. cheap holds winners without penalty, dirty holds losers with penalty.
            ulong win = 0UL, lose = 0UL, cheap = 0UL, dirty = 0UL;
            for (ulong tmp = legal; tmp != 0; tmp &= tmp - 1)
            {
                int card = Low(tmp);
                if (WouldWin(card)) { win |= 1UL << card; if (!IsPenalty(card)) cheap |= 1UL << card; }
                else { lose |= 1UL << card; if (IsPenalty(card)) dirty |= 1UL << card; }
            }
            bool duck;
            if (contract == 0) duck = true;
            else if (contract == 4) duck = tricksDone >= 9;
            else { duck = !last; for (int i = 0; i < trickCount; i++) if (IsPenalty(trick[i])) duck = true; }
            if (cheap != 0 && !duck) return High(cheap);
            // Losing is preferred, dumping a penalty card if one can lose.
            if (lose != 0) return High(dirty != 0 ? dirty : lose);
            ulong safe = cheap != 0 ? cheap : win;
            // Forced to win: the last player wins high, others as low as possible.
            return last ? High(safe) : Low(safe);
        }

        private int LeadTrump(int seat, ulong legal)
        {
            ulong others = Others(seat), ownTrump = hand[seat] & Suit[trump], otherTrump = others & Suit[trump];
            // With the top trump and at least two trumps, trumps are drawn while opponents still
            // hold some.
            if (ownTrump != 0 && otherTrump != 0 && High(ownTrump) > High(otherTrump) && Count(ownTrump) >= 2)
                return High(ownTrump);

            // Cash a side card that beats every outstanding card of its suit.
            int short_ = -1, shortCount = -1;
            ulong side = legal & ~Suit[trump];
            for (ulong tmp = side; tmp != 0; )
            {
                int card = Low(tmp); tmp &= tmp - 1;
                ulong opponent = others & Suit[card / 13];
                // On ties the later suit is chosen because of >=, favouring suits where opponents
                // hold more cards.
                if (opponent != 0 && card > High(opponent) && Count(opponent) >= shortCount)
                { shortCount = Count(opponent); short_ = card; }
            }
            if (short_ >= 0) return short_;
            // Only trumps held: lowest while opponents keep trumps, otherwise highest.
            if (side == 0) return otherTrump != 0 ? Low(legal) : High(legal);

            // Otherwise lead low from the longest side suit.
            int suit = -1, span = 0; ulong candidates_ = 0;
            for (int s = 0; s < 4; s++)
            {
                int count = Count(side & Suit[s]);
                // Strict > keeps the lowest suit on equal lengths.
                if (count > span) { span = count; suit = s; candidates_ = side & Suit[s]; }
            }
            return Low(candidates_);
        }

        private int FollowTrump(int seat, ulong legal)
        {
            bool last = trickCount == 3;
            // Legal cards in contract 6 are always of one suit, so the winners are too.
            ulong winning = 0;
            for (ulong tmp = legal; tmp != 0; )
            {
                int card = Low(tmp); tmp &= tmp - 1;
                if (WouldWin(card)) winning |= 1UL << card;
            }
            // When nothing can win, the lowest-ranked card is discarded.
            if (winning == 0) return LowestRank(legal);
            if (last) return Low(winning);

            int low = Low(winning), high = High(winning);
            ulong opponent = Others(seat) & Suit[high / 13];
            // The top winner is played when nothing outstanding in its suit can beat it.
            if (opponent == 0 || high > High(opponent)) return high;
            // When ruffing a non-trump lead, the cheapest winning trump is used.
            if (low / 13 == trump && trick[0] / 13 != trump) return low;
            // Otherwise the top winner is played only when it is a queen or better; else the
            // lowest-ranked card is thrown.
            return high % 13 >= 10 ? high : LowestRank(legal);
        }
    }
}
