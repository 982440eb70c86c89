/*
 * Plays backgammon (tavla) against a human on one device. TavlaBot models a board as per-point
 * checker counts for points 1..24 plus bar and borne-off counters. MovesFor lists single-die
 * plies, Apply returns a changed copy, and ChooseTurn searches every die order through Search,
 * keeps the sequences that use the most dice and picks the best by Evaluate. TavlaBotContext keeps
 * a bot-mode flag in PlayerPrefs. TavlaBotMatch rolls the dice each turn and runs coroutines that
 * feed ChooseTurn's plies to the board, with turnSerial and botRoutine keeping a single turn
 * routine live.
 */
using System.Collections.Generic;
using UnityEngine;

// Tavla için sezgisel oyuncu: tüm geçerli hamle dizilerini arar, mümkün olan
// en çok zarı kullananları tutar ve aralarından değerlendirme fonksiyonuyla
// en iyisini seçer.
public static class TavlaBot
{
    /// <summary>
    /// White moves from low points toward 24 and bears off past it, with home 19..24. Black moves
    /// toward 1, with home 1..6. Index 0 of both arrays is never read or written by the move code.
    /// </summary>
    public sealed class Position
    {
        public int[] white = new int[25];
        public int[] black = new int[25];
        public int whiteBar;
        public int blackBar;
        public int whiteOff;
        public int blackOff;

        /// <summary>
        /// The arrays are deep-copied so that Apply can change the copy while Search keeps
        /// branching from the unchanged parent.
        /// </summary>
        public Position Clone()
        {
            Position copy = new Position
            {
                whiteBar = whiteBar,
                blackBar = blackBar,
                whiteOff = whiteOff,
                blackOff = blackOff
            };
            System.Array.Copy(white, copy.white, 25);
            System.Array.Copy(black, copy.black, 25);
            return copy;
        }
    }

    /// <summary>
    /// The die field records which die value the ply spends, and the match code passes it to
    /// UseDie.
    /// </summary>
    public struct Ply
    {
        public int source; // -1: bar
        public int target; // 0: çıkış
        public int die;
    }

    /// <summary>
    /// Holds a complete ply sequence and the position it leads to.
    /// </summary>
    private sealed class Candidate
    {
        public List<Ply> plies;
        public Position result;
    }

    /// <summary>
    /// A checker on the bar blocks every other move, so only the entry ply is returned, at point
    /// die for white or 25-die for black. For example, die 3 enters black on 22. A target holding
    /// two or more opposing checkers is closed. When bearing off, an exact die always works, and a
    /// larger die works only if no checker sits farther back. For example, a white checker on 22
    /// needs 3, so a 5 bears it off only when 19..21 are empty.
    /// </summary>
    public static List<Ply> MovesFor(Position position, CheckerColor color, int die)
    {
        List<Ply> moves = new List<Ply>();
        // A zero or negative die yields an empty list.
        if (die <= 0) return moves;

        bool white = color == CheckerColor.White;
        int[] mine = white ? position.white : position.black;
        int[] theirs = white ? position.black : position.white;
        int bar = white ? position.whiteBar : position.blackBar;

        if (bar > 0)
        {
            int entry = white ? die : 25 - die;
            if (theirs[entry] < 2) moves.Add(new Ply { source = -1, target = entry, die = die });
            return moves;
        }

        bool bearingOff = AllHome(position, color);
        for (int point = 1; point <= 24; point++)
        {
            if (mine[point] <= 0) continue;
            int target = white ? point + die : point - die;
            if (target >= 1 && target <= 24)
            {
                if (theirs[target] < 2) moves.Add(new Ply { source = point, target = target, die = die });
            }
            else if (bearingOff)
            {
                int needed = white ? 25 - point : point;
                if (die == needed || (die > needed && !HasCheckerBehind(position, color, point)))
                    moves.Add(new Ply { source = point, target = 0, die = die });
            }
        }
        return moves;
    }

