/*
 * Chooses a bot's card and its contract by sampling: the cards it has not seen are dealt at random
 * to the other seats, each sampled world is played out on KingSim copies, and the bot's score is
 * averaged. ChooseCard replays the play history to rebuild the current trick, leader, penalties
 * taken and the cards each seat is inferred not to hold, then scores every legal card. Evaluate
 * and ChooseContract do the same from a fresh hand for each available contract and trump suit. All
 * scratch arrays and sims are instance fields, so one instance must not run two calls at once.
 */
namespace BradaRo.King
{
    /// <summary>Determinized perfect-information search; full seven-contract trump-time choice.</summary>
    public sealed class KingBrain
    {
        /// <summary>
        /// Reference score per contract number 0..6; Evaluate subtracts it from a contract's mean
        /// sampled score to get that contract's edge.
        /// </summary>
        static readonly double[] Baseline = { -162.5, -97.5, -100, -120, -90, -80, 162.5 };
        /// <summary>
        /// Weight on the score earned after the current trick in ChooseCard; at .999 or above, and
        /// always in contract 6, the full score counts.
        /// </summary>
        public double FutureWeight = 0.85;
        /// <summary>
        /// When false, or when no turns remain, ChooseContract compares the two edges directly
        /// without pacing.
        /// </summary>
        public bool TimeTrumps = true;
        /// <summary>
        /// Shift and scale turning a normal quantile into the margin a trump edge must win by;
        /// these are static, so every instance shares them.
        /// </summary>
        public static double TrumpEdgeMean = 38;
        public static double TrumpEdgeSpread = 97;
        readonly System.Random random;
        /// <summary>
        /// world holds one sampled deal, and work is recopied from it for each candidate, so every
        /// candidate starts from the same deal.
        /// </summary>
        readonly KingSim world = new KingSim();
        readonly KingSim work = new KingSim();
        /// <summary>
        /// One sim and one result row per Solve depth, so the exact search allocates nothing; the
        /// last slot caps the recursion depth.
        /// </summary>
        readonly KingSim[] pool = new KingSim[16];
        readonly int[][] results = new int[16][];
        /// <summary>
        /// Deal's scratch: the shuffled card indices and, for each card, how many seats may still
        /// take it.
        /// </summary>
        readonly int[] cards = new int[52], eligible = new int[52];
        /// <summary>
        /// Per seat, a bitmask of cards inferred absent from that hand; Deal honours it only on its
        /// strict attempts.
        /// </summary>
        readonly ulong[] excluded = new ulong[4];
        /// <summary>
        /// need is how many cards each seat must receive, remaining counts down during a deal, and
        /// playedCount is how many cards each seat has played.
        /// </summary>
        readonly int[] need = new int[4], remaining = new int[4], playedCount = new int[4];

        /// <summary>Creates a bounded, reusable search context.</summary>
        public KingBrain(int seed)
        {
            random = new System.Random(seed);
            for (int i = 0; i < pool.Length; i++) { pool[i] = new KingSim(); results[i] = new int[4]; }
        }

        /// <summary>
        /// Builds a 52-bit card set at KingSim.Index positions; a duplicate card just sets the same
        /// bit again.
        /// </summary>
        static ulong Mask(System.Collections.Generic.List<KingLocalMatch.Card> list)
        {
            ulong value = 0UL;
            foreach (KingLocalMatch.Card card in list) value |= 1UL << KingSim.Index(card);
            return value;
        }

