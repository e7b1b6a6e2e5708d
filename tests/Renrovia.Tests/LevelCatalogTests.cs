/*
 * Tests how LevelCatalog loads: the fallback when the catalog is missing, empty or broken, how
 * unknown ids are resolved, and B sides derived from A-side entries. Each test points
 * EngineLoop.DataPath at its own temporary folder and clears the catalog's cached result through
 * reflection. Without that reset, Load would return whatever an earlier test loaded. Write places
 * JSON files under the current DataPath, as path plus ".json". Dispose puts back the path that was
 * current at construction, clears the cache again and deletes the folder, so later tests reload
 * from the shipped data.
 */
using System;
using System.IO;
using System.Reflection;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    // Each test reads its own data folder; the shipped one and a fresh catalog come back after.
    public class LevelCatalogTests : IDisposable
    {
        /// <summary>
        /// Read when the field initialises, which happens before the constructor body replaces it.
        /// </summary>
        readonly string shipped = EngineLoop.DataPath;
        readonly string data = Directory.CreateTempSubdirectory("renrovia-data-").FullName;

        /// <summary>
        /// The cache is cleared before DataPath moves, so the next Load reads from the new folder.
        /// </summary>
        public LevelCatalogTests() { ForgetCatalog(); EngineLoop.DataPath = data; }

        public void Dispose()
        {
            EngineLoop.DataPath = shipped;
            ForgetCatalog();
            Directory.Delete(data, true);
        }

        // LevelCatalog.Load keeps its first result for the whole process.
        static void ForgetCatalog() =>
            typeof(LevelCatalog).GetField("cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        /// <summary>
        /// path has no extension; the file goes to DataPath/path.json, creating any subfolders it
        /// needs.
        /// </summary>
        static void Write(string path, string json)
        {
            string file = Path.Combine(EngineLoop.DataPath, path + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
        }

        [Theory]
        [InlineData(null)]                 // no catalog resource
        [InlineData("{\"levels\":[]}")]    // a catalog with no levels
        [InlineData("{\"levels\":[")]      // one that does not parse
        public void Load_FallsBackToBitRush(string catalog)
        {
            // For the null case nothing is written, so there is no catalog file at all.
            if (catalog != null) Write(LevelCatalog.Resource, catalog);
            LevelCatalog c = LevelCatalog.Load();

            // All three inputs must give exactly one level, the built-in BIT RUSH entry.
            LevelEntry only = Assert.Single(c.levels);
            Assert.Equal("bitrush", only.id);
            Assert.Equal("BIT RUSH", only.title);
            Assert.Equal("Levels/bitrush_map", only.map);
            Assert.Equal("music/BitRush", only.music);
            Assert.Null(c.Find("no_such_song"));
            // Find returns null for an unknown id, but Get falls back to the only level.
            Assert.Same(only, c.Get("no_such_song"));
        }

        [Fact]
        public void Get_GivesTheDefaultLevelForAnUnknownId_ElseTheFirst()
        {
            Write(LevelCatalog.Resource, "{\"levels\":[{\"id\":\"a\"},{\"id\":\"bitrush\"}]}");
            LevelCatalog c = LevelCatalog.Load();
            // bitrush is the second entry, yet Get picks it for both an unknown id and null.
            Assert.Equal("bitrush", c.Get("zzz").id);
            Assert.Equal("bitrush", c.Get(null).id);

            // Cleared again because Load kept the first catalog. The new subfolder holds a catalog
            // without bitrush.
            ForgetCatalog();
            EngineLoop.DataPath = Path.Combine(data, "other");
            Write(LevelCatalog.Resource, "{\"levels\":[{\"id\":\"a\"},{\"id\":\"b\"}]}");
            // Without bitrush, an unknown id gets the first entry, "a".
            Assert.Equal("a", LevelCatalog.Load().Get("zzz").id);
        }

        [Fact]
        public void BSide_IsItsASideUnderASuffix_AndSharesItsProgress()
        {
            Write(LevelCatalog.Resource, "{\"levels\":[{\"id\":\"a\",\"title\":\"Song A\",\"artist\":\"Zaltavo\"," +
                "\"map\":\"Levels/a_map\",\"music\":\"music/A\",\"hidden\":true,\"gainDb\":-6}]}");
            // The map has no title, so the map's title is taken from the entry it is loaded for.
            Write("Levels/a_map", "{\"bpm\":120,\"sections\":[{\"name\":\"All\",\"startBar\":0,\"endBar\":8,\"style\":\"verse\"}]}");
            LevelCatalog c = LevelCatalog.Load();

            // "a.b" is not in the catalog; it is derived from "a" by its suffix.
            LevelEntry b = c.Find("a.b");
            Assert.Equal("a.b", b.id);
            // The B side's title is the A side's title upper-cased with "  B-SIDE" appended.
            Assert.Equal("SONG A  B-SIDE", b.title);
            Assert.Equal(("Zaltavo", "Levels/a_map", "music/A", -6f), (b.artist, b.map, b.music, b.gainDb));
            Assert.False(b.hidden);                         // even when its A side is hidden
            // An unknown base id gives no B side either.
            Assert.Null(c.Find("z.b"));
            Assert.True(LevelCatalog.IsVersion("a.b"));
            Assert.False(LevelCatalog.IsVersion("a"));
            Assert.Equal("a", LevelCatalog.BaseId("a.b"));
            Assert.Equal("a", LevelCatalog.BaseId("a"));

            SongMap bMap = LevelCatalog.LoadMap(b), aMap = LevelCatalog.LoadMap(c.Find("a"));
            // Both maps carry level id "a", so progress recorded by map is shared between the two
            // sides.
            Assert.Equal("a", bMap.levelId);
            Assert.Equal("a", aMap.levelId);
            Assert.Equal("SONG A  B-SIDE", bMap.title);     // a map without a title takes the entry's
            Assert.Equal("Song A", aMap.title);
        }
    }
}