    /// <summary>
    /// The ply is applied without checking it, so it is expected to come from MovesFor. A single
    /// opposing checker on the target is hit and sent to its owner's bar. Bearing off returns
    /// early, so index 0 is never touched.
    /// </summary>
    public static Position Apply(Position original, CheckerColor color, Ply ply)
    {
        Position next = original.Clone();
        bool white = color == CheckerColor.White;
        int[] mine = white ? next.white : next.black;
        int[] theirs = white ? next.black : next.white;
        if (ply.source == -1)
        {
            if (white) next.whiteBar--;
            else next.blackBar--;
        }
        else mine[ply.source]--;
        if (ply.target == 0)
        {
            if (white) next.whiteOff++;
            else next.blackOff++;
            return next;
        }
        if (theirs[ply.target] == 1)
        {
            theirs[ply.target] = 0;
            if (white) next.blackBar++;
            else next.whiteBar++;
        }
        mine[ply.target]++;
        return next;
    }

    /// <summary>
    /// Returns false if any checker is on the bar or outside the home quarter.
    /// </summary>
    private static bool AllHome(Position position, CheckerColor color)
    {
        bool white = color == CheckerColor.White;
        if ((white ? position.whiteBar : position.blackBar) > 0) return false;
        int[] mine = white ? position.white : position.black;
        for (int point = 1; point <= 24; point++)
            if (mine[point] > 0 && (white ? point < 19 : point > 6)) return false;
        return true;
    }

    /// <summary>
    /// For white, this scans 19 up to point-1, the home points farther from off than point. For
    /// black, it scans 6 down to point+1.
    /// </summary>
    private static bool HasCheckerBehind(Position position, CheckerColor color, int point)
    {
        if (color == CheckerColor.White)
        {
            for (int p = 19; p < point; p++) if (position.white[p] > 0) return true;
        }
        else
        {
            for (int p = 6; p > point; p--) if (position.black[p] > 0) return true;
        }
        return false;
    }

    public static List<Ply> ChooseTurn(Position position, CheckerColor color, int die1, int die2)
    {
        return ChooseTurn(position, color, die1, die2, false);
    }

    /// <summary>
    /// Doubles expand to four dice. A turn must use as many dice as possible. When only one die of
    /// a non-double can be played, candidates using the higher die win if any exist. For example,
    /// with 6-2 and one playable die, the plays that use the 2 are dropped when a 6 can move. With
    /// randomPlay set, the pick is uniform among the legal plays. Otherwise, noise under 0.05
    /// breaks ties between near-equal evaluations.
    /// </summary>
    public static List<Ply> ChooseTurn(Position position, CheckerColor color, int die1, int die2, bool randomPlay)
    {
        List<int> dice = new List<int>();
        if (die1 == die2) for (int i = 0; i < 4; i++) dice.Add(die1);
        else { dice.Add(die1); dice.Add(die2); }
        List<Candidate> candidates = new List<Candidate>();
        Search(position, color, dice, new List<Ply>(), candidates, new HashSet<ulong>());

        int most = 0;
        foreach (Candidate c in candidates) most = Mathf.Max(most, c.plies.Count);
        if (most == 0) return new List<Ply>();
        candidates.RemoveAll(c => c.plies.Count < most);
        if (most == 1 && die1 != die2)
        {
            int high = Mathf.Max(die1, die2);
            if (candidates.Exists(c => c.plies[0].die == high))
                candidates.RemoveAll(c => c.plies[0].die != high);
        }

        Candidate best = null;
        float bestScore = float.NegativeInfinity;
        foreach (Candidate c in candidates)
        {
            float score = randomPlay ? Random.value : Evaluate(c.result, color) + Random.Range(0f, 0.05f);
            if (score > bestScore) { bestScore = score; best = c; }
        }
        return best == null ? new List<Ply>() : best.plies;
    }

