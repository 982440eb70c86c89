using System;

namespace BradaRo.Okey
{
    /// <summary>
    /// Online oyun görünümü. Tüm seat alanları sunucudaki ham oturmalarda; istemci
    /// OkeyOnlineTable üzerinden yerel oturmaya çevirir.
    /// </summary>
    [Serializable]
    public class OkeyTileList { public int[] tiles; }

    [Serializable]
    public class OkeyMeldView
    {
        public int kind;
        public int owner;
        public int color;
        public int start;
        public int number;
        public int points;
        public int[] tiles;
    }

    [Serializable]
    public class OkeyParticipantView { public string playerId; public string displayName; public int seatIndex; }

    [Serializable]
    public class OkeyOnlineView
    {
        // durum — her zaman
        public bool ok;
        public string error;
        public int variant;          // 0=Standart 1=101
        public int version;
        /// <summary>
        /// All seat fields here are server seats; only OkeyOnlineTable converts them.
        /// </summary>
        public int seat;             // bu oyuncunun ham oturması
        public bool spectator;
        public bool cancelled;
        public bool matchOver;
        public int matchWinner;      // ham oturma
        public int[] endVotes;
        public int handNumber;
        public int handCount;
        public int current;
        public int phase;
        public bool handOver;
        /// <summary>
        /// -1 while no hand winner exists.
        /// </summary>
        public int winner;           // ham oturma; -1
        /// <summary>
        /// Negative when absent, so it is not counted as a known tile.
        /// </summary>
        public int indicator;
        public int okeyKind;
        public int dealer;           // ham oturma
        /// <summary>
        /// Number of hidden tiles in the draw pile; fixes the size of the pile slot.
        /// </summary>
        public int pileCount;

        // bu oyuncuya / izleyiciye düşen
        public int[] hand;
        /// <summary>
        /// Indexed by server seat; used for the sizes of hidden hands.
        /// </summary>
        public int[] handCounts;
        public int[] scores;
        public OkeyTileList[] discards;
        /// <summary>
        /// Filled per seat only once the hand is over; the table reads it only then.
        /// </summary>
        public OkeyTileList[] reveal;

        // yalnız el bitince
        public int result;           // yalnız Standart
        /// <summary>
        /// Negative when there is no finishing tile.
        /// </summary>
        public int finishTile;
        public int[] showers;        // ham oturma

        // 101'e özel
        public int multiplier;
        /// <summary>
        /// Indexed by server seat; passed through unrotated.
        /// </summary>
        public int takenDiscard;
        public int lastDiscardPenalty;
        public bool finishedWithOkey;
        public bool openedThisTurn;
        public int[] handScores;
        public int[] penalties;
        public int[] opened;
        public OkeyMeldView[] melds;

        // yardımcı alanlar
        public OkeyParticipantView[] participants;
        public int[] disconnected;   // ham oturmalar
        public int[] exited;
        public int[] bots;
        public int[] guests;
        public int[] botAsk;
        public int admin;
    }
}