        /// <summary>Chooses a legal card after sampling unseen hands under the contract rules.</summary>
        public KingLocalMatch.Card ChooseCard(KingLocalMatch.BotView view, int worlds)
        {
            // A forced card needs no search.
            if (view.legal.Count == 1) return view.legal[0];
            int me = view.seat, contract = view.selection.contract;
            int trump = view.selection.trumpSuit;
            ulong own = Mask(view.hand), legal = Mask(view.legal);
            ulong played = 0UL;
            bool anyHeart = false;
            int pen = 0, leader = view.firstLeader, lead = 0, top = -1;
            // Rebuilt on every call because Evaluate shares these fields.
            for (int i = 0; i < 4; i++) { excluded[i] = 0UL; playedCount[i] = 0; }
            int[] trickCard = new int[4], trickSeat = new int[4];
            int full = view.history.Count;
            for (int i = 0; i < full; i++)
            {
                KingLocalMatch.Play p = view.history[i];
                // Cards map to bit suit*13 + rank-2, with rank 2 at offset 0; for example, suit 1
                // rank 12 is bit 23.
                int bit = p.suit * 13 + p.rank - 2, suit = p.suit, rank = p.rank - 2;
                // Tricks hold four plays in order, so i & 3 is the position within the current
                // trick.
                int seat = p.seat, slot = i & 3;
                if (slot == 0)
                {
                    lead = suit; top = rank;
                    // In contracts 1 and 5, a seat that leads a heart before any heart has been
                    // played is taken to hold only hearts, so every other suit is excluded.
                    if ((contract == 1 || contract == 5) && !anyHeart && suit == 2)
                        excluded[seat] |= ~KingSim.Suit[2];
                }
                else if (suit != lead)
                {
                    // A card off the led suit marks the seat void in that suit; the
                    // contract-specific lines below add exclusions when the discard is not of the
                    // named kind.
                    excluded[seat] |= KingSim.Suit[lead];
                    if (contract == 6 && suit != trump) excluded[seat] |= KingSim.Suit[trump];
                    if (contract == 1 && suit != 2) excluded[seat] |= KingSim.Suit[2];
                    if (contract == 2 && rank != 10) excluded[seat] |= KingSim.Queens;
                    if (contract == 3 && rank != 9 && rank != 11) excluded[seat] |= KingSim.Men;
                    if (contract == 5)
                    {
                        if (bit != KingSim.KingOfHearts) excluded[seat] |= 137438953472UL;
                        if (suit != 2) excluded[seat] |= KingSim.Suit[2];
                    }
                }
                else
                {
                    // A trump follow below the current top excludes every higher trump. For
                    // example, with trump 3 and top 8, the mask keeps bits 48..51.
                    if (contract == 6 && lead == trump && rank < top) excluded[seat] |= KingSim.Suit[trump] & ~((1UL << (trump * 13 + top + 1)) - 1UL);
                    if (contract == 2 && top > 10 && rank != 10) excluded[seat] |= KingSim.Bit(lead, 10);
                    // k gathers offsets 9 and 11 of the led suit that lie below the top; if the
                    // played card is neither, the seat is assumed to hold neither.
                    if (contract == 3) { ulong k = 0UL; if (top > 9) k |= KingSim.Bit(lead, 9); if (top > 11) k |= KingSim.Bit(lead, 11); if ((k & (1UL << bit)) == 0UL) excluded[seat] |= k; }
                    // top tracks the highest offset of the led suit so far, which feeds the
                    // inferences above.
                    if (rank > top) top = rank;
                }
                if (suit == 2) anyHeart = true;
                played |= 1UL << bit;
                playedCount[seat]++;
                trickCard[slot] = bit; trickSeat[slot] = seat;
                if (slot == 3)
                {
                    // On the fourth card, the highest card of the led suit wins, or the highest
                    // trump if contract 6 and any trump fell; penalties from all four cards are
                    // added up, and the winner leads next.
                    int led = trickCard[0] / 13; if (contract == 6) for (int j = 0; j < 4; j++) if (trickCard[j] / 13 == trump) led = trump; int winSlot = 0, bestRank = -1;
                    for (int j = 0; j < 4; j++) { pen += KingSim.PenaltiesIn(contract, trickCard[j]); if (trickCard[j] / 13 == led && trickCard[j] % 13 > bestRank) { bestRank = trickCard[j] % 13; winSlot = j; } }
                    leader = trickSeat[winSlot];
                }
            }
            // Only these cards, held by neither this seat nor the played pile, get dealt.
            ulong unknown = KingSim.All & ~own & ~played;
            // A seat that has played 3 cards still needs 10; this seat needs none.
            for (int q = 0; q < 4; q++) need[q] = q == me ? 0 : 13 - playedCount[q];
            int tricks = full / 4, n = full & 3, cardsLeftNow = KingSim.Count(own) + KingSim.Count(unknown);
            // Exact search takes over at 12 remaining cards when 20 or fewer are left now, and at
            // 8 otherwise.
            int exact = cardsLeftNow <= 20 ? 12 : 8;
            // The discounted score is used only outside contract 6, with a weight below one, and
            // only when more cards than the exact threshold remain after this play.
            bool tail = contract != 6 && FutureWeight < .999 && cardsLeftNow - 1 > exact;
            int m = 0;
            int[] cand = new int[13];
            // Set bits are taken lowest first, so candidates come in ascending card order; there
            // are at most 13.
            for (ulong q = legal; q != 0UL; q &= q - 1UL) cand[m++] = KingSim.Low(q);
            double[] sum = new double[13];
            // Each world is dealt once and shared by all candidates, so their sums compare on
            // identical deals.
            for (int parcel = 0; parcel < worlds; parcel++)
            {
                world.contract = contract; world.trump = trump; world.tricksDone = tricks;
                world.leader = leader; world.trickCount = n;
                for (int i = 0; i < n; i++) world.trick[i] = trickCard[i];
                world.heartsBroken = anyHeart;
                world.penaltiesLeft = KingSim.PenaltyCards(contract) - pen;
                world.cardsLeft = cardsLeftNow;
                world.score[0] = world.score[1] = world.score[2] = world.score[3] = 0;
                Deal(unknown, me, world.hand);
                // Deal leaves this seat empty because need[me] is 0; the real hand goes in here.
                world.hand[me] = own;
                for (int k = 0; k < m; k++)
                {
                    work.CopyFrom(world); work.Play(cand[k]);
                    if (tail)
                    {
                        // The current trick is finished with Policy first, so only later tricks
                        // are weighted.
                        while (work.trickCount != 0 && !work.Done) { int s = work.Current; work.Play(work.Policy(s, work.Legal(s))); }
                        int start = work.score[me];
                        Finish(work, exact);
                        // For example, start 10, final 40 and weight .85 add 10 + .85*30 = 35.5.
                        sum[k] += start + FutureWeight * (work.score[me] - start);
                    }
                    else { Finish(work, exact); sum[k] += work.score[me]; }
                }
            }
            world.hand[me] = own;
            int fallback = world.Policy(me, legal), best = 0;
            // Sums within 1e-6 of the best go to the card the sim's own Policy picks; otherwise
            // the earlier candidate stays.
            for (int j = 1; j < m; j++) if (sum[j] > sum[best] + .000001 || (System.Math.Abs(sum[j] - sum[best]) <= .000001 && cand[j] == fallback)) best = j;
            return KingSim.ToCard(cand[best]);
        }