    /// <summary>
    /// This is a depth-first search that appends a candidate only at a leaf, where no remaining die
    /// has a move. A leaf includes the case where every die is used.
    /// </summary>
    private static void Search(Position position, CheckerColor color, List<int> dice,
        List<Ply> path, List<Candidate> results, HashSet<ulong> seen)
    {
        bool moved = false;
        int tried = 0;
        for (int i = 0; i < dice.Count; i++)
        {
            int die = dice[i];
            // This skips a die equal to the previous one. For doubles, the list is four equal
            // values, so only the first is expanded. For a non-double, both orders are tried.
            if (die == tried) continue;
            tried = die;
            var moves = MovesFor(position, color, die);
            if (moves.Count == 0) continue;
            List<int> remaining = new List<int>(dice);
            remaining.RemoveAt(i);
            foreach (Ply ply in moves)
            {
                // This is set before the seen check, so a branch pruned as already visited does
                // not turn this node into a partial-move leaf.
                moved = true;
                Position next = Apply(position, color, ply);
                // The shared set makes a position reached by another ply order, with the same dice
                // left, get explored only once.
                if (!seen.Add(Key(next, remaining))) continue;
                path.Add(ply);
                Search(next, color, remaining, path, results, seen);
                path.RemoveAt(path.Count - 1);
            }
        }
        if (!moved) results.Add(new Candidate { plies = new List<Ply>(path), result = position });
    }

    /// <summary>
    /// Every counter is mixed in by xor-then-multiply. The +1 lets zero counts still change the
    /// hash. The remaining dice are packed in base 7, so [3,5] becomes 26.
    /// </summary>
    private static ulong Key(Position position, List<int> remaining)
    {
        ulong hash = 1469598103934665603UL;
        void Mix(int value) { hash ^= (ulong)(value + 1); hash *= 1099511628211UL; }
        for (int p = 1; p <= 24; p++)
        {
            Mix(position.white[p]);
            Mix(position.black[p]);
        }
        Mix(position.whiteBar); Mix(position.blackBar); Mix(position.whiteOff); Mix(position.blackOff);
        Mix(remaining.Count);
        int packed = 0;
        foreach (int die in remaining) packed = packed * 7 + die;
        Mix(packed);
        return hash;
    }

