using System;

namespace Renrovia
{
    /// <summary>
    /// Leaderboard submission: one board per level, with the run's stats sent inside each entry.
    /// <c>NameFor</c> gives the board name for a save id.
    /// </summary>
    public static class Boards
    {
        /// <summary>The board service. Null = boards simply stay absent.</summary>
        public static IBoardBackend Backend;

        /// <summary>Board name for a level save id (dotted ids use
        /// underscores: "island.cove.lighthouse" → "renrovia_island_cove_lighthouse").</summary>
        public static string NameFor(string saveId) { return "renrovia_" + saveId.Replace('.', '_'); }

        /// <summary>Submit a normal-mode boss clear: score = doves*10000+notes (the board's main value),
        /// the rest of the run's stats ride along as entry stats.</summary>
        public static void SubmitClear(string saveId, int doves, int notes, int noteCount, bool clean)
        {
            // Custom levels and empty ids are never submitted, and with no backend nothing is
            // sent.
            if (Backend == null || string.IsNullOrEmpty(saveId) || saveId.StartsWith("custom.")) return;
            // Doves take the higher digits so they always rank first, as long as notes stays below
            // 10000. For example, 3 doves and 812 notes gives 30812.
            Backend.Submit(NameFor(saveId), doves * 10000 + notes, new[] { notes, noteCount, clean ? 1 : 0 });
        }
    }
}
