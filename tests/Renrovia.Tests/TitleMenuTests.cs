using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    // The title menu played with the keyboard. The title lays its twelve items out in three columns
    // of four (PLAY PRACTICE ALL-SONGS PARTY | ZEN CARDS CUSTOM-SONG OPTIONS | HOW-TO-PLAY
    // ACHIEVEMENTS CREDITS QUIT): up and down step through the list and wrap, left and right go to
    // the same row of the next column.
    public class TitleMenuTests
    {
        /// <summary>Boots the game, waits out the title's guard and moves to an item with the keys given.</summary>
        static RenroviaGame BootAndMove(string keys)
        {
            var game = Game.Boot();
            Game.Wait(0.5f);
            foreach (string key in keys.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Game.Tap(key);
            return game;
        }

        /// <summary>Moves to an item and picks it with Enter.</summary>
        static void Pick(string keys)
        {
            BootAndMove(keys);
            Game.Tap("enter");
            Game.Wait(0.5f);
        }

        [Theory]
        [InlineData("downArrow downArrow downArrow", "P1  PRESS A BUTTON TO JOIN")]  // PARTY: the lobby
        [InlineData("rightArrow", "LENGTH  20 MIN")]                              // ZEN: the zen menu
        [InlineData("rightArrow downArrow", "UPSIDE DOWN  OFF")]                  // CARDS: the modifiers table
        [InlineData("rightArrow downArrow downArrow downArrow", "MUSIC  90%")]    // OPTIONS: the options list
        [InlineData("leftArrow", "TAP TO FLAP.")]                                 // HOW TO PLAY: its page
        [InlineData("leftArrow downArrow", "REACH 25% ON ANY SONG")]              // ACHIEVEMENTS: its page
        [InlineData("upArrow upArrow", "A GAME BY")]                              // CREDITS: its page
        public void TitleItem_OpensItsScreen_AndBackReturnsToTheTitle(string keys, string line)
        {
            Pick(keys);

            Assert.Equal("Title", Game.State);
            Assert.True(Game.Shows(line), string.Join(" | ", Game.Texts()));
            Assert.False(Game.Shows("QUIT"));
            Game.Tap("escape");
            Game.Wait(0.3f);
            Assert.True(Game.Shows("QUIT"));
            Assert.False(Game.Shows(line));
        }

        /// <summary>PLAY and PRACTICE open the song select on the loaded song, ready to fly it in their mode.</summary>
        [Theory]
        [InlineData("", false)]
        [InlineData("downArrow", true)]
        public void PlayAndPractice_OpenTheSongSelect_WhoseFirstPickFliesInTheirMode(string keys, bool practice)
        {
            Pick(keys);

            Assert.True(Game.Shows("ARROWS CHOOSE"));
            Assert.Contains("BIT RUSH", Game.Texts());
            Assert.False(Game.Shows("QUIT"));
            Game.Tap("enter");
            Assert.Equal("Playing", Game.State);
            Assert.Equal(practice, (bool)Game.Field("practice"));
        }

        /// <summary>A changed option is shown at once, kept in PlayerPrefs, saved by Back and read on the next start.</summary>
        [Theory]
        [InlineData("", "leftArrow", "MUSIC  90%", "MUSIC  80%")]
        [InlineData("downArrow downArrow downArrow downArrow", "enter", "RUMBLE  ON", "RUMBLE  OFF")]
        public void Option_ChangedWithTheKeyboard_IsShownAndKeptForTheNextStart(string row, string change, string before, string after)
        {
            const string toOptions = "rightArrow downArrow downArrow downArrow";
            Pick(toOptions);
            foreach (string key in row.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Game.Tap(key);
            Assert.True(Game.Shows(before));

            Game.Tap(change);
            Assert.True(Game.Shows(after), string.Join(" | ", Game.Texts()));
            if (after.StartsWith("MUSIC")) Assert.Equal(0.8f, PlayerPrefs.GetFloat("Renrovia.MusicVol", 0f));
            else Assert.Equal(0, PlayerPrefs.GetInt("Renrovia.Rumble", 1));
            Game.Tap("escape");
            Assert.True(Game.Shows("QUIT"));

            // The next start: a fresh world reading the same save folder.
            EngineLoop.Reset(Application.persistentDataPath);
            Progress.Load();
            EngineLoop.LoadScene("Renrovia");
            EngineLoop.Frame(Game.Dt);
            Game.Wait(0.5f);
            foreach (string key in (toOptions + " enter " + row).Split(' ', StringSplitOptions.RemoveEmptyEntries)) Game.Tap(key);
            Assert.True(Game.Shows(after), string.Join(" | ", Game.Texts()));
        }

        /// <summary>The credits, opened after the longer achievements page, show none of its rows.</summary>
        [Fact]
        public void Credits_OpenedAfterTheAchievements_ShowOnlyTheirOwnRows()
        {
            Pick("leftArrow downArrow");
            Assert.True(Game.Shows("REACH 25% ON ANY SONG"));
            Game.Tap("escape");
            Game.Tap("downArrow");
            Game.Tap("enter");
            Game.Wait(0.5f);

            var own = TextPage.Credits().Select(l => l.Text).Concat(new[] { "CREDITS", "<  BACK" }).ToArray();
            Assert.True(Game.Shows("A GAME BY"));
            Assert.All(Game.Texts(), t => Assert.Contains(t, own));
        }

        /// <summary>A credits link opens on a click on its row, and not once the row has scrolled up
        /// behind the title, out of the window.</summary>
        [Fact]
        public void CreditsLink_OpensOnAClick_OnlyWhileItsRowIsInTheWindow()
        {
            Pick("upArrow upArrow");
            var page = (TextPage)Game.Field("page");
            int row = TextPage.Credits().FindIndex(l => l.Style == TextPage.Style.Link);
            T Field<T>(string name) => (T)typeof(TextPage).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
            // Where the page draws the row: the window top plus its layout offset plus the scroll.
            float RowY() => Field<float>("winTop") + Field<System.Collections.Generic.List<float>>("ys")[row] + Field<float>("scroll");
            string ClickRowAt(float y)
            {
                while (RowY() < y) Game.Wait(Game.Dt);
                // The page's 10.8-unit space fills the screen.
                float x = Field<float>("linkLeft") + 0.9f, halfW = Field<float>("halfW");
                UnityEngine.InputSystem.Mouse.current.position.Set(new Vector2((x / halfW + 1f) / 2f * Screen.width, (RowY() / 5.4f + 1f) / 2f * Screen.height));
                var log = new StringWriter();
                var stdout = Console.Out;
                Console.SetOut(log);
                try { Game.Wait(Game.Dt); Game.Tap("<Mouse>/leftButton"); }
                finally { Console.SetOut(stdout); }
                return log.ToString();
            }

            Assert.Contains("RENROVIA open link: " + TextPage.Credits()[row].Url, ClickRowAt(0f));
            Assert.DoesNotContain("open link", ClickRowAt(4.3f));   // under the title
        }

        /// <summary>
        /// With bots in the party (as -party adds them), a player joins in the lobby with Enter, starts
        /// it and picks the song: the run flies every dove, the bots flapping their own.
        /// </summary>
        [Fact]
        public void Party_WithBots_StartsFromTheLobby_AndTheBotsFly()
        {
            var log = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(log);
            try
            {
                BootAndMove("downArrow downArrow downArrow");
                Party.AddBot();
                Party.AddBot();
                Party.Active = true;
                Game.Tap("enter");
                Game.Wait(0.5f);
                Assert.True(Game.Shows("P1  BOT") && Game.Shows("P2  BOT"));

                Game.Tap("enter");
                Assert.True(Game.Shows("P3  ENTER"));
                Game.Tap("enter");
                Game.Wait(0.5f);
                Assert.True(Game.Shows("ARROWS CHOOSE"));
                Game.Tap("enter");

                Assert.Equal("Playing", Game.State);
                Assert.True((bool)Game.Field("partyRun"));
                var players = ((IList)Game.Field("pp")).Cast<object>()
                    .Select(p => (RunSim)p.GetType().GetField("Sim").GetValue(p)).ToArray();
                Assert.Equal(3, players.Length);
                int step = players[0].Step;
                Game.Wait(4f);
                Assert.True(players[0].Step > step);
                Assert.True(players[0].Flaps > 0 && players[1].Flaps > 0);
                Assert.DoesNotContain("EXCEPTION:", log.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Party.Leave();
            }
        }

        /// <summary>DOVE SCHOOL picked in the song select reloads on it; its first lesson's card shows in the slow-down.</summary>
        [Fact]
        public void FlightSchool_PickedInTheSongSelect_ShowsItsFirstLessonDuringTheSlowDown()
        {
            Pick("");
            Game.Tap("downArrow");
            Game.Tap("enter");
            for (int i = 0; i < 100 && !Game.Shows("TAP TO FLAP. LET GO TO FALL."); i++) Game.Wait(0.1f);

            Assert.Equal("DOVE SCHOOL", Game.Current.Map.title);
            Assert.Equal("Playing", Game.State);
            Assert.Contains("FLAP", Game.Texts());
            Assert.True(Game.Shows("ONE FLAP ON EVERY BEAT KEEPS THE DOVE LEVEL."));
            Assert.Equal(0, (int)Game.Field("schoolSlow"));
        }

        /// <summary>A fall in DOVE SCHOOL: the fresh flight's pre-roll shows the lesson fallen in, which
        /// fades before the count-in.</summary>
        [Fact]
        public void FlightSchool_AfterAFall_ShowsTheLessonAgainDuringThePreRoll()
        {
            Pick("");
            Game.Tap("downArrow");
            Game.Tap("enter");
            Game.Current.Sim.AutoUntil = Game.Current.Level.StepAtBar(3);   // flown into the second lesson, then a fall
            for (int i = 0; i < 400 && Game.State != "Dead"; i++) Game.Wait(0.1f);
            for (int i = 0; i < 100 && !Game.Shows("TAP TO FLAP. LET GO TO FALL."); i++) Game.Wait(0.1f);

            Assert.Equal("Playing", Game.State);
            Assert.True((bool)Game.Field("preroll"));
            Assert.Contains("FLAP", Game.Texts());
            for (int i = 0; i < 100 && (bool)Game.Field("preroll"); i++) Game.Wait(0.1f);
            Assert.False(Game.Shows("TAP TO FLAP. LET GO TO FALL."));
        }
    }
}
