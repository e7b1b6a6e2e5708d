/*
 * Drives the booted game with key taps and timed waits through the static Game helper, and checks
 * the private state name, the simulation step and the save. Boot shows the title while the default
 * song's simulation keeps stepping. StartFromTheTitle is the shared path into a run: Enter on
 * PLAY, a wait, then Space on the selected song. The run tests then check that an attempt is
 * written to the save and that a death leads to a retry.
 */
using System;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    public class GameTests
    {
        [Fact]
        public void Boot_ShowsTheTitle_WhileTheDefaultLevelFliesItsDemo()
        {
            var game = Game.Boot();

            Assert.Equal("Title", Game.State);
            Assert.Equal("BIT RUSH", game.Map.title);
            Assert.True(game.Level.GateCount > 0);
            Assert.True(Game.Shows("PLAY") && Game.Shows("QUIT"));
            // Records the step before a one-second wait, so a larger step afterwards shows the
            // demo is still flying on the title.
            int step = game.Sim.Step;
            Game.Wait(1f);
            Assert.True(game.Sim.Step > step);
        }

        /// <summary>PLAY opens the song select on the loaded song; a second press flies it.</summary>
        internal static RenroviaGame StartFromTheTitle()
        {
            var game = Game.Boot();
            // The half-second waits give the title, and then the song select, time to take a press
            // before each tap.
            Game.Wait(0.5f);
            Game.Tap("enter");
            Game.Wait(0.5f);
            Game.Tap("space");
            Assert.Equal("Playing", Game.State);
            return game;
        }

        [Fact]
        public void RunFromTheTitle_FlownWithKeys_RecordsAnAttemptInTheSave()
        {
            var game = StartFromTheTitle();
            Game.Wait(1.5f);
            int step = game.Sim.Step;
            // Four flaps, 0.45 s apart, keep the run going, and the step count must still grow.
            for (int i = 0; i < 4; i++) { Game.Tap("space"); Game.Wait(0.45f); }
            Assert.True(game.Sim.Step > step);

            // Quitting and then reading the save back shows the attempt was counted both for the
            // song and in the total.
            Application.Quit();
            Progress.Load();
            Assert.Equal(1, Progress.Level("bitrush").attempts);
            Assert.Equal(1, Progress.Data.totalAttempts);
        }

        [Fact]
        public void Death_LeavesTheDeathScreen_AndAFlapRetriesAsTheNextAttempt()
        {
            var game = StartFromTheTitle();
            Assert.True(Game.Shows("ATTEMPT 1"));
            // Waits one frame at a time, up to 600 frames (10 s at 1/60 s), for a dove left alone
            // to die.
            for (int i = 0; i < 600 && Game.State != "Dead"; i++) Game.Wait(Game.Dt);

            Assert.Equal("Dead", Game.State);
            Assert.False(game.Sim.Alive);
            // After the 0.3 s wait a Space tap must retry, and the run shows the next attempt
            // number.
            Game.Wait(0.3f);
            Game.Tap("space");
            Assert.Equal("Playing", Game.State);
            Assert.True(Game.Shows("ATTEMPT 2"));
        }
    }
}
