namespace BradaRo.King
{
    /// <summary>
    /// Antrenman (offline) King turu: KingLocalMatch; sunucu yok.
    /// </summary>
    public static class KingBotContext
    {
        /// <summary>
        /// Holds the local match for practice play; not reset by Leave.
        /// </summary>
        public static KingLocalMatch Match;

        public static bool Active { get; private set; }

        public static void Begin()
        {
            Active = true;
        }

        /// <summary>
        /// Called when entering online play so the practice flag does not carry over.
        /// </summary>
        public static void Leave()
        {
            Active = false;
        }
    }
}
