/*
 * Records achievement unlocks in the saved progress data and forwards them, with lifetime stat
 * totals, to a swappable backend service. After each run, Evaluate checks that run's numbers and
 * the lifetime totals in Progress.Data, calls Unlock for each condition met, and then pushes the
 * stats. Unlock stores each id once, asks Progress to flush, and queues the definition so TakeNew
 * can hand it to the victory toast. SyncAll resends every stored id and the stats. Backend
 * exceptions are caught and logged, so local progress is kept even when the service fails.
 */
using System;
using System.Collections.Generic;

namespace Renrovia
{
    public static class Achievements
    {
        /// <summary>The platform service in use. Swap this once AttendUp is wired — everything else keeps
        /// calling Achievements.Unlock / Achievements.SetStat unchanged.</summary>
        public static IAchievementBackend Backend = new LocalAchievementBackend();

        /// <summary>Every achievement in the game, in display order.</summary>
        public static readonly Def[] All = new[]
        {
            new Def { Id="ACH_FIRST_FLIGHT", Title="FIRST FLIGHT",       Desc="Reach 25% on any song" },
            new Def { Id="ACH_HALFWAY",      Title="HALFWAY THERE",      Desc="Reach 50% on any song in normal mode" },
            new Def { Id="ACH_SO_CLOSE",     Title="SO CLOSE",           Desc="Crash after 90% in normal mode" },
            new Def { Id="ACH_FIRST_CLEAR",  Title="TOUCHDOWN",          Desc="Clear any song in normal mode" },
            new Def { Id="ACH_PRACTICE_CLEAR",Title="REHEARSAL",         Desc="Clear any song in practice mode" },
            new Def { Id="ACH_ALL_COINS",    Title="TREASURE HUNTER",    Desc="Bank all three coins on one song" },
            new Def { Id="ACH_GRADE_S",      Title="S RANK",             Desc="Clear a song with an S grade" },
            new Def { Id="ACH_UNBROKEN",     Title="UNBROKEN",           Desc="Clear a song without dropping a single note" },
            new Def { Id="ACH_ATTEMPTS_100", Title="NEVER GIVE UP",      Desc="Make 100 attempts" },
            new Def { Id="ACH_ATTEMPTS_1000",Title="THE GRIND",          Desc="Make 1,000 attempts" },
            new Def { Id="ACH_NOTES_10K",    Title="NOTE COLLECTOR",     Desc="Collect 10,000 notes" },
            new Def { Id="ACH_NEAR_MISS_100",Title="THREAD THE NEEDLE",  Desc="Make 100 near misses" },
            new Def { Id="ACH_HOUR",         Title="IN THE ZONE",        Desc="Fly for one hour in total" },
            new Def { Id="ACH_ALL_CLEARS",   Title="FULL ALBUM",         Desc="Clear every song in normal mode" },
            new Def { Id="ACH_ALL_COINS_ALL",Title="COMPLETIONIST",      Desc="Bank every coin on every song" },
            new Def { Id="ACH_CUSTOM_CLEAR", Title="BRING YOUR OWN BEAT",Desc="Clear a level made from your own song", Hidden=true },
        };

        /// <summary>Stat ids sent to the service.</summary>
        public const string StatAttempts = "STAT_ATTEMPTS";
        public const string StatClears = "STAT_CLEARS";
        public const string StatNotes = "STAT_NOTES";
        public const string StatNearMisses = "STAT_NEAR_MISSES";
        /// <summary>
        /// Reported in whole minutes, derived from playSeconds in PushStats.
        /// </summary>
        public const string StatMinutes = "STAT_PLAY_MINUTES";

        /// <summary>
        /// A linear scan over All that returns null for an unknown id; Unlock still stores such an
        /// id but queues no toast for it.
        /// </summary>
        public static Def Find(string id)
        {
            foreach (var a in All) if (a.Id == id) return a;
            return null;
        }

        /// <summary>Unlocks earned since the last drain (for the victory toast) - cleared by the read.</summary>
        static readonly List<Def> fresh = new List<Def>();

        /// <summary>
        /// Clears the caller's list before copying, so a reused list avoids allocation; the queue
        /// is emptied, so a second call returns nothing until another unlock happens.
        /// </summary>
        public static List<Def> TakeNew(List<Def> into = null)
        {
            if (into == null) into = new List<Def>();
            into.Clear();
            into.AddRange(fresh);
            fresh.Clear();
            return into;
        }

        public static int UnlockedCount
        {
            // Counts only ids listed in All, so any stored id that is not in All is ignored.
            get { int n = 0; foreach (var a in All) if (Progress.HasAchievement(a.Id)) n++; return n; }
        }