    /// <summary>
    /// Checkers are remapped so the side being scored always moves toward point 1. White's point p
    /// becomes 25-p, and black keeps its numbering. mySum and theirSum are the two pip counts, with
    /// a bar checker counting 25. For example, a white checker on 20 maps to 5 and adds 5 pips.
    /// </summary>
    public static float Evaluate(Position position, CheckerColor color)
    {
        bool white = color == CheckerColor.White;
        int[] mine = new int[25], theirs = new int[25];
        for (int point = 1; point <= 24; point++)
        {
            int index = white ? 25 - point : point;
            mine[index] = white ? position.white[point] : position.black[point];
            theirs[index] = white ? position.black[point] : position.white[point];
        }
        int myBar = white ? position.whiteBar : position.blackBar;
        int theirBar = white ? position.blackBar : position.whiteBar;
        int myOff = white ? position.whiteOff : position.blackOff;
        int theirOff = white ? position.blackOff : position.whiteOff;

        int mySum = myBar * 25;
        int theirSum = theirBar * 25;
        int myFarthestPoint = myBar > 0 ? 25 : 0;
        int theirNearestPoint = theirBar > 0 ? 0 : 25;
        for (int point = 1; point <= 24; point++)
        {
            mySum += mine[point] * point;
            theirSum += theirs[point] * (25 - point);
            if (mine[point] > 0) myFarthestPoint = Mathf.Max(myFarthestPoint, point);
            if (theirs[point] > 0) theirNearestPoint = Mathf.Min(theirNearestPoint, point);
        }
        // All fifteen checkers off is a win, scored far above any other value.
        if (myOff >= 15) return 10000f;

        // Temel puan: yarış (pip) farkı ve toplanmış taşlar.
        float score = (theirSum - mySum) * 0.9f + myOff * 3f;

        // If every own checker is nearer home than every opposing one, no hit is possible any
        // more, so only race factors apply.
        if (myFarthestPoint < theirNearestPoint)
        {
            // Temas kalmadı: saf yarış. Ev dışındaki taşlar ve evde
            // yığılma cezalandırılır.
            int ahead = 0;
            // Each own checker still outside points 1..6 costs 1.5.
            for (int point = 7; point <= 24; point++) ahead += mine[point];
            score -= ahead * 1.5f;
            for (int point = 1; point <= 6; point++)
                if (mine[point] > 3) score -= (mine[point] - 3) * 0.3f;
            // Two points are added while the opponent has borne nothing off.
            if (theirOff == 0) score += 2f;
            return score;
        }

        // Temas var: nokta değerleri, art arda tutulan noktalar için bonus,
        // 5+ istif cezası ve açık taşların vurulma riski.
        int myHomePointsMade = 0, theirHomePointsMade = 0;
        // A made point has two or more checkers, and the counts feed the bar and hit costs below.
        for (int point = 1; point <= 6; point++)
        {
            if (mine[point] >= 2) myHomePointsMade++;
            // Indices 24..19 are the opponent's home in this frame. theirHomePointsMade counts
            // their made home points.
            if (theirs[25 - point] >= 2) theirHomePointsMade++;
        }
        // primes is the length of the current run of made points. Points up to 12 add primes*1.6
        // once the run reaches 2. For example, made points 4, 5 and 6 add 3.2 at 5 and 4.8 at 6.
        int primes = 0;
        for (int point = 1; point <= 24; point++)
        {
            if (mine[point] >= 2)
            {
                score += PointValue[point];
                primes++;
                if (point <= 12 && primes >= 2) score += primes * 1.6f;
            }
            else primes = 0;
            // Each checker past four on one point costs 1.5.
            if (mine[point] > 4) score -= (mine[point] - 4) * 1.5f;
        }
        // Extra checkers on the two deepest points cost more on point 1 than on point 2.
        score -= Mathf.Max(0, mine[1] - 2) * 0.8f + Mathf.Max(0, mine[2] - 2) * 0.4f;
        // Each blot costs its hit chance times the loss. The loss is the pips sent back, a fixed
        // 4, and 4 per opposing made home point.
        for (int point = 1; point <= 24; point++)
        {
            if (mine[point] != 1) continue;
            float shots = Shots(mine, theirs, theirBar, point) / 36f;
            float hitCost = (25 - point) * 0.9f + 4f + theirHomePointsMade * 4f;
            score -= shots * hitCost;
        }
        // Opposing checkers on the bar are worth more as own home points close. All six closed
        // adds 30.
        score += theirBar * (4f + myHomePointsMade * 3f);
        if (theirBar > 0 && myHomePointsMade == 6) score += 30f;
        score -= myBar * (6f + theirHomePointsMade * 3f);
        return score;
    }

    /// <summary>
    /// Counts how many of the 36 ordered rolls (a, b) can hit the blot.
    /// </summary>
    private static int Shots(int[] mine, int[] theirs, int theirBar, int blot)
    {
        int count = 0;
        for (int a = 1; a <= 6; a++)
            for (int b = 1; b <= 6; b++)
                if (RollHits(mine, theirs, theirBar, blot, a, b)) count++;
        return count;
    }

