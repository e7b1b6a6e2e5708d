/*
 * Tests the results card. Progress.RunCleared reports what the clear changed, and
 * Achievements.TakeNew lists what it unlocked. The card should show only the news the run earned,
 * and the shown lines are adjusted for practice and zen runs. Each test resets onto its own home,
 * loads a fresh save and drains pending achievements before building the card. After that, only
 * unlocks earned inside the test appear. The Clear helper records a clear the way the game does
 * and hands the result to Show. Skip, or a press in the running game, makes every line visible at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    // The clear card as the game fills it: the ClearInfo from Progress.RunCleared and the unlocks
    // drained by Achievements.TakeNew, shown under an orthographic camera.
    public class ResultsScreenTests : IDisposable
    {
        readonly string home = Directory.CreateTempSubdirectory("renrovia-results-").FullName;
        readonly ResultsScreen results;
        /// <summary>
        /// Passed to TakeNew on each Clear call.
        /// </summary>
        readonly List<Achievements.Def> newAch = new List<Achievements.Def>();

        /// <summary>
        /// 300 of 312 notes shows as 96% and grade A. CoinMask 5 (binary 101) has two bits set,
        /// which shows as COINS 2/3.
        /// </summary>
        static readonly RunStats Run = new RunStats
            { Notes = 300, NoteCount = 312, BestStreak = 120, CoinMask = 5, Percent = 1f, Doves = 3, Clean = true };

        public ResultsScreenTests()
        {
            EngineLoop.Reset(home);
            Gfx.Init();
            Progress.Load();
            // Drains anything already pending, so the card lists only unlocks earned by this test.
            Achievements.TakeNew();
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = 6.2f;
            results = ResultsScreen.Create(cam);
        }

        public void Dispose() { Directory.Delete(home, true); }

        string[] Shown() => results.GetComponentsInChildren<BlockText>(false).Select(b => b.Text).ToArray();

        // Clears the song as the game does and shows the card with what it reports.
        void Clear(bool practice = false, bool journey = true, bool zen = false, int attempts = 4)
        {
            // Must run before Show, because the card's news comes from the ClearInfo it returns.
            var info = Progress.RunCleared("bitrush", practice, Run);
            results.Show(new ResultsScreen.Data
            {
                Practice = practice, SongTitle = "Bit Rush", Notes = Run.Notes, NoteCount = Run.NoteCount,
                BestStreak = Run.BestStreak, DovesHome = Run.Doves, Journey = journey, Extra = null,
                CoinMask = Run.CoinMask, Attempts = attempts, Zen = zen, Clear = info,
                Pal = Palette.Make("201040", "080410", "66e0ff", "ff66cc", "3040a0"),
                NewAchievements = Achievements.TakeNew(newAch)
            });
        }

        /// <summary>BIT RUSH from the title, flown to its end by the autopilot as -autotest flies it.</summary>
        [Fact]
        public void ClearInTheRunningGame_ShowsTheRunsFigures_APressShowsThemAll_TheNextOpensTheSongSelect()
        {
            var game = GameTests.StartFromTheTitle();
            // The autopilot flies the whole song.
            game.Sim.AutoUntil = int.MaxValue;
            var card = (ResultsScreen)Game.Field("results");
            // Polls in half-second waits, up to 400 of them (200 seconds), until the card appears.
            for (int i = 0; i < 400 && !card.Visible; i++) Game.Wait(0.5f);

            Assert.Equal("Complete", Game.State);
            // The card is visible but not fully revealed until a press.
            Assert.False(card.Ready);
            int n = game.Level.NoteCount, doves = ((Flock)Game.Field("flock")).Count;
            Assert.Equal(n, game.Sim.Notes);
            Game.Tap("space");
            Assert.True(card.Ready);
            string[] shown = Game.Texts();
            // Compared from "CLEAR" onward, so any text drawn before it on screen is ignored.
            Assert.Equal(new[]
            {
                "CLEAR", "BIT RUSH", $"NOTES {n} / {n}   100%   S", $"BEST STREAK {n}", $"DOVES HOME {doves}",
                "COINS 3/3   +3 BANKED", "ATTEMPT 1",
                "FIRST CLEAR", "NEW BEST ACCURACY", "NEW GRADE S", "NEW BEST DOVES",
                "* FIRST FLIGHT", "* HALFWAY THERE", "* TOUCHDOWN", "* S RANK", "* UNBROKEN", "* TREASURE HUNTER",
                Controls.ContinuePrompt,
            }, shown.Skip(Array.IndexOf(shown, "CLEAR")));
            Assert.Equal(1, Progress.Peek("bitrush").clears);

            // The second press closes the card and opens the song select on the song just cleared.
            Game.Tap("space");
            Assert.False(card.Visible);
            Assert.Equal("Title", Game.State);
            var select = (SongSelect)Game.Field("songSelect");
            Assert.True(select.IsOpen);
            Assert.Equal("bitrush", select.Chosen.id);
            Assert.Contains("CLEAR   COINS 3/3", Game.Texts());
        }

        [Fact]
        public void RepeatClear_ShowsNoNewsItDidNotEarn()
        {
            Clear();
            // The second clear changes no record. With journey false, the expected card shows no
            // firsts, no bank line and no achievements.
            Clear(journey: false);
            results.Skip();
            Assert.Equal(new[]
            {
                "CLEAR", "BIT RUSH", "NOTES 300 / 312   96%   A", "BEST STREAK 120", "DOVES HOME 3",
                "COINS 2/3", "ATTEMPT 4", Controls.ContinuePrompt,
            }, Shown());
        }

        [Fact]
        public void PracticeAndZen_ShowWhatFitsThem()
        {
            // Practice shows PRACTICE CLEAR, no grade letter, and its own REHEARSAL achievement.
            Clear(practice: true, journey: false);
            results.Skip();
            Assert.Equal(new[]
            {
                "PRACTICE CLEAR", "BIT RUSH", "NOTES 300 / 312   96%", "BEST STREAK 120", "DOVES HOME 3",
                "COINS 2/3", "ATTEMPT 4", "* FIRST FLIGHT", "* REHEARSAL", Controls.ContinuePrompt,
            }, Shown());

            // A zen clear reports FLOWN and its attempts as FALLS, in place of the ATTEMPT line.
            Clear(journey: false, zen: true, attempts: 2);
            results.Skip();
            Assert.Contains("FLOWN", Shown());
            Assert.Contains("FALLS 2", Shown());
            Assert.DoesNotContain("ATTEMPT 2", Shown());
        }
    }
}
