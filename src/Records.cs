using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    // Saved progress: per-level bests, lifetime totals, and the achievement log.
    // JSON-serializable (top-level fields only: JsonUtility does not see properties).

    [Serializable]
    public sealed class LevelRecord
    {
        public string id;
        /// <summary>
        /// Ratios are clamped to [0,1] when built through RunStats.From.
        /// </summary>
        public float best;           // practice-free completion ratio [0,1]
        public float bestPractice;   // best ratio achieved with checkpoints
        /// <summary>
        /// Bit i set means coin i was collected on some run; new runs are ORed in.
        /// </summary>
        public int coins;            // union mask of coins ever collected on this level
        public int attempts;
        public int practiceAttempts;
        public int deaths;
        public int clears;
        public int practiceClears;
        public int bestNotes;            // most notes hit on a run
        public int bestStreak;           // longest unbroken streak, ever
        public float bestAccuracy;       // highest notes/total on a run
        public string bestGrade = "";    // letter grade of the best run ("" = none)
        public int bestDoves;            // most doves that cleared this level at once
        public int bossSeals;
        public int cleanClears;
        public int flownClears;
        public double playSeconds;  // seconds spent on this level
        /// <summary>
        /// Zero means no clear yet, so a real stamp is never zero.
        /// </summary>
        public long firstClearUtc;  // UTC tick stamp of the first clear; 0 until it happens
        public bool legacyChecked;
    }

    [Serializable]
    public sealed class ProgressData
    {
        public int version;
        public long savedUtc;        // UTC tick stamp of the last write
        public long createdUtc;      // UTC tick stamp of profile creation
        public List<LevelRecord> levels = new List<LevelRecord>();
        public List<string> achievements = new List<string>();
        public int totalAttempts;
        public int totalDeaths;
        public int totalClears;
        public long totalNotes;      // lifetime notes hit across all attempts
        public long totalFlaps;      // lifetime flaps across all attempts
        public int totalNearMisses;  // lifetime near misses
        public double playSeconds;   // lifetime seconds played
        public string lastLevel = ""; // id of the last level played
    }

    /// <summary>Everything observable about one attempt, frozen at the moment
    /// the run ends. Built straight from RunSim.</summary>
    public struct RunStats
    {
        public int Notes;
        public int NoteCount;
        public int BestStreak;
        public int CoinMask;
        public int Flaps;
        public int NearMisses;
        /// <summary>
        /// From leaves Doves and Clean unset; the caller fills them in.
        /// </summary>
        public int Doves;        // party size that cleared
        public float Percent;    // completion ratio [0,1]
        public bool Clean;

        public static RunStats From(RunSim sim, Level level, float percent)
        {
            return new RunStats
            {
                Notes = sim.Notes,
                NoteCount = level.NoteCount,
                BestStreak = sim.BestCombo,
                CoinMask = sim.CoinMask,
                Flaps = sim.Flaps,
                NearMisses = sim.NearMisses,
                Percent = Mathf.Clamp01(percent),
            };
        }

        /// <summary>Accuracy in [0,1], 1 for a note-free level (nothing was missable).</summary>
        public float Accuracy => NoteCount <= 0 ? 1f : Mathf.Clamp01((float)Notes / NoteCount);

        /// <summary>Every note in the chart was met in one streak.</summary>
        public bool FullStreak => NoteCount > 0 ? BestStreak >= NoteCount : false;
    }
}