        /// <summary>
        /// Gives each seat p need[p] cards out of unknown. The first 32 of 40 attempts respect
        /// excluded, and the last 8 ignore it. The most constrained cards (fewest eligible seats)
        /// are placed first. Each card then goes to an eligible seat with probability proportional
        /// to that seat's remaining need.
        /// </summary>
        void Deal(ulong unknown, int me, ulong[] hands)
        {
            int count = 0;
            for (ulong q = unknown; q != 0UL; q &= q - 1UL) cards[count++] = KingSim.Low(q);
            for (int attempt = 0; attempt < 40; attempt++)
            {
                bool strict = attempt < 32;
                // Shuffle the candidate cards before each attempt.
                for (int i = count - 1; i > 0; i--) { int j = random.Next(i + 1); (cards[i], cards[j]) = (cards[j], cards[i]); }
                for (int i = 0; i < count; i++)
                {
                    int c = 0;
                    for (int p = 0; p < 4; p++) if (p != me && need[p] > 0 && (!strict || (excluded[p] & (1UL << cards[i])) == 0UL)) c++;
                    eligible[i] = c;
                }
                // A stable insertion sort by eligible count keeps the shuffle's random order among
                // equal counts.
                for (int i = 1; i < count; i++)
                {
                    int c = cards[i], k = eligible[i], j = i - 1;
                    while (j >= 0 && eligible[j] > k) { cards[j + 1] = cards[j]; eligible[j + 1] = eligible[j]; j--; }
                    cards[j + 1] = c; eligible[j + 1] = k;
                }
                for (int x = 0; x < 4; x++) hands[x] = 0UL;
                for (int p = 0; p < 4; p++) remaining[p] = need[p];
                bool ok = true;
                for (int i = 0; i < count && ok; i++)
                {
                    int total = 0;
                    // Remaining needs of 2 and 6 give those seats a 25% and a 75% chance.
                    for (int p = 0; p < 4; p++) if (remaining[p] > 0 && (!strict || (excluded[p] & (1UL << cards[i])) == 0UL)) total += remaining[p];
                    // A card no seat can take spoils this attempt, and the next attempt
                    // reshuffles.
                    if (total == 0) { ok = false; break; }
                    int pick = random.Next(total);
                    for (int p = 0; p < 4; p++) if (remaining[p] > 0 && (!strict || (excluded[p] & (1UL << cards[i])) == 0UL)) { pick -= remaining[p]; if (pick < 0) { hands[p] |= 1UL << cards[i]; remaining[p]--; break; } }
                }
                if (ok) return;
            }
        }

