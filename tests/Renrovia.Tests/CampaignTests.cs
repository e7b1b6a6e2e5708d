using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    // The shipped catalog and campaign; each test starts a fresh save with the song locks on.
    public class CampaignTests : IDisposable
    {
        readonly string home = Directory.CreateTempSubdirectory("renrovia-campaign-").FullName;

        public CampaignTests()
        {
            EngineLoop.Reset(home);
            Progress.Load();
            Campaign.AllOpen = false;
        }

        public void Dispose() { Directory.Delete(home, true); }

        // A normal clear as the game records it at the finish.
        static void Clear(string id, int coins = 0) =>
            Progress.RunCleared(id, false, new RunStats { CoinMask = coins, Percent = 1f, Clean = true });

        static string Locked(string id) => Campaign.Status(id).Locked ? Campaign.Status(id).Reason : null;

        [Fact]
        public void CatalogAndCampaignLoad_AndEveryEntryBuildsALevelItsMusicCovers()
        {
            LevelCatalog catalog = LevelCatalog.Load();
            WorldData[] worlds = Campaign.Data.worlds;
            Assert.True(worlds.Length > 0);
            foreach (WorldData w in worlds)
            {
                // Every id a world names is in the catalog.
                int named = w.songs.Length + w.hidden.Length + (w.boss != null ? 1 : 0) + (w.interlude != null ? 1 : 0);
                Assert.Equal(named, Campaign.SongsOf(w, true).Count);
            }
            // The worlds and songs the code ties its set pieces to.
            foreach (string id in new[] { "first_light", "home", "hollow", "carnival", "stillwater", "tidelands", "night_drive", "storm" })
                Assert.Contains(worlds, w => w.id == id && !w.secret && w.boss != null);
            foreach (string id in new[] { "flight_school", "a_letter_sealed_in_salt", "home_is_here", "horizon_home", "obliterate", "seagulls", "feather", "no_escape" })
                Assert.NotNull(catalog.Find(id));
            Assert.Contains(worlds, w => w.calm);
            Assert.Contains(worlds, w => w.secret);

            // As Boot builds a song with the default cards.
            LevelGen.Tier = 1; LevelGen.Featherweight = false; LevelGen.Mirror = false;
            foreach (LevelEntry e in catalog.levels)
            {
                SongMap map = LevelCatalog.LoadMap(e);
                Level level = LevelGen.Build(map, 20261113);
                Assert.True(LevelGen.Verify(level), e.id);
                Assert.True(level.FinishStep > level.ControlStep, e.id);
                Assert.True(LevelCatalog.LoadMusic(e).length >= map.duration, e.id);
            }
            Assert.Equal("school", LevelCatalog.LoadMap(catalog.Find("flight_school")).plan.source);
        }

        /// <summary>Boots the game, finds the song in the song select opened from PLAY, and plays it.</summary>
        static void PlayFromTheSongSelect(string id)
        {
            Game.Boot();
            Game.Wait(0.5f);
            Game.Tap("enter");
            Game.Wait(0.5f);
            var select = (SongSelect)Game.Field("songSelect");
            for (int i = 0; i < 60 && select.Chosen.id != id; i++) Game.Tap("downArrow");
            Game.Tap("space");
        }

        /// <summary>The autopilot flies the rest of the song, up to the results' continue prompt.</summary>
        static void AutopilotToTheResults()
        {
            Game.Current.Sim.AutoUntil = int.MaxValue;
            for (int i = 0; i < 300 && !Game.Shows(Controls.ContinuePrompt); i++) Game.Wait(0.5f);
        }

        /// <summary>The first world's interlude, which the story always flies as zen, picked in the song
        /// select and flown to its end by the autopilot: the clear is the song's own, so the campaign
        /// counts it and the song list brings its B-side.</summary>
        [Fact]
        public void Interlude_FlownInTheRunningGame_CountsItsClearForTheCampaign()
        {
            string id = Campaign.Data.worlds[0].interlude;
            string title = LevelCatalog.Load().Find(id).title;
            PlayFromTheSongSelect(id);

            // The scene reloads into the song and the run starts as zen.
            Assert.Equal(id, ((LevelEntry)Game.Field("levelEntry")).id);
            Assert.Equal("Playing", Game.State);
            Assert.True(RenroviaGame.ZenMode);
            AutopilotToTheResults();
            Assert.Equal("Complete", Game.State);
            Assert.Equal(1, Progress.Peek(id).clears);
            Assert.DoesNotContain(Progress.Data.levels, r => r.id == id + ".zen");

            // The calm card takes a press once it has faded in; the song select opens.
            Game.Wait(1f);
            Game.Tap("space");
            string[] shown = Game.Texts();
            Assert.Equal(new[] { title, "CLEAR   COINS 3/3", title + "  B-SIDE" },
                shown.Skip(Array.IndexOf(shown, title)).Take(3));
        }

        /// <summary>The first world's boss flown to the finish by the autopilot: every rally whose notes
        /// are all caught is sealed, the last one ending at the finish too; a missed note leaves its
        /// rally open.</summary>
        [Theory]
        [InlineData(false, "RALLIES 3 / 3", 7)]
        [InlineData(true, "RALLIES 2 / 3", 3)]
        public void BossSong_FlownInTheRunningGame_SealsTheRalliesCaughtInFull(bool missLastNote, string banner, int seals)
        {
            string id = Campaign.Data.worlds[0].boss;
            PlayFromTheSongSelect(id);

            Assert.Equal("Playing", Game.State);
            Level level = Game.Current.Level;
            if (missLastNote) level.Ents.Last(e => e.Kind == EntKind.Note && e.Step < level.FinishStep).Y = 100f;
            AutopilotToTheResults();
            Assert.Equal("Complete", Game.State);
            Assert.True(Game.Shows(banner));
            Assert.Equal(seals, Progress.Peek(id).bossSeals);
        }

        [Fact]
        public void SongLocks_OpenInOrder_AsSongsAreCleared()
        {
            WorldData[] worlds = Campaign.Data.worlds;
            WorldData first = worlds[0], next = worlds[1];
            string[] s = first.songs;

            // Two songs of slack, the boss after them, the interlude after the boss; hidden songs
            // are never locked, and the next world waits for this one.
            Assert.Null(Locked(s[0]));
            Assert.Null(Locked(s[1]));
            Assert.Equal("CLEAR THE SONGS BEFORE IT", Locked(s[2]));
            Assert.Equal("CLEAR 3 MORE IN " + first.name, Locked(first.boss));
            Assert.Equal("AFTER THE BOSS", Locked(first.interlude));
            Assert.Null(Locked(first.hidden[0]));
            Assert.Equal("FINISH THE WORLD BEFORE " + next.name, Locked(next.songs[0]));

            Clear(s[0]);
            Assert.Null(Locked(s[2]));
            Assert.Equal("CLEAR 2 MORE IN " + first.name, Locked(first.boss));
            Clear(s[1]);
            Clear(s[2]);
            Assert.Null(Locked(first.boss));
            Assert.NotNull(Locked(next.songs[0]));
            Clear(first.boss);
            Assert.Null(Locked(first.interlude));

            // From there each world opens once the boss of the world before it is cleared.
            var open = new List<WorldData>();
            for (int wi = 1; wi < worlds.Length; wi++)
            {
                WorldData w = worlds[wi];
                if (w.secret) continue;
                Assert.Null(Locked(w.songs[0]));
                foreach (string id in w.songs) Clear(id);
                if (w.boss != null)
                {
                    Assert.Null(Locked(w.boss));
                    Clear(w.boss);
                }
                foreach (string id in Campaign.SongsOf(w)) Assert.Null(Locked(id));
                open.Add(w);
            }
            Assert.Contains(open, w => w.calm);
        }

        [Fact]
        public void SecretWorld_OpensWhenEveryLetterIsFound()
        {
            WorldData secret = Array.Find(Campaign.Data.worlds, w => w.secret);
            var letters = new List<string>();
            foreach (WorldData w in Campaign.Data.worlds) if (!string.IsNullOrEmpty(w.letter)) letters.Add(w.letter);
            Assert.Equal(letters.Count, Campaign.LettersTotal());
            Assert.True(letters.Count > 1);

            // A letter counts once all three of its song's coins are banked.
            Clear(letters[0], 3);
            Assert.Equal(0, Campaign.LettersFound());
            foreach (string id in letters.GetRange(0, letters.Count - 1)) Clear(id, 7);
            Assert.Equal("FIND THE HIDDEN LETTERS", Locked(secret.songs[0]));

            Clear(letters[letters.Count - 1], 7);
            Assert.Equal(letters.Count, Campaign.LettersFound());
            Assert.Null(Locked(secret.songs[0]));
            Assert.Equal("CLEAR " + secret.songs.Length + " MORE IN " + secret.name, Locked(secret.boss));
        }
    }
}
