using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Renrovia
{
    /// <summary>
    /// Local player progress in <c>Application.persistentDataPath/save/progress.json</c>.
    ///
    /// <list type="bullet">
    ///   <item><description>All best scores live in ONE record per level id ("bitrush" for the
    ///   default). Old <c>PlayerPrefs</c> best scores are adopted on first touch so nobody loses
    ///   a score.</description></item>
    ///   <item><description>Every write is atomic (tmp + flush + replace with a .bak), runs on a
    ///   background thread (out-of-order requests are dropped by sequence number), and is
    ///   checksummed. A corrupt or half-written file falls back to the backup.</description></item>
    ///   <item><description>The in-memory state always updates, even if the disk write fails, so a
    ///   read-only or full disk never erases what the player did this session.</description></item>
    /// </list>
    /// </summary>
    public static class Progress
    {
        public const int CurrentVersion = 1;
        const string FileName = "progress.json";
        const float FlushInterval = 3f;

        // ---------- state ----------
        static ProgressData data;
        static readonly Dictionary<string, LevelRecord> index = new Dictionary<string, LevelRecord>();
        static readonly object ioLock = new object();
        static readonly object queueLock = new object();
        static string dir, mainPath;
        static bool dirty, softDirty;
        static float nextFlushAt;
        const float SoftFlushInterval = 30f;
        static float nextSoftFlushAt;
        static bool loadedPlaying;

        // Single-slot write queue. QueueUserWorkItem scheduling order is not guaranteed, so
        // every write carries a sequence number and a stale one is dropped.
        static string pendingText;
        static long pendingSeq, seqCounter, writtenSeq;
        static bool writerBusy;

        /// <summary>Last problem loading the save (empty/broken file, fell back to a backup).</summary>
        public static string LastError { get; private set; }
        /// <summary>True when the save was recovered from a backup rather than loaded cleanly.</summary>
        public static bool RecoveredFromBackup { get; private set; }
        /// <summary>In-memory only: -autotest, or outside play mode. Nothing is ever written.</summary>
        public static bool ReadOnly;

        /// <summary>The whole save, loaded on first access.</summary>
        public static ProgressData Data
        {
            get
            {
                // Load runs again when play mode starts or ends. That gives the editor and play
                // sessions their own ReadOnly setting and paths.
                if (data == null || loadedPlaying != Application.isPlaying) Load();
                return data;
            }
        }

        #region Loading

        public static void Load()
        {
            loadedPlaying = Application.isPlaying;

            // -autotest runs inside Play Mode but must not touch the player's real save.
            bool auto = false;
            foreach (string a in System.Environment.GetCommandLineArgs())
                if (a == "-autotest") auto = true;
            ReadOnly = !Application.isPlaying || auto;

            dir = Path.Combine(Application.persistentDataPath, "save");
            mainPath = Path.Combine(dir, FileName);
            data = null;
            RecoveredFromBackup = false;

            string err;
            if (TryRead(mainPath, strict: true, out ProgressData d, out err))
            {
                data = d;
            }
            else
            {
                // err is also set when the file is simply missing. A missing file is a first run
                // and is not reported as an error.
                string mainErr = File.Exists(mainPath) ? err : null;
                if (mainErr != null) LastError = "progress.json: " + mainErr;
                string e2;
                if (TryRead(mainPath + ".tmp", true, out d, out e2) ||
                    TryRead(mainPath + ".bak", true, out d, out e2))
                {
                    // The .tmp is tried before the .bak because it may hold a newer write that
                    // never got renamed into place. A valid hash shows it was written in full.
                    // RecoveredFromBackup is set only when a main file existed and was damaged.
                    data = d; RecoveredFromBackup = File.Exists(mainPath); dirty = true;
                }
                else if (TryRead(mainPath, strict: false, out d, out e2))
                {
                    // This branch is reached only when both backups failed, so JSON that still
                    // parses is kept and written back out with a correct hash.
                    data = d; dirty = true;   // parsed but the checksum line was bad; rewrite it
                }

                // Move the unreadable original aside, so the first write keeps the good .bak.
                if (File.Exists(mainPath) && !ReadOnly)
                {
                    try
                    {
                        string keep = Path.Combine(dir,
                            $"progress.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}.json");
                        File.Move(mainPath, keep, true);
                    }
                    catch (Exception) { }
                }
            }

            bool fresh = data == null;
            if (fresh)
            {
                data = new ProgressData { version = CurrentVersion, createdUtc = Now() };
                // This runs only for a brand-new save. Old installs keep the attempt count they
                // stored in PlayerPrefs.
                data.totalAttempts = SafeGetInt("Renrovia.Attempts", 0);
            }

            Migrate(data);
            Sanitize(data);

            index.Clear();
            foreach (LevelRecord r in data.levels)
                if (r != null && !string.IsNullOrEmpty(r.id) && !index.ContainsKey(r.id)) index[r.id] = r;

            if (fresh) dirty = true;
            EnsurePump();

            if (RecoveredFromBackup)
                Debug.LogWarning("Renrovia: progress.json was unreadable, restored from backup. " + LastError);
        }

        static bool TryRead(string path, bool strict, out ProgressData result, out string error)
        {
            result = null; error = null;
            try
            {
                if (!File.Exists(path)) return false;
                string text = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(text)) { error = "empty"; return false; }

                // Files written by this build end with "\n#<hash>\n"; older saves are the
                // same JSON with no hash line. Everything before the LAST "\n#" is the payload.
                string payload = text;
                // LastIndexOf is used because indented JSON holds many newlines but never the
                // "\n#" pair, so only the hash line can match. Trim removes the trailing "\n".
                int at = text.LastIndexOf("\n#", StringComparison.Ordinal);
                if (at >= 0)
                {
                    payload = text.Substring(0, at);
                    string check = text.Substring(at + 2).Trim();
                    // Non-strict reads parse the payload even when the hash is wrong. Load uses
                    // that only as a last resort, after the backup and tmp have both failed.
                    if (strict && check != Hash(payload)) { error = "checksum mismatch"; return false; }
                }

                ProgressData d = JsonUtility.FromJson<ProgressData>(payload);
                if (d == null || d.levels == null) { error = "no data"; return false; }
                if (d.version > CurrentVersion)
                    Debug.LogWarning($"Renrovia: save is from a newer build (v{d.version}); reading what we understand.");
                result = d;
                return true;
            }
            catch (Exception e) { error = e.GetType().Name + ": " + e.Message; return false; }
        }

        /// <summary>Step a loaded record up to CurrentVersion. Add a case here when you rename
        /// or retype a field.</summary>
        static void Migrate(ProgressData d)
        {
            if (d.version < 1) { d.version = 1; dirty = true; }
        }

        static void Sanitize(ProgressData d)
        {
            if (d.levels == null) d.levels = new List<LevelRecord>();
            if (d.achievements == null) d.achievements = new List<string>();
            d.levels.RemoveAll(r => r == null || string.IsNullOrEmpty(r.id));
            foreach (LevelRecord r in d.levels)
            {
                r.best = Clamp01(r.best);
                r.bestPractice = Clamp01(r.bestPractice);
                r.bestAccuracy = Clamp01(r.bestAccuracy);
                // Coins are a 3-bit mask, one bit per coin. Any higher bits are dropped, so a
                // value of 13 (0b1101) becomes 5.
                r.coins = r.coins & 7;
                if (r.bestGrade == null) r.bestGrade = "";
                if (double.IsNaN(r.playSeconds) || r.playSeconds < 0) r.playSeconds = 0;
                r.attempts = Math.Max(0, r.attempts);
                r.clears = Math.Max(0, r.clears);
            }
            if (double.IsNaN(d.playSeconds) || d.playSeconds < 0) d.playSeconds = 0;
            if (d.lastLevel == null) d.lastLevel = "";
        }

        static float Clamp01(float v) { return float.IsNaN(v) ? 0f : Mathf.Clamp01(v); }

        /// <summary>Record for <paramref name="id"/>, creating it if needed. Pulls in any
        /// legacy PlayerPrefs score for that id the first time it is asked for.</summary>
        public static LevelRecord Level(string id)
        {
            // An empty id means the default level. MergeLegacy uses the same id for the unsuffixed
            // PlayerPrefs keys.
            if (string.IsNullOrEmpty(id)) id = "bitrush";
            ProgressData d = Data;
            if (!index.TryGetValue(id, out LevelRecord r))
            {
                r = new LevelRecord { id = id };
                d.levels.Add(r);
                index[id] = r;
                dirty = true;
            }
            // This runs once per record, including records loaded from disk, so legacy scores
            // still merge into saves made before the merge existed. The flag is stored, so later
            // sessions skip it.
            if (!r.legacyChecked) MergeLegacy(r);
            return r;
        }

        /// <summary>Read-only lookup: safe to call from UI or code that must not create or mutate a save. Unknown ids get a shared blank record.</summary>
        static readonly LevelRecord emptyRecord = new LevelRecord { id = "", legacyChecked = true };
        public static LevelRecord Peek(string id)
        {
            // Peek loads the save but, unlike Level, never adds records or marks the save dirty.
            _ = Data;   // make sure the save is loaded
            return (!string.IsNullOrEmpty(id) && index.TryGetValue(id, out LevelRecord r)) ? r : emptyRecord;
        }

        /// <summary>Number of the three coins collected on <paramref name="id"/>.</summary>
        public static int CoinCount(string id) => CoinsIn(Level(id).coins);

        /// <summary>Number of the three coins set in a coin mask.</summary>
        public static int CoinsIn(int mask)
        {
            int count = 0;
            for (int i = 0; i < 3; i++)
                if ((mask & (1 << i)) != 0) count++;
            return count;
        }

        public static bool HasAchievement(string apiName)
        {
            return Data.achievements.Contains(apiName);
        }

        static void MergeLegacy(LevelRecord r)
        {
            r.legacyChecked = true;
            dirty = true;
            // The default level used bare keys such as "Renrovia.Best". Other levels add their id,
            // as in "Renrovia.Best.<id>".
            string pre = r.id == "bitrush" ? "" : "." + r.id;
            float b = SafeGetFloat("Renrovia.Best" + pre, 0f);
            float b2 = SafeGetFloat("Renrovia.BestPractice" + pre, 0f);
            int c = SafeGetInt("Renrovia.Coins" + pre, 0);
            int k = SafeGetInt("Renrovia.Completed" + pre, 0);
            // Merging takes the maximum or the union, so running it more than once, or with data
            // already on disk, never lowers a score.
            r.best = Mathf.Max(r.best, Clamp01(b));
            r.bestPractice = Mathf.Max(r.bestPractice, Clamp01(b2));
            r.coins = r.coins | (c & 7);
            r.clears = Math.Max(r.clears, k);
            if (r.clears > 0 && r.firstClearUtc == 0) r.firstClearUtc = Now();
        }

        static int SafeGetInt(string key, int def)
        {
            try { return PlayerPrefs.GetInt(key, def); } catch (Exception) { return def; }
        }
        static float SafeGetFloat(string key, float def)
        {
            try { return PlayerPrefs.GetFloat(key, def); } catch (Exception) { return def; }
        }

        #endregion

        #region Recording

        /// <summary>A run of <paramref name="id"/> started.</summary>
        public static void RunStarted(string id, bool practice)
        {
            LevelRecord r = Level(id);
            if (practice) r.practiceAttempts++; else { r.attempts++; Data.totalAttempts++; }
            Data.lastLevel = id ?? "";
            dirty = true;
        }

        /// <summary>The ship died. Records how far the run reached and books the run's stats.
        /// Returns true when that puts a new non-practice high score on the board.</summary>
        public static bool RunFailed(string id, bool practice, RunStats s)
        {
            LevelRecord r = Level(id);
            ProgressData d = Data;
            r.deaths++;
            d.totalDeaths++;
            AddRunTotals(d, r, s, practice);

            bool newHigh = false;
            if (practice)
                r.bestPractice = Mathf.Max(r.bestPractice, s.Percent);
            else if (s.Percent > r.best + 0.0001f)
            {
                r.best = s.Percent; newHigh = true;
            }
            dirty = true;
            Achievements.Evaluate(id, practice, false, s);
            if (newHigh) RequestFlush();   // a new high score is worth writing now
            return newHigh;
        }

        /// <summary>The ship reached the end. Sets a full best, records what the run cost, and
        /// returns what the level select should celebrate.</summary>
        public static ClearInfo RunCleared(string id, bool practice, RunStats s)
        {
            LevelRecord r = Level(id);
            ProgressData d = Data;
            AddRunTotals(d, r, s, practice);

            var info = new ClearInfo { CoinsBefore = r.coins, Accuracy = s.Accuracy, Grade = "" };
            if (practice)
            {
                r.practiceClears++;
                r.bestPractice = 1f;
            }
            else
            {
                // This is read before clears goes up, so it is true only on the first non-practice
                // clear.
                info.FirstClear = r.clears == 0;
                r.clears++;
                d.totalClears++;
                r.best = 1f;
                if (r.firstClearUtc == 0) r.firstClearUtc = Now();

                r.coins |= (s.CoinMask & 7);

                // Pacing and skill records.
                r.bestNotes = Math.Max(r.bestNotes, s.Notes);
                info.Clean = s.Clean;
                info.FirstCleanClear = s.Clean && r.cleanClears == 0;
                if (s.Clean) r.cleanClears++; else r.flownClears++;
                // This uses >, so matching the old best does not count as new. The comparison is
                // made before bestDoves is updated.
                info.NewBestDoves = s.Doves > r.bestDoves;
                r.bestDoves = Math.Max(r.bestDoves, s.Doves);
                info.BestDoves = r.bestDoves;
                info.NewBestAccuracy = s.Accuracy > r.bestAccuracy + 0.0001f;
                r.bestAccuracy = Mathf.Max(r.bestAccuracy, s.Accuracy);
                info.Grade = GradeFor(s.Accuracy, s.FullStreak);
                // Unknown or empty stored grades rank 0, so any real grade, even D, replaces them.
                info.NewGrade = GradeRank(info.Grade) > GradeRank(r.bestGrade);
                if (info.NewGrade) r.bestGrade = info.Grade;
            }
            info.CoinsAfter = r.coins;
            info.Clears = r.clears;

            dirty = true;
            Achievements.Evaluate(id, practice, true, s);
            RequestFlush();
            return info;
        }

        static void AddRunTotals(ProgressData d, LevelRecord r, RunStats s, bool practice)
        {
            d.totalNotes += Math.Max(0, s.Notes);
            d.totalFlaps += Math.Max(0, s.Flaps);
            d.totalNearMisses += Math.Max(0, s.NearMisses);
            if (!practice) r.bestStreak = Math.Max(r.bestStreak, s.BestStreak);
        }

        /// <summary>Adds unscaled flight time to a level and the whole save. Debounced write.</summary>
        public static void AddPlayTime(string id, float seconds)
        {
            // Chunks over 1 second are treated as pauses or hitches and are dropped entirely, not
            // clamped to 1.
            if (seconds <= 0f || seconds > 1f) return;       // ignore pause-sized chunks
            Level(id).playSeconds += seconds;
            Data.playSeconds += seconds;
            // Play time only sets softDirty, so it is written at most every 30 s unless a real
            // change forces a write sooner.
            softDirty = true;
        }

        /// <summary>Letter grade for a clear's accuracy; a full streak is always S.</summary>
        public static string GradeFor(float accuracy, bool fullStreak)
        {
            // The grade thresholds are inclusive. For example, 0.9 gives A, 0.8999 gives B, and
            // 0.995 or above gives S.
            if (fullStreak || accuracy >= 0.995f) return "S";
            if (accuracy >= 0.9f) return "A";
            if (accuracy >= 0.75f) return "B";
            if (accuracy >= 0.5f) return "C";
            return "D";
        }

        public static int GradeRank(string g)
        {
            switch (g)
            {
                case "S": return 5;
                case "A": return 4;
                case "B": return 3;
                case "C": return 2;
                case "D": return 1;
                default: return 0;
            }
        }

        #endregion

        #region Saving

        /// <summary>Marks the save for writing without a player event. Normal recording already does this.</summary>
        public static void MarkDirty() { dirty = true; }

        /// <summary>Marks the save dirty without waiting out the debounce; the pump writes it on
        /// its next tick.</summary>
        public static void RequestFlush() { dirty = true; nextFlushAt = 0f; }

        /// <summary>Writes the save if anything changed. Normally called by the pump; also from
        /// OnApplicationPause/OnApplicationQuit, where a synchronous write is expected.</summary>
        public static void Flush(bool sync = false)
        {
            if (data == null || (!dirty && !softDirty) || ReadOnly) return;
            // The flags are cleared before writing, so a change made while the write runs sets
            // them again and gets saved on a later tick. A failed write sets dirty back in
            // SafeWrite.
            dirty = false; softDirty = false;
            data.version = CurrentVersion;
            data.savedUtc = Now();
            string payload;
            try { payload = JsonUtility.ToJson(data, true); }
            catch (Exception e)
            {
                LastError = "serialize: " + e.Message;
                return;
            }
            string text = payload + "\n#" + Hash(payload) + "\n";
            long mySeq = ++seqCounter;

            // Synchronous calls (and WebGL, which has no threads) write directly and clear any
            // queued background write. Other flushes use the background path below to avoid
            // blocking Update on I/O.
            if (sync || Application.platform == RuntimePlatform.WebGLPlayer)
            {
                // A queued background text is older than this one, so it is dropped. If it is
                // already being written, WriteAtomic's sequence check stops it from landing over
                // this one.
                lock (queueLock) { pendingText = null; }
                SafeWrite(text, mySeq);
                return;
            }

            lock (queueLock)
            {
                // Only the newest text is kept. Because each payload is the whole save, skipping
                // an unwritten older one loses nothing.
                pendingText = text;      // newest wins; an older unwritten one is dropped
                pendingSeq = mySeq;
                if (writerBusy) return;
                writerBusy = true;
            }
            ThreadPool.QueueUserWorkItem(_ => Writer());
        }

        static void Writer()
        {
            for (;;)
            {
                string t; long q;
                lock (queueLock)
                {
                    // Taking the text and clearing the slot happen under one lock, so a Flush that
                    // arrives afterwards either sees writerBusy still true and leaves its text for
                    // the next pass, or finds the slot empty. writerBusy only drops back to false
                    // when the slot is seen empty, so no queued text is left without a writer.
                    t = pendingText; q = pendingSeq; pendingText = null;
                    if (t == null) { writerBusy = false; break; }
                }
                SafeWrite(t, q);
            }
        }

        static void SafeWrite(string text, long seq)
        {
            try
            {
                WriteAtomic(mainPath, text, seq);
                LastError = null;
            }
            catch (Exception e)
            {
                LastError = "write: " + e.Message;
                Debug.LogWarning("Renrovia: could not save progress: " + e.Message);
                dirty = true;        // keep it in memory and try again on the next tick
            }
        }

        static void WriteAtomic(string path, string text, long seq)
        {
            lock (ioLock)
            {
                // Sequence numbers only grow, so any write with a number at or below the last one
                // that landed is older than what is on disk and is skipped. The check and the
                // update share ioLock with the file steps, so the synchronous and background paths
                // cannot interleave.
                if (seq <= writtenSeq) return;   // a newer write already landed
                writtenSeq = seq;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                string backup = path + ".bak";
                // The encoder writes no BOM, so the bytes match what the hash covered. FNV runs
                // over UTF-16 chars, and the UTF-8 read gives back the same string.
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                                               4096, FileOptions.WriteThrough))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) forces the data to disk before the rename, so a crash can only
                    // leave a complete tmp or the old file behind.
                    fs.Flush(true);
                }
                if (File.Exists(path))
                {
                    // File.Replace swaps the files in one step and keeps the previous save as
                    // .bak.
                    try { File.Replace(tmp, path, backup, true); return; }
                    catch (Exception)
                    {
                        // A .bak can be locked (AV, editor preview); never let the backup
                        // step cost us the save itself.
                        try { File.Copy(path, backup, true); } catch (Exception) { }
                        // If Replace fails, the old save is copied to .bak (where it can be
                        // written) before it is deleted, so a crash between the Delete and the
                        // Move still leaves the complete .tmp, and the .bak, for Load to recover
                        // from.
                        File.Delete(path);
                    }
                }
                File.Move(tmp, path);
            }
        }

        #endregion

        #region Small utilities

        /// <summary>FNV-1a over the JSON payload: catches truncation and half-writes, which
        /// JsonUtility.FromJson cannot tell apart from valid data.</summary>
        static string Hash(string s)
        {
            uint h = 2166136261u;
            // These are the 32-bit FNV-1a offset basis and prime. The uint multiply wraps on
            // purpose.
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            return h.ToString("x8");
        }

        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        /// <summary>Wipes every score but keeps achievements; legacy PlayerPrefs keys are
        /// cleared too so old scores are not adopted again.</summary>
        public static void ResetAll()
        {
            // Keeping the same achievements list means existing references to it stay valid.
            List<string> ach = data != null ? data.achievements : new List<string>();
            data = new ProgressData { version = CurrentVersion, createdUtc = Now(), achievements = ach };
            index.Clear();
            try
            {
                string[] keys = { "Renrovia.Best", "Renrovia.BestPractice", "Renrovia.Coins",
                                  "Renrovia.Completed", "Renrovia.Attempts" };
                foreach (string k in keys) PlayerPrefs.DeleteKey(k);
                // Per-level keys are cleared only for levels in the catalog. Keys for ids outside
                // it could still be adopted later.
                foreach (LevelEntry e in LevelCatalog.Load().levels)
                    if (e != null)
                    {
                        PlayerPrefs.DeleteKey("Renrovia.Best." + e.id);
                        PlayerPrefs.DeleteKey("Renrovia.BestPractice." + e.id);
                        PlayerPrefs.DeleteKey("Renrovia.Coins." + e.id);
                        PlayerPrefs.DeleteKey("Renrovia.Completed." + e.id);
                    }
            }
            catch (Exception) { }
            RequestFlush();
        }

        #endregion

        #region Save pump

        static void EnsurePump()
        {
            if (!Application.isPlaying || ProgressPump.Instance != null) return;
            var go = new GameObject("Renrovia progress") { hideFlags = HideFlags.HideInHierarchy };
            UnityEngine.Object.DontDestroyOnLoad(go);
            ProgressPump.Instance = go.AddComponent<ProgressPump>();
        }

        internal static void PumpTick()
        {
            if (ReadOnly) return;
            float now = Time.unscaledTime;
            if (dirty)
            {
                // While dirty, the first tick writes right away, and after that at most once every
                // 3 s. RequestFlush sets nextFlushAt to 0 to skip the wait.
                if (now < nextFlushAt) return;
                nextFlushAt = now + FlushInterval;
                // A full write also saves play time, so the soft timer restarts here.
                nextSoftFlushAt = now + SoftFlushInterval;
                Flush();
            }
            else if (softDirty && now >= nextSoftFlushAt)
            {
                nextSoftFlushAt = now + SoftFlushInterval;
                Flush();
            }
        }
        #endregion
    }

    /// <summary>Hidden host used to drive saves and platform pause hooks.</summary>
    public sealed class ProgressPump : MonoBehaviour
    {
        internal static ProgressPump Instance;

        void Update() { Progress.PumpTick(); }

        void OnApplicationPause(bool paused)
        {
            // On pause the platform may kill the process without further callbacks, so the write
            // must finish before this returns.
            if (paused) Progress.Flush(sync: true);
        }

        void OnApplicationFocus(bool focus)
        {
            // Losing focus is less final than a pause, so this write stays on the background path
            // and does not block the frame.
            if (!focus) Progress.Flush();
        }

        void OnApplicationQuit() { Progress.Flush(sync: true); }

        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