        /// <summary>
        /// Plays on with Policy until cardsLeft is at or below exactLimit, then copies Solve's
        /// exact result from results[0] into sim.score.
        /// </summary>
        void Finish(KingSim sim, int exactLimit)
        {
            while (!sim.Done)
            {
                if (sim.cardsLeft <= exactLimit)
                {
                    Solve(sim, 0);
                    int[] values = results[0];
                    System.Array.Copy(values, 0, sim.score, 0, 4);
                    return;
                }
                int seat = sim.Current;
                sim.Play(sim.Policy(seat, sim.Legal(seat)));
            }
        }

        /// <summary>
        /// Depth-first search in which the seat to move keeps the child that is best for its own
        /// score; the first move fills the row and ties keep the earlier move. At the pool's last
        /// depth, the scores as they stand are returned.
        /// </summary>
        void Solve(KingSim sim, int depth)
        {
            int[] best = results[depth];
            if (sim.Done || depth >= pool.Length - 1) { System.Array.Copy(sim.score, 0, best, 0, 4); return; }
            int seat = sim.Current; ulong legal = sim.Legal(seat); bool first = true;
            KingSim child = pool[depth + 1]; int[] values = results[depth + 1];
            while (legal != 0UL)
            {
                int move = KingSim.Low(legal); legal &= legal - 1UL;
                child.CopyFrom(sim); child.Play(move); Solve(child, depth + 1);
                if (first || values[seat] > best[seat]) { System.Array.Copy(values, 0, best, 0, 4); first = false; }
            }
        }

        /// <summary>Chooses contract and trump, pacing trump calls over the remaining turns.</summary>
        public void ChooseContract(System.Collections.Generic.List<KingLocalMatch.Card> hand, bool[] available, int worlds,
            int kozLeft, int turnsLeft, out int contract, out int trump)
        {
            Evaluate(hand, available, worlds, out int bestPenalty, out double penaltyEdge, out int bestTrump, out double trumpEdge);
            // With neither kind of candidate, the first available contract is taken, with trump 0
            // if it is contract 6.
            if (bestPenalty < 0 && bestTrump < 0) { contract = System.Array.FindIndex(available, item => item); trump = contract == 6 ? 0 : -1; return; }
            bool koz;
            if (bestPenalty < 0) koz = true;
            else if (bestTrump < 0) koz = false;
            else if (!TimeTrumps || turnsLeft <= 0) koz = trumpEdge > penaltyEdge;
            else
            {
                // This is the share of remaining turns that should be trump calls, clamped to
                // [.02, .98]. For example, 1 of 4 gives .25; Quantile(.75) is about .674, so tempo
                // is about 38 + 97*.674 = 103.
                double scheduled = System.Math.Max(.02, System.Math.Min(.98, (double)kozLeft / turnsLeft));
                double tempo = TrumpEdgeMean + TrumpEdgeSpread * Quantile(1 - scheduled);
                // Trump is chosen only if its edge beats the penalty edge by tempo; more calls
                // left lowers that margin.
                koz = trumpEdge - penaltyEdge > tempo;
            }
            contract = koz ? 6 : bestPenalty;
            trump = koz ? bestTrump : -1;
        }

