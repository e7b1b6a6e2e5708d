/*
 * Tests the Hud's menus, hit tests and flight overlay under the same kind of orthographic camera
 * the game uses. Each test gets a fresh temporary home and graphics setup, then a Hud built for
 * the camera and laid out to its half-height and aspect. Anything that changes the layout, such as
 * Mirror, needs another Layout call. The Drawn helper lists what is on screen, and Spot turns a
 * label's position into the camera-local point that ItemAt, ValueSide and Neighbor work with. Each
 * test shows a menu, reads where its items landed and checks the hit and navigation calls against
 * those spots.
 */
using System;
using System.IO;
using System.Linq;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    // The Hud as the game makes it: under an orthographic camera, laid out to that camera.
    public class HudTests : IDisposable
    {
        /// <summary>
        /// Twelve title labels. Each must be unique on screen, because Spot picks its label with
        /// Single.
        /// </summary>
        static readonly string[] TitleItems =
        {
            "PLAY", "PRACTICE", "PARTY", "ZEN", "CARDS", "ACHIEVEMENTS", "CREDITS", "ALL SONGS",
            "CUSTOM SONG", "OPTIONS", "HOW TO PLAY", "QUIT",
        };
        /// <summary>
        /// The Neighbor test expects these laid out in two columns: RESUME, RESTART and PRACTICE
        /// MODE in the first, OPTIONS and MENU in the second.
        /// </summary>
        static readonly string[] PauseItems = { "RESUME", "RESTART", "PRACTICE MODE", "OPTIONS", "MENU" };

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and
        /// Dispose removes it.
        /// </summary>
        readonly string home = Directory.CreateTempSubdirectory("renrovia-hud-").FullName;
        readonly Camera cam;
        readonly Hud hud;

        public HudTests()
        {
            // The engine is reset onto this test's home before any graphics or objects are made in
            // it.
            EngineLoop.Reset(home);
            Gfx.Init();
            cam = new GameObject("Camera").AddComponent<Camera>();
            cam.orthographic = true;
            // Half the view height in world units; the half-width is this times cam.aspect.
            cam.orthographicSize = 6.2f;
            hud = Hud.Create(cam);
            // Items are placed only by Layout. A test that flips Mirror must call it again before
            // showing a menu.
            hud.Layout(cam.orthographicSize, cam.aspect);
        }

        /// <summary>
        /// Recursive delete, so files the game wrote under the home go too.
        /// </summary>
        public void Dispose() { Directory.Delete(home, true); }

        /// <summary>
        /// Passing false leaves out inactive texts, so hidden menus contribute nothing.
        /// </summary>
        string[] Drawn() => hud.GetComponentsInChildren<BlockText>(false).Select(b => b.Text).ToArray();

        // Where a drawn text sits on screen, in the camera-local point the game passes (the game
        // undoes the mirror the same way).
        Vector2 Spot(string text)
        {
            // Single throws if the label is not drawn or is drawn twice, which fails the test.
            var bt = hud.GetComponentsInChildren<BlockText>(false).Single(b => b.Text == text);
            Vector3 l = cam.transform.InverseTransformPoint(bt.transform.position);
            // Negating y when mirrored gives the point a reader sees, which is what ItemAt is
            // expected to take.
            return new Vector2(l.x, hud.Mirror ? -l.y : l.y);
        }

        [Fact]
        public void Title_DrawsEveryItemAndItemAtHitsTheOneDrawnThere()
        {
            // With a non-empty caption the title also draws RENROVIA and YOUR SONG besides the
            // twelve items.
            hud.Title(1f, 0f, TitleItems, 0, "YOUR SONG", "", 2.35f);
            EngineLoop.Frame();
            // Both sides are sorted, so order does not matter but a missing or doubled label still
            // fails.
            Assert.Equal(TitleItems.Append("RENROVIA").Append("YOUR SONG").OrderBy(t => t), Drawn().OrderBy(t => t));
            // Each label's own spot must map back to its index, with the full item count passed
            // in.
            for (int i = 0; i < TitleItems.Length; i++) Assert.Equal(i, hud.ItemAt(Spot(TitleItems[i]), TitleItems.Length));
        }

        [Fact]
        public void ItemAt_MissesOffTheItemsAndOnAStaleCount()
        {
            hud.Title(1f, 0f, TitleItems, 0, "", "", 2.35f);
            Vector2 play = Spot("PLAY");
            // Passing a count one higher than what is shown makes even a dead-centre hit miss.
            Assert.Equal(-1, hud.ItemAt(play, TitleItems.Length + 1));
            // A point at 95% of the half-height down is below every item.
            Assert.Equal(-1, hud.ItemAt(new Vector2(0f, -cam.orthographicSize * 0.95f), TitleItems.Length));
            // At 95% of the half-width left (size × aspect) on PLAY's row, the point is past the
            // item's edge.
            Assert.Equal(-1, hud.ItemAt(new Vector2(-cam.orthographicSize * cam.aspect * 0.95f, play.y), TitleItems.Length));
            hud.HideMenus();
            // Once hidden, the old spot of PLAY no longer hits.
            Assert.Equal(-1, hud.ItemAt(play, TitleItems.Length));
            Assert.DoesNotContain("PLAY", Drawn());
        }

        [Fact]
        public void ItemAt_HitsTheItemTheReaderSeesWhenTheViewIsMirrored()
        {
            hud.Mirror = true;
            // Layout must run after Mirror changes, or items keep their unmirrored places.
            hud.Layout(cam.orthographicSize, cam.aspect);
            hud.Pause(1f, PauseItems, 0);
            for (int i = 0; i < PauseItems.Length; i++) Assert.Equal(i, hud.ItemAt(Spot(PauseItems[i]), PauseItems.Length));
            // The flip is undone: RESUME, the first row, still reads above RESTART.
            Assert.True(Spot("RESUME").y > Spot("RESTART").y);
        }

        [Fact]
        public void Neighbor_OnThePauseColumnsMovesBetweenThemAndLandsOnTheShortColumnsLast()
        {
            hud.Pause(1f, PauseItems, 0);
            int options = hud.Neighbor(0, 1, 0);
            Assert.Equal("OPTIONS", PauseItems[options]);
            // Same row: the y values match to four decimal places.
            Assert.Equal(Spot("RESUME").y, Spot("OPTIONS").y, 4);
            // Right from OPTIONS comes back to RESUME, index 0.
            Assert.Equal(0, hud.Neighbor(options, 1, 0));
            Assert.Equal("MENU", PauseItems[hud.Neighbor(2, 1, 0)]);   // no third row in the second column
            // Down from MENU, the last item, goes to index 0.
            Assert.Equal(0, hud.Neighbor(4, 0, 1));
        }

        [Fact]
        public void Neighbor_WithOneColumnOrNoMenuStaysPut()
        {
            hud.Options(1f, new[] { "MUSIC  80%", "EFFECTS  100%", "BACK" }, 1);
            // A single column has nowhere to go sideways, so index 1 stays 1.
            Assert.Equal(1, hud.Neighbor(1, 1, 0));
            // Down still moves within the column, from 1 to 2.
            Assert.Equal(2, hud.Neighbor(1, 0, 1));
            hud.HideMenus();
            // With no menu shown, Neighbor returns the index it was given.
            Assert.Equal(1, hud.Neighbor(1, 0, 1));
        }

        [Fact]
        public void ValueSide_GivesTheHalfOfTheOptionsRowThatWasTapped()
        {
            string[] rows = { "MUSIC  80%", "EFFECTS  100%", "BACK" };
            hud.Options(1f, rows, 0);
            Vector2 at = Spot("MUSIC  80%");
            // Half a unit either side of the row's centre. Both points still fall inside the row.
            Vector2 left = at - new Vector2(0.5f, 0f), right = at + new Vector2(0.5f, 0f);
            Assert.Equal(0, hud.ItemAt(left, rows.Length));
            Assert.Equal(0, hud.ItemAt(right, rows.Length));
            // The left half reports -1 and the right half 1, although both hit row 0.
            Assert.Equal(-1, hud.ValueSide(0, left));
            Assert.Equal(1, hud.ValueSide(0, right));
        }

        [Fact]
        public void TablesAndCards_ShowTheirLinesAndHideWithAlphaZero()
        {
            // The drawn text is ALL FLY TOGETHER, without the leading ~, and the title PARTY is
            // drawn too.
            hud.Table(1f, new[] { "MODE  CO-OP", "~ALL FLY TOGETHER", "START", "BACK" }, 0, "PARTY");
            Assert.Contains("ALL FLY TOGETHER", Drawn());
            Assert.Contains("PARTY", Drawn());
            hud.Results(1f, new[] { "CALM", "", "FLOW  80%", "PRESS SPACE TO CONTINUE" }, Color.white, Color.white);
            Assert.Contains("FLOW  80%", Drawn());
            // Alpha 0 with no items hides the title, and the next line does the same for the
            // results card, leaving nothing drawn.
            hud.Title(0f, 0f, null, 0, "", "", 2.35f);
            hud.Results(0f, null, Color.white, Color.white);
            Assert.Empty(Drawn());
        }

        [Fact]
        public void PauseIconAt_HitsTheIconOnlyWhileTheFlightOverlayShows()
        {
            hud.GameplayVisible = true;
            hud.Gameplay(1f, 0.3f, 0.5f, 4, 2, false, 0f, 3, true);
            // Found by its object name, so renaming the sprite breaks this test.
            var icon = hud.GetComponentsInChildren<SpriteRenderer>(false).First(s => s.name == "Pause icon");
            Vector3 l = cam.transform.InverseTransformPoint(icon.transform.position);
            Assert.Contains("ATTEMPT 3", Drawn());
            // Mirror is off here, so the camera-local point is used without flipping y.
            Assert.True(hud.PauseIconAt(new Vector2(l.x, l.y)));
            Assert.False(hud.PauseIconAt(Vector2.zero));
            // After a call whose last argument is false, the icon's own spot no longer hits.
            hud.Gameplay(1.1f, 0.3f, 0.5f, 4, 2, false, 0f, 3, false);
            Assert.False(hud.PauseIconAt(new Vector2(l.x, l.y)));
        }
    }
}
