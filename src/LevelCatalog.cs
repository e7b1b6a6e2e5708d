/*
 * Loads the level list once from a bundled JSON resource and caches it statically, falling back to
 * one built-in entry when the resource is missing, unparsable or has no levels. B-side entries are
 * never stored: ids ending in ".b" are built on request from their base entry. Get layers its
 * fallbacks on top of Find, and LoadMap and LoadMusic then load the chosen entry's assets from
 * Resources.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    // 關卡清單 — 每筆記 id + 顯示字串 + 兩個資產（地圖／音樂）。
    // 清單由 Resources 內建 JSON 載入，讀不到或為空時退回內建的單一關卡。
    [Serializable]
    public sealed class LevelEntry
    {
        public string id, title, artist;
        public string map;                 // Resources 路徑
        public string music;               // Resources 路徑
        public bool hidden;                // true = 一般歌單不列
        public float gainDb;               // 音量補償（dB，0 = 原音量）
        /// <summary>
        /// Positive gainDb is clamped to 0 before the dB-to-linear conversion, so Gain stays at or
        /// below 1. For example, -6 dB gives 10^(-0.3), about 0.50, and +3 dB gives 1.0.
        /// </summary>
        public float Gain => Mathf.Pow(10f, Mathf.Min(0f, gainDb) / 20f);   // 只往下拉——不削頂、不封頂
    }

    [Serializable]
    public sealed class LevelCatalog
    {
        public LevelEntry[] levels;

        public const string Resource = "Levels/catalog";          // Resources 內建 JSON
        public const string DefaultId = "bitrush";
        public static LevelCatalog Load()
        {
            // After the first call, every caller shares this same instance, so later changes to
            // the resource are not picked up.
            if (cached != null) return cached;
            LevelCatalog c = null;
            var ta = Resources.Load<TextAsset>(Resource);
            if (ta != null) try { c = JsonUtility.FromJson<LevelCatalog>(ta.text); }
                catch (Exception e) { Debug.LogWarning($"Renrovia: bad {Resource}: {e.Message}"); }
            // This also catches JSON that parses but has no "levels" array, or an empty one.
            if (c == null || c.levels == null || c.levels.Length == 0)
                c = new LevelCatalog { levels = new[] { BitRushEntry() } };
            cached = c;
            return c;
        }
        public static LevelEntry BitRushEntry() => new LevelEntry {
            id = DefaultId, title = "BIT RUSH", artist = "",
            map = "Levels/bitrush_map", music = "music/BitRush", hidden = false,
        };

        public List<LevelEntry> Visible(bool includeHidden = false)
        {
            var list = new List<LevelEntry>();
            foreach (var e in levels)
                if (e != null && (includeHidden || !e.hidden)) list.Add(e);
            return list;
        }

        // B 面 — 任何關卡 id 加上 VersionSuffix 即為其 B 面：
        // 顯示字串附 B-SIDE 後綴、地圖音樂沿用 A 面。
        public const string VersionSuffix = ".b";
        static LevelCatalog cached;   // Load 快取
        public static bool IsVersion(string id) =>
            id != null && id.EndsWith(VersionSuffix, StringComparison.Ordinal);
        public static string BaseId(string id) =>
            IsVersion(id) ? id.Substring(0, id.Length - VersionSuffix.Length) : id;
        /// <summary>
        /// Each call builds a fresh entry, so two B-side lookups return different objects.
        /// </summary>
        public LevelEntry VersionOf(LevelEntry e) => e == null ? null : new LevelEntry {
            id = e.id + VersionSuffix,
            title = (e.title ?? e.id).ToUpperInvariant() + "  B-SIDE",
            artist = e.artist, map = e.map, music = e.music,
            hidden = false, gainDb = e.gainDb,
        };
        public LevelEntry Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // For example, "x.b" looks up "x" and wraps it. An unknown base gives null through
            // VersionOf. "x.b.b" recurses to a B-side of a B-side.
            if (IsVersion(id)) return VersionOf(Find(BaseId(id)));   // B 面以 A 面為本
            foreach (var e in levels) if (e != null && e.id == id) return e;
            return null;
        }
        public LevelEntry Get(string id)
            => Find(id) ?? Find(DefaultId) ?? (levels.Length > 0 ? levels[0] : BitRushEntry());

        public static SongMap LoadMap(LevelEntry e)
        {
            var m = SongMap.Load(e.map);
            if (string.IsNullOrEmpty(m.title)) m.title = e.title;
            m.levelId = BaseId(e.id);   // B 面用同一張圖 —— levelId 一律記 A 面 id
            return m;
        }
        public static AudioClip LoadMusic(LevelEntry e)
            => Resources.Load<AudioClip>(e.music);
    }
}