        /// <summary>Approximate normal quantile; used to pace trump calls over the remaining turns.</summary>
        private static double Quantile(double p)
        {
            // The clamp keeps the log finite; the approximation is computed on the tail and
            // mirrored for p below .5.
            p = System.Math.Max(1e-6, System.Math.Min(.999999, p));
            double t = System.Math.Sqrt(-2 * System.Math.Log(p < .5 ? p : 1 - p));
            double z = t - (2.515517 + .802853 * t + .010328 * t * t) / (1 + 1.432788 * t + .189269 * t * t + .001308 * t * t * t);
            return p < .5 ? -z : z;
        }

        /// <summary>Estimates each available contract's edge over its baseline by sampling deals.</summary>
        public void Evaluate(System.Collections.Generic.List<KingLocalMatch.Card> hand, bool[] available, int worlds,
            out int bestPenalty, out double penaltyEdge, out int bestTrump, out double trumpEdge)
        {
            // Seat 0 is the bot, and each other seat gets 13 cards with no exclusions.
            ulong own = Mask(hand), unknown = KingSim.All & ~own;
            for (int i = 0; i < 4; i++) excluded[i] = 0UL;
            for (int i = 0; i < 4; i++) need[i] = i == 0 ? 0 : 13;
            var candidates = new System.Collections.Generic.List<int>(); var suitsList = new System.Collections.Generic.List<int>();
            // Contract 5 is dropped when the bot holds exactly one heart and it lies in the masked
            // set.
            bool singletonHeartHonor = KingSim.Count(own & KingSim.Suit[2]) == 1 && (own & 412316860416UL) != 0UL;
            for (int c = 0; c < 6; c++) if (available[c] && !(c == 5 && singletonHeartHonor)) { candidates.Add(c); suitsList.Add(-1); }
            // Contract 6 is scored once per trump suit.
            if (available[6]) for (int s = 0; s < 4; s++) { candidates.Add(6); suitsList.Add(s); }
            bestPenalty = -1; bestTrump = -1; penaltyEdge = trumpEdge = double.NegativeInfinity;
            if (candidates.Count == 0) return;
            var sum = new double[candidates.Count]; var count = new int[candidates.Count];
            for (int q = 0; q < worlds; q++)
            {
                Deal(unknown, 0, world.hand); world.hand[0] = own;
                bool opponentSingletonHeartHonor = false;
                for (int seat = 1; seat < 4; seat++)
                {
                    ulong hearts = world.hand[seat] & KingSim.Suit[2];
                    if (KingSim.Count(hearts) == 1 && (hearts & 412316860416UL) != 0UL) opponentSingletonHeartHonor = true;
                }
                for (int c = 0; c < count.Length; c++)
                {
                    // For contract 5, worlds where an opponent shows the same single-heart pattern
                    // are skipped, and count keeps its average correct.
                    if (candidates[c] == 5 && opponentSingletonHeartHonor) continue;
                    work.CopyFrom(world); work.contract = candidates[c]; work.trump = suitsList[c];
                    // Every contract starts as a fresh hand with seat 0 leading.
                    work.tricksDone = 0; work.leader = 0; work.trickCount = 0; work.heartsBroken = false;
                    work.penaltiesLeft = KingSim.PenaltyCards(work.contract); work.cardsLeft = 52;
                    work.score[0] = work.score[1] = work.score[2] = work.score[3] = 0;
                    Finish(work, 8); sum[c] += work.score[0]; count[c]++;
                }
            }
            for (int c = 0; c < count.Length; c++)
            {
                // A mean of -70 against a baseline of -100 gives +30; a candidate with no counted
                // worlds gets 0.
                double edge = count[c] == 0 ? 0 : sum[c] / count[c] - Baseline[candidates[c]];
                // Trump and penalty candidates are ranked separately, and on ties the strict >
                // keeps the first.
                if (candidates[c] == 6) { if (edge > trumpEdge) { trumpEdge = edge; bestTrump = suitsList[c]; } }
                else if (edge > penaltyEdge) { penaltyEdge = edge; bestPenalty = candidates[c]; }
            }
        }
    }
}
