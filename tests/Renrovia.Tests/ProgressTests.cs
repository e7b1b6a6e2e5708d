/*
 * Tests the save: a cleared run is written to progress.json as a body followed by "\n#" and a
 * checksum line, then read back on the next Load. It also tests the recovery paths: an unreadable
 * save is set aside as progress.corrupt-*.json, a damaged save is restored from its .bak, and a
 * bad checksum with no backup keeps what still parses. Each test resets the engine onto its own
 * home and loads, so it starts with no save. PlayAndQuit starts, clears and then flushes
 * synchronously, so the file is on disk before the test reads it.
 */
using System;
using System.IO;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    // Each test starts the game's save afresh in its own persistentDataPath.
    public class ProgressTests : IDisposable
    {
        readonly string home = Directory.CreateTempSubdirectory("renrovia-save-").FullName;
        string SaveDir => Path.Combine(home, "save");
        /// <summary>
        /// The save lives at &lt;home&gt;/save/progress.json.
        /// </summary>
        string MainPath => Path.Combine(SaveDir, "progress.json");

        public ProgressTests()
        {
            EngineLoop.Reset(home);
            Progress.Load();
        }

        public void Dispose() { Directory.Delete(home, true); }

        /// <summary>
        /// CoinMask 5 sets two coin bits. The test expects it stored as coins = 5.
        /// </summary>
        static readonly RunStats Clear = new RunStats
            { Notes = 300, NoteCount = 312, BestStreak = 120, CoinMask = 5, Flaps = 400, Percent = 1f, Doves = 1 };

        // A run started and cleared, written as on quit.
        static void PlayAndQuit(string id)
        {
            Progress.RunStarted(id, false);
            Progress.RunCleared(id, false, Clear);
            Progress.Flush(sync: true);
        }

        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 chars. uint arithmetic wraps on overflow, and x8
        /// gives eight lowercase hex digits.
        /// </summary>
        static string Fnv1a(string s)
        {
            uint h = 2166136261u;
            foreach (char c in s) { h ^= c; h *= 16777619u; }
            return h.ToString("x8");
        }

        /// <summary>
        /// The pattern that set-aside copies of a save are expected to match.
        /// </summary>
        static string[] SetAside(string dir) => Directory.GetFiles(dir, "progress.corrupt-*.json");

        [Fact]
        public void ClearedRun_IsSavedWithItsChecksum_AndLoadedOnTheNextStart()
        {
            PlayAndQuit("bitrush");

            string text = File.ReadAllText(MainPath);
            // The checksum covers everything before the last "\n#". What follows is that hash and
            // a newline.
            int at = text.LastIndexOf("\n#", StringComparison.Ordinal);
            Assert.True(at > 0);
            Assert.Equal(Fnv1a(text.Substring(0, at)) + "\n", text.Substring(at + 2));

            Progress.Load();
            LevelRecord r = Progress.Peek("bitrush");
            Assert.Equal((1, 1, 1f, 5, 300, 120), (r.attempts, r.clears, r.best, r.coins, r.bestNotes, r.bestStreak));
            // totalFlaps is a long, hence 400L in the tuple.
            Assert.Equal((1, 1, 400L), (Progress.Data.totalAttempts, Progress.Data.totalClears, Progress.Data.totalFlaps));
            Assert.Null(Progress.LastError);
            Assert.False(Progress.RecoveredFromBackup);
        }

        [Fact]
        public void UnreadableSave_IsSetAside_AndPlayStartsFresh()
        {
            Directory.CreateDirectory(SaveDir);
            // Truncated JSON that cannot parse.
            File.WriteAllText(MainPath, "{\"levels\":[{\"id\":\"bitr");

            Progress.Load();

            Assert.Equal(0, Progress.Peek("bitrush").clears);
            // LastError starts with the file name and a colon.
            Assert.StartsWith("progress.json: ", Progress.LastError);
            Assert.False(Progress.RecoveredFromBackup);
            string kept = Assert.Single(SetAside(SaveDir));
            // The set-aside copy keeps the damaged bytes unchanged.
            Assert.Equal("{\"levels\":[{\"id\":\"bitr", File.ReadAllText(kept));
        }

        /// <summary>A damaged save is restored from the .bak, and the next write keeps a readable .bak,
        /// so damage a second time restores again.</summary>
        [Fact]
        public void DamagedSave_IsRestoredFromItsBackup_AgainAfterTheNextWrite()
        {
            PlayAndQuit("bitrush");
            // After two flushes, the .bak holds the first save.
            PlayAndQuit("bitrush");             // the first save is now the .bak
            // The second pass checks that the Flush at the end of the first pass wrote a .bak that
            // still restores.
            for (int damage = 0; damage < 2; damage++)
            {
                string text = File.ReadAllText(MainPath);
                // Cutting the file in half breaks both the JSON and the checksum.
                File.WriteAllText(MainPath, text.Substring(0, text.Length / 2));   // a half-written file

                Progress.Load();

                Assert.True(Progress.RecoveredFromBackup);
                Assert.Equal(1, Progress.Peek("bitrush").clears);
                Assert.NotEmpty(SetAside(SaveDir));
                Progress.Flush(sync: true);
            }
        }

        [Fact]
        public void SaveWithABadChecksum_AndNoBackup_KeepsWhatStillParses()
        {
            PlayAndQuit("bitrush");
            string text = File.ReadAllText(MainPath);
            // The body is kept and the checksum line swapped, so only the checksum fails.
            File.WriteAllText(MainPath, text.Substring(0, text.LastIndexOf("\n#", StringComparison.Ordinal)) + "\n#00000000\n");

            Progress.Load();

            Assert.Equal(1, Progress.Peek("bitrush").clears);
            Assert.Equal("progress.json: checksum mismatch", Progress.LastError);
            Assert.Single(SetAside(SaveDir));
            // Flushing after the recovery writes the save back with a matching checksum, so the
            // next Load reports no error.
            Progress.Flush(sync: true);         // written back with a good checksum
            Progress.Load();
            Assert.Null(Progress.LastError);
            Assert.Equal(1, Progress.Peek("bitrush").clears);
        }
    }
}