        /// <summary>Called at the end of every run with what happened. levelId/practice describe the run.</summary>
        public static void Evaluate(string levelId, bool practice, bool cleared, RunStats s)
        {
            var d = Progress.Data;
            var rec = Progress.Level(levelId);
            // Custom levels are found by an ordinal "custom." prefix; a null levelId counts as not
            // custom.
            bool custom = levelId != null && levelId.StartsWith("custom.", StringComparison.Ordinal);

            // Milestones on attempts themselves (reached matters even mid-run).
            if (s.Percent >= 0.25f) Unlock("ACH_FIRST_FLIGHT");
            // Percent is compared as a fraction, so 0.5 means halfway; practice runs only count
            // towards the 25% milestone.
            if (!practice && s.Percent >= 0.5f) Unlock("ACH_HALFWAY");
            // Earned only on a failed normal run at 0.9 or beyond; a clear never grants it.
            if (!practice && !cleared && s.Percent >= 0.9f) Unlock("ACH_SO_CLOSE");

            if (cleared)
            {
                if (practice) Unlock("ACH_PRACTICE_CLEAR");
                else
                {
                    Unlock("ACH_FIRST_CLEAR");
                    // S grade, unbroken and custom-song clears are checked only for normal-mode
                    // clears.
                    if (Progress.GradeFor(s.Accuracy, s.FullStreak) == "S") Unlock("ACH_GRADE_S");
                    if (s.FullStreak) Unlock("ACH_UNBROKEN");
                    if (custom) Unlock("ACH_CUSTOM_CLEAR");
                }
            }
            // Coins are a bitmask with one low bit per coin: 7 (binary 111) needs all three, while
            // 5 (binary 101) fails. This is checked on every run, cleared or not.
            if (!custom && (rec.coins & 7) == 7) Unlock("ACH_ALL_COINS");

            // Lifetime totals come from Progress.Data, so any run that finds a threshold reached
            // unlocks it, including failed and practice runs.
            if (d.totalAttempts >= 100) Unlock("ACH_ATTEMPTS_100");
            if (d.totalAttempts >= 1000) Unlock("ACH_ATTEMPTS_1000");
            if (d.totalNotes >= 10000) Unlock("ACH_NOTES_10K");
            if (d.totalNearMisses >= 100) Unlock("ACH_NEAR_MISS_100");
            if (d.playSeconds >= 3600) Unlock("ACH_HOUR");

            // Whole-album checks - only after a normal clear anywhere (cheap enough to recompute).
            if (cleared && !practice && !custom)
            {
                bool clears = true, coins = true;
                // Any one catalog entry with no clears, or with a missing coin bit, turns its flag
                // off for the whole album.
                foreach (var e in LevelCatalog.Load().Visible(false))
                {
                    var r = Progress.Level(e.id);
                    if (r.clears <= 0) clears = false;
                    if ((r.coins & 7) != 7) coins = false;
                }
                if (clears) Unlock("ACH_ALL_CLEARS");
                if (coins) Unlock("ACH_ALL_COINS_ALL");
            }

            // Stats are pushed after every evaluation, whether or not anything unlocked.
            PushStats(d);
        }

        /// <summary>Push every local unlock and the stat set to the service (e.g. unlocks earned while
        /// offline).</summary>
        public static void SyncAll()
        {
            var d = Progress.Data;
            try
            {
                // Returning here leaves the whole method, so PushStats is skipped too; if an
                // Unlock call throws, the error is logged and the stats are still pushed.
                if (!Backend.Ready) return;
                foreach (var id in d.achievements) Backend.Unlock(id); // idempotent
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("Renrovia: achievement sync failed: " + e.Message); }
            PushStats(d);
        }

        static void Unlock(string id)
        {
            var d = Progress.Data;
            // This duplicate guard makes repeat calls do nothing, so no second toast is queued and
            // the backend is not called again.
            if (d.achievements.Contains(id)) return;
            d.achievements.Add(id);
            // The local record and flush come before the backend call, so the unlock persists even
            // if the backend throws.
            Progress.RequestFlush();
            var def = Find(id);
            if (def != null) fresh.Add(def);
            // When the backend is not ready, the unlock stays local until SyncAll resends it.
            try { if (Backend.Ready) Backend.Unlock(id); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("Renrovia: achievement backend failed: " + e.Message); }
        }

        static void PushStats(ProgressData d)
        {
            try
            {
                if (!Backend.Ready) return;
                Backend.SetStat(StatAttempts, d.totalAttempts);
                Backend.SetStat(StatClears, d.totalClears);
                // The total is clamped to int.MaxValue because SetStat takes an int.
                Backend.SetStat(StatNotes, (int)System.Math.Min(int.MaxValue, d.totalNotes));
                Backend.SetStat(StatNearMisses, d.totalNearMisses);
                // Truncates to whole minutes, so 3599 seconds reports 59.
                Backend.SetStat(StatMinutes, (int)(d.playSeconds / 60.0));
                // Store is called once, after all five stats are set.
                Backend.Store();
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("Renrovia: stats backend failed: " + e.Message); }
        }

        public sealed class Def
        {
            public string Id, Title, Desc;
            public bool Hidden;
        }
    }

    /// <summary>Local-only stand-in: unlocks count but nothing is sent anywhere.</summary>
    public sealed class LocalAchievementBackend : IAchievementBackend
    {
        /// <summary>
        /// Ready is always true, so every Unlock and PushStats call reaches these methods, which
        /// discard the values; unlocks are still kept in local progress.
        /// </summary>
        public bool Ready { get { return true; } }
        public void Unlock(string apiName) { }
        public void SetStat(string apiName, int value) { }
        public void Store() { }
    }
}