    /// <summary>
    /// The opponent moves upward in this frame from old, where 0 means their bar. A single die
    /// matching the distance hits. The sum of two dice needs at least one of the two middle points
    /// open, meaning fewer than two own checkers. A double of n steps needs every middle point
    /// open. For example, from 3 to a blot on 8 with 2-3, the roll hits if point 5 or 6 is open.
    /// </summary>
    private static bool RollHits(int[] mine, int[] theirs, int theirBar, int blot, int a, int b)
    {
        for (int old = 0; old < blot; old++)
        {
            if ((old == 0 ? theirBar : theirs[old]) <= 0) continue;
            int dist = blot - old;
            if (dist == a || dist == b) return true;
            if (a != b)
            {
                if (dist == a + b && (mine[old + a] < 2 || mine[old + b] < 2)) return true;
                continue;
            }
            for (int n = 2; n <= 4; n++)
            {
                if (dist != n * a) continue;
                bool open = true;
                for (int k = 1; k < n; k++) if (mine[old + k * a] >= 2) { open = false; break; }
                if (open) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The values are indexed by point in the evaluator's frame, where index 0 is a placeholder.
    /// Point 5 is rated highest, at 10.
    /// </summary>
    private static readonly float[] PointValue = { 0f,
        3f, 4f, 6f, 8f, 10f, 9f, 7f,
        5f, 2f, 2f, 2f, 1f,
        2f, 1f, 1f, 1f, 1f, 1f, 2f,
        6f, 5f, 3f, 2f, 1f };
}

public static class TavlaBotContext
{
    private const string Key = "TavlaBotMode";

    /// <summary>
    /// Bot mode counts only while no CurrentMatchId is stored, so a stored online match id
    /// overrides the flag.
    /// </summary>
    public static bool Active
    {
        get
        {
            return PlayerPrefs.GetInt(Key, 0) == 1 &&
                   string.IsNullOrWhiteSpace(PlayerPrefs.GetString("CurrentMatchId", ""));
        }
    }

    /// <summary>
    /// The stored match id is removed first, because Active reads false while one remains.
    /// </summary>
    public static void Begin()
    {
        if (ServerConnection.Instance != null) ServerConnection.Instance.ClearCurrentMatchContext();
        PlayerPrefs.DeleteKey("CurrentMatchId");
        PlayerPrefs.SetInt(Key, 1);
        PlayerPrefs.SetInt("IsSpectator", 0);
        PlayerPrefs.Save();
    }

    public static void Clear()
    {
        // Returns early when the flag is absent, so nothing is deleted or saved.
        if (!PlayerPrefs.HasKey(Key)) return;
        PlayerPrefs.DeleteKey(Key);
        PlayerPrefs.Save();
    }
}

// Bilgisayara karşı tek cihaz akışı: insan her zaman beyaz, bilgisayar siyah.
// Yalnızca yerel maçın sırasını sürer.
public sealed class TavlaBotMatch : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, and cleared in OnDestroy only if it still refers to this object.
    /// </summary>
    public static TavlaBotMatch Instance { get; private set; }
    public const CheckerColor HumanColor = CheckerColor.White;
    public const CheckerColor BotColor = CheckerColor.Black;
    public const string BotName = "Bilgisayar";
    private const string BotId = "bilgisayar";

    private Coroutine botRoutine;
    /// <summary>
    /// BeginTurn increments this, and AutoPlayHumanTurn compares it with its own copy after each
    /// wait, stopping if a newer turn has begun.
    /// </summary>
    private int turnSerial;
    // Açıkken insanın sırası da otomatik olarak oynanır.
    public static bool AutoPlayHuman;

    /// <summary>
    /// Stores the white player as the saved PlayerId, or "oyuncu" if it is blank, and the black
    /// player as the bot id. It then sets the local color to white.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        string player = PlayerPrefs.GetString("PlayerId", "");
        if (string.IsNullOrWhiteSpace(player)) player = "oyuncu";
        PlayerPrefs.SetString("WhitePlayerId", player);
        PlayerPrefs.SetString("BlackPlayerId", BotId);
        PlayerPrefs.SetInt("IsRandomMatch", 0);
        PlayerPrefs.Save();
        if (ServerConnection.Instance != null) ServerConnection.Instance.SetMyColorFromMatch(CheckerColor.White);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Waits one frame before reading the singletons. If either is missing, the routine ends and no
    /// turn ever starts. After the board is set up, the first mover is picked at random.
    /// </summary>
    private System.Collections.IEnumerator Start()
    {
        yield return null;
        if (BoardSetup.Instance == null || GameController.Instance == null) yield break;
        // Bilgisayar maçında sesli sohbet paneli gizlenir.
        if (GameVoicePanel.Instance != null) GameVoicePanel.Instance.gameObject.SetActive(false);
        string playerName = PlayerPrefs.GetString("PlayerDisplayName", "");
        GameController.Instance.ConfigureBotMatch(
            string.IsNullOrWhiteSpace(playerName) ? "Sen" : playerName, BotName);
        BoardSetup.Instance.InitializeBoard();
        yield return new WaitForSeconds(0.7f);
        BeginTurn(Random.value < 0.5f ? CheckerColor.White : CheckerColor.Black);
    }

    /// <summary>
    /// Any running turn routine is stopped first, so two routines never move checkers at once.
    /// Black's turn is always automated. White's turn is automated only while AutoPlayHuman is set,
    /// and otherwise waits for OnHumanTurnEnded.
    /// </summary>
    public void BeginTurn(CheckerColor turn)
    {
        if (botRoutine != null) { StopCoroutine(botRoutine); botRoutine = null; }
        var game = GameController.Instance;
        if (game == null || game.IsMatchFinished) return;
        turnSerial++;
        var roll = DiceService.RollPair();
        game.BeginBotTurn(turn, roll.Item1, roll.Item2);
        if (turn == CheckerColor.Black)
            botRoutine = StartCoroutine(PlayBotTurn(roll.Item1, roll.Item2));
        else if (AutoPlayHuman)
            botRoutine = StartCoroutine(AutoPlayHumanTurn(roll.Item1, roll.Item2, turnSerial));
    }

    /// <summary>
    /// If white is shut out on the bar or has no plies, this returns without calling BeginTurn. A
    /// rejected ply stops the remaining plies, but the turn still passes to black.
    /// </summary>
    private System.Collections.IEnumerator AutoPlayHumanTurn(int die1, int die2, int serial)
    {
        var game = GameController.Instance;
        var board = BoardSetup.Instance;
        // Sıra kutusu açıkken taş oynanmaz.
        yield return new WaitForSeconds(1.9f);
        if (serial != turnSerial || game.IsGameOver()) yield break;
        if (board.IsShutOutOnBar(CheckerColor.White)) yield break;

        var plies = TavlaBot.ChooseTurn(board.BuildBotPosition(), CheckerColor.White, die1, die2);
        if (plies.Count == 0) yield break;
        foreach (var ply in plies)
        {
            if (serial != turnSerial || game.IsGameOver()) yield break;
            if (!board.ExecuteBotPly(CheckerColor.White, ply.source, ply.target)) break;
            game.UseDie(ply.die);
            yield return new WaitForSeconds(0.80f);
        }
        if (serial != turnSerial) yield break;
        if (game.IsGameOver()) yield break;
        // This is cleared first because BeginTurn would otherwise stop this very coroutine through
        // StopCoroutine.
        botRoutine = null;
        BeginTurn(CheckerColor.Black);
    }

    public void OnHumanTurnEnded()
    {
        BeginTurn(CheckerColor.Black);
    }

    /// <summary>
    /// If black is shut out on the bar, the turn goes back to white after a short pause. With no
    /// plies, a message is shown, the loop is skipped and white plays next. A rejected ply is
    /// logged and ends the sequence.
    /// </summary>
    private System.Collections.IEnumerator PlayBotTurn(int die1, int die2)
    {
        var game = GameController.Instance;
        var board = BoardSetup.Instance;
        if (board.IsShutOutOnBar(CheckerColor.Black))
        {
            yield return new WaitForSeconds(1.4f);
            if (!game.IsGameOver()) BeginTurn(CheckerColor.White);
            yield break;
        }
        // Sıra kutusu açıkken taş oynanmaz.
        yield return new WaitForSeconds(1.9f);
        if (game.IsGameOver()) yield break;

        var plies = TavlaBot.ChooseTurn(board.BuildBotPosition(), CheckerColor.Black, die1, die2);
        if (plies.Count == 0)
            game.ShowBotMessage("Bilgisayar oynayamıyor. Sıra sende.");

        foreach (var ply in plies)
        {
            if (game.IsGameOver()) yield break;
            if (!board.ExecuteBotPly(CheckerColor.Black, ply.source, ply.target))
            {
                Debug.LogWarning("Bilgisayarın hamlesi uygulanamadı: " + ply.source + " -> " + ply.target);
                break;
            }
            game.UseDie(ply.die);
            yield return new WaitForSeconds(0.80f);
        }
        if (game.IsGameOver()) yield break;
        yield return new WaitForSeconds(0.35f);
        // This is cleared for the same reason as in AutoPlayHumanTurn, so BeginTurn does not stop
        // the running routine.
        botRoutine = null;
        BeginTurn(CheckerColor.White);
    }
}
