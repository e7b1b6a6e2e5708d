/*
 * Campaign gates song progression. It lazily loads a world list from a JSON resource and caches
 * the set of ids the level catalog really loads. Every world query filters songs through that set,
 * so missing songs are ignored. Clear counts and coins from Progress decide whether worlds open,
 * why a song is locked, how the song list is ordered and whether letters are found. Once loaded,
 * both caches are reused by every later call. Movements separately picks view-turn checkpoints for
 * a journey song.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    public static class Campaign
    {
        const string PrefOpen = "Renrovia.SongsOpen";
        public static bool AllOpen
        {
            // A missing pref or a failed read counts as open, so order locks stay off until the
            // player turns them on.
            get { try { return PlayerPrefs.GetInt(PrefOpen, 1) != 0; } catch (Exception) { return true; } }
            set { PlayerPrefs.SetInt(PrefOpen, value ? 1 : 0); }
        }
        public static string OpenLabel => "SONG LOCKS  " + (AllOpen ? "OFF" : "UNLOCK IN ORDER");

        const string LetterSong = "a_letter_sealed_in_salt";
        const string FirstArcadeSong = "bitrush";

        static CampaignData data;
        static HashSet<string> available;

        public static CampaignData Data
        {
            // Falls back to an empty world array when the asset is absent or fails to parse. Null
            // song and hidden arrays become empty ones, so the Array.IndexOf and foreach calls
            // elsewhere need no null checks; boss, interlude and letter can stay null and rely on
            // Has.
            get
            {
                if (data != null) return data;
                var asset = Resources.Load<TextAsset>("Levels/campaign");
                try { data = asset ? JsonUtility.FromJson<CampaignData>(asset.text) : null; }
                catch (Exception e) { Debug.LogWarning("Renrovia campaign: " + e.Message); }
                if (data == null) data = new CampaignData { worlds = new WorldData[0] };
                foreach (var w in data.worlds)
                {
                    if (w.songs == null) w.songs = new string[0];
                    if (w.hidden == null) w.hidden = new string[0];
                }
                return data;
            }
        }

        // every id the catalog actually loads
        static void EnsureAvailable()
        {
            // Filled from the catalog on first use. A campaign id the catalog lacks then fails Has
            // and drops out of every list and count below.
            if (available != null) return;
            available = new HashSet<string>();
            foreach (var e in LevelCatalog.Load().levels)
                if (e != null && !string.IsNullOrEmpty(e.id)) available.Add(e.id);
        }
        static bool Has(string id)
        {
            EnsureAvailable();
            return !string.IsNullOrEmpty(id) && available.Contains(id);
        }

        /// <summary>
        /// The result lists regular songs first, then hidden songs if asked, then the boss and the
        /// interlude, each only if available; duplicates are kept.
        /// </summary>
        public static List<string> SongsOf(WorldData w, bool includeHidden = false)
        {
            var list = new List<string>();
            foreach (var s in w.songs) if (Has(s)) list.Add(s);
            if (includeHidden) foreach (var s in w.hidden) if (Has(s)) list.Add(s);
            if (Has(w.boss)) list.Add(w.boss);
            if (Has(w.interlude)) list.Add(w.interlude);
            return list;
        }

        static int Cleared(string id) => Progress.Peek(id).clears;

        /// <summary>
        /// When the world has an available boss, clearing the boss alone finishes it. Otherwise
        /// every available regular song must be cleared, and a world with none counts as done;
        /// hidden songs never count.
        /// </summary>
        static bool WorldDone(int wi)
        {
            var w = Data.worlds[wi];
            if (Has(w.boss)) return Cleared(w.boss) > 0;
            var songs = SongsOf(w, false);
            int n = 0;
            foreach (var s in songs) if (Cleared(s) > 0) n++;
            return songs.Count == 0 || n >= songs.Count;
        }

        // a world opens when everything before it is done
        public static bool WorldOpen(int wi)
        {
            // Secret worlds open only when at least one letter exists and all are found. Other
            // worlds recurse back to the nearest earlier non-secret world, so with worlds 0, 1
            // (secret) and 2, world 2 needs world 0 open and done, and world 1 is skipped.
            if (AllOpen) return true;
            if (Data.worlds[wi].secret)
                return LettersFound() >= LettersTotal() && LettersTotal() > 0;
            for (int p = wi - 1; p >= 0; p--)
                if (!Data.worlds[p].secret) return WorldOpen(p) && WorldDone(p);
            return true;
        }

        // world-list breaks fold every world with the same group into one page
        public static int GroupHead(int wi)
        {
            var ws = Data.worlds;
            // Out-of-range indices and ungrouped worlds are their own head; otherwise the first
            // world with the same group is the head.
            if (wi < 0 || wi >= ws.Length || string.IsNullOrEmpty(ws[wi].group)) return wi;
            for (int j = 0; j < wi; j++)
                if (ws[j].group == ws[wi].group) return j;
            return wi;
        }
        // every song of the folded group, in list order
        public static List<string> GroupSongs(int wi)
        {
            // With groups "a", "" and "a", GroupSongs(2) has head 0 and collects worlds 0 and 2;
            // world 1 is its own head and is left out.
            var list = new List<string>();
            var ws = Data.worlds; int head = GroupHead(wi);
            for (int j = 0; j < ws.Length; j++)
                if (j == head || (head >= 0 && GroupHead(j) == head)) list.AddRange(SongsOf(ws[j]));
            return list;
        }

        // which world a song belongs to, or -1 for the free arcade songs
        public static int WorldIndexOf(string id)
        {
            // If an id appears in several worlds, the first one wins.
            var ws = Data.worlds;
            for (int wi = 0; wi < ws.Length; wi++)
            {
                var w = ws[wi];
                if (w.boss == id || w.interlude == id || Array.IndexOf(w.songs, id) >= 0 || Array.IndexOf(w.hidden, id) >= 0) return wi;
            }
            return -1;
        }
        public static bool IsBoss(string id)
        {
            int wi = WorldIndexOf(id);
            return wi >= 0 && Data.worlds[wi].boss == id;
        }

        public struct SongStatus
        {
            public bool InJourney, Boss, Interlude, Locked, Hidden;
            public int World;          // 0-based world index
            public string WorldName, Reason;
        }

        public static SongStatus Status(string id)
        {
            // A version id takes the status of its base song, with " B-SIDE" appended to the world
            // name and the boss flag cleared.
            if (LevelCatalog.IsVersion(id))
            {
                var vst = Status(LevelCatalog.BaseId(id));
                vst.WorldName += "  B-SIDE";
                vst.Boss = false;
                return vst;
            }
            var s = new SongStatus { World = WorldIndexOf(id), WorldName = "ARCADE", Reason = "" };
            if (s.World < 0) return s;
            var w = Data.worlds[s.World];
            s.InJourney = true;
            s.WorldName = w.name;
            s.Boss = w.boss == id;
            s.Interlude = w.interlude == id;
            s.Hidden = Array.IndexOf(w.hidden, id) >= 0;
            // Hidden songs and the all-open mode skip every lock check below.
            if (AllOpen || s.Hidden) return s;

            if (!WorldOpen(s.World))
            {
                s.Locked = true;
                s.Reason = w.secret ? "FIND THE HIDDEN LETTERS" : "FINISH THE WORLD BEFORE " + w.name;
                return s;
            }
            var songs = new List<string>();
            foreach (var sid in w.songs) if (Has(sid)) songs.Add(sid);
            int clearedCount = 0;
            foreach (var sid in songs) if (Cleared(sid) > 0) clearedCount++;

            if (s.Boss)
            {
                // A boss with 4 available regular songs and 1 cleared needs 4, so the reason reads
                // "CLEAR 3 MORE IN" plus the world name; past six songs, six clears are enough.
                int need = Math.Min(6, songs.Count);
                if (clearedCount < need) { s.Locked = true; s.Reason = "CLEAR " + (need - clearedCount) + " MORE IN " + w.name; }
                return s;
            }
            if (s.Interlude)
            {
                // An interlude stays locked until the boss is cleared, but only when the world has
                // an available boss.
                if (Has(w.boss) && Cleared(w.boss) == 0) { s.Locked = true; s.Reason = "AFTER THE BOSS"; }
                return s;
            }
            // song N needs the songs before it done; allow one song of slack
            int idx = songs.IndexOf(id);
            // With songs A to E and only A cleared, clearedCount is 1. C at index 2 stays open. D
            // at index 3 is checked, and with B and C both uncleared it locks. An id not in the
            // list has index -1 and never locks.
            if (idx >= clearedCount + 2 && Cleared(id) == 0)
            {
                var behind = 0;
                for (int j = 0; j < idx; j++) if (Cleared(songs[j]) == 0) behind++;
                if (behind >= 2) { s.Locked = true; s.Reason = "CLEAR THE SONGS BEFORE IT"; }
            }
            return s;
        }

        public static bool HasLetter(string songId)
        {
            foreach (var w in Data.worlds) if (w.letter == songId && Has(songId)) return true;
            return false;
        }
        /// <summary>
        /// Found only when the three lowest bits of the song's coins are all set.
        /// </summary>
        public static bool LetterFound(string songId) => (Progress.Peek(songId).coins & 7) == 7;

        public static int LettersTotal()
        {
            int n = 0;
            // Counts worlds whose letter song is set and available; LettersFound adds the found
            // check on top of the same test.
            foreach (var w in Data.worlds) if (!string.IsNullOrEmpty(w.letter) && Has(w.letter)) n++;
            return n;
        }
        public static int LettersFound()
        {
            int n = 0;
            foreach (var w in Data.worlds) if (!string.IsNullOrEmpty(w.letter) && Has(w.letter) && LetterFound(w.letter)) n++;
            return n;
        }
        public static bool CarriesLetter => Progress.Peek(LetterSong).clears > 0;

        // sum of best doves over every song
        public static int LifetimeDoves()
        {
            int n = 0;
            // Ids that contain a dot are skipped and null records are ignored.
            foreach (var r in Progress.Data.levels) if (r != null && r.id != null && !r.id.Contains(".")) n += r.bestDoves;
            return n;
        }

        // The song list walks each world in order, then the remaining songs;
        // a cleared world song is followed by its other version.
        public static List<LevelEntry> Order(List<LevelEntry> entries)
        {
            // When ids repeat, the last entry wins. The done set keeps each id to one place in the
            // result.
            var by = new Dictionary<string, LevelEntry>();
            foreach (var e in entries) if (e != null && e.id != null) by[e.id] = e;
            var list = new List<LevelEntry>();
            var done = new HashSet<string>();
            for (int wi = 0; wi < Data.worlds.Length; wi++)
            {
                var w = Data.worlds[wi];
                // A secret world left shut adds nothing to the list, nor to the remaining songs.
                if (w.secret && !WorldOpen(wi))         // the letter hunt stays a surprise
                {
                    // These ids go into done without being listed, so the leftover loop below
                    // cannot add them back as arcade songs.
                    foreach (var s in SongsOf(w)) done.Add(s);
                    continue;
                }
                foreach (var s in SongsOf(w))
                    if (by.TryGetValue(s, out var e) && done.Add(s)) list.Add(e);
            }
            // The named arcade song, if present and not yet placed, leads the remaining songs,
            // which then follow in input order.
            if (by.TryGetValue(FirstArcadeSong, out var first) && done.Add(first.id)) list.Add(first);
            foreach (var e in entries) if (e != null && e.id != null && done.Add(e.id)) list.Add(e);
            var lc = LevelCatalog.Load();
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                // Only journey songs cleared at least once get their version inserted right after
                // them. The i++ below steps over the inserted version, so it is not expanded
                // again. A version already listed stays where it is, because done rejects it.
                if (LevelCatalog.IsVersion(e.id) || WorldIndexOf(e.id) < 0 || Progress.Peek(e.id).clears == 0) continue;
                var v = lc.VersionOf(e);
                if (!done.Add(v.id)) continue;
                list.Insert(i + 1, v);
                i++;
            }
            return list;
        }

        // turns that move the view, dealt at the checkpoints nearest to section starts,
        // none in boss songs or arcade songs. Three to six a song.
        public static List<int> Movements(Level level, SongMap map, string id)
        {
            var list = new List<int>();
            if (level == null || map?.sections == null || IsBoss(id) || WorldIndexOf(id) < 0) return list;
            var cps = new List<int>();
            foreach (var e in level.Ents) if (e.Kind == EntKind.Checkpoint) cps.Add(e.Step);
            if (cps.Count == 0) return list;
            int total = Math.Max(1, level.FinishStep);
            // The count scales with duration at about one turn per 40 units, so a duration of 200
            // gives 5 turns.
            var want = Mathf.Clamp(Mathf.RoundToInt((float)(map.duration / 40.0)), 3, 6);
            for (int i = 1; i <= want; i++)
            {
                double frac = (double)i / (want + 1);
                // With FinishStep 1000 and 3 wanted, the targets are 250, 500 and 750. Each one
                // snaps to the nearest section start within 12% of the total, or else keeps the
                // raw target, and then to the nearest checkpoint.
                int target = (int)(total * frac), near = target; double best = double.MaxValue;
                foreach (var s in map.sections)
                {
                    int step = level.StepAtBar(s.startBar);
                    double d = Math.Abs(step - target);
                    if (d < best && d < total * 0.12) { best = d; near = step; }
                }
                int pick = -1; double bestd = double.MaxValue;
                foreach (var cp in cps)
                {
                    double d = Math.Abs(cp - near);
                    if (d < bestd) { bestd = d; pick = cp; }
                }
                // Picks in the first or last 12% of the song, or already taken, are dropped, so
                // fewer than the wanted count can be returned.
                if (pick < 0 || pick < total * 0.12 || pick > total * 0.88 || list.Contains(pick)) continue;
                list.Add(pick);
            }
            list.Sort();
            return list;
        }
    }
}
