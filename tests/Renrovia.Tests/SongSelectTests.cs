/*
 * Tests the song select through simulated keyboard presses, built and opened as the game does it.
 * OpenSelect sets whether songs can be locked, prepares input and graphics, builds the select
 * under a camera and opens it on the campaign-ordered visible songs. It then ticks 20 frames so
 * the press that opened the screen is no longer ignored. Press holds a key for one ticked frame,
 * reads the resulting Choice, then releases and ticks again. The next Press is then a fresh press.
 * The last test checks that a pending start set before a scene load can be read back once after
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using Xunit;

namespace Renrovia.Tests
{
    // Each test starts a fresh world and save; the select is built and opened as the game does it.
    public class SongSelectTests : IDisposable
    {
        readonly string home = Directory.CreateTempSubdirectory("renrovia-select-").FullName;

        public SongSelectTests()
        {
            EngineLoop.Reset(home);
            Progress.Load();
        }

        public void Dispose() { Directory.Delete(home, true); }

        static SongSelect OpenSelect(bool songLocks, Func<List<LevelEntry>, LevelEntry> current, out List<LevelEntry> songs)
        {
            // AllOpen is a shared static, so each test sets it before anything reads song status.
            Campaign.AllOpen = !songLocks;
            Controls.InitInput();
            Gfx.Init();
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = 5.4f;
            var select = SongSelect.Create(cam);
            // The list the select shows, and the one the tests index into by position.
            songs = Campaign.Order(LevelCatalog.Load().Visible(false));
            // current runs after the list is built and before Open, so it can change the save
            // first.
            select.Open(songs, current(songs), null, null, false, false);
            Assert.True(select.IsOpen);
            // The press that opened the screen is ignored for a moment.
            for (int i = 0; i < 20; i++) Step(select);
            return select;
        }

        static SongSelect.Choice Step(SongSelect select)
        {
            EngineLoop.Frame();
            return select.Tick();
        }

        static SongSelect.Choice Press(SongSelect select, string path)
        {
            // The control path, such as <Keyboard>/enter, must name a button on the keyboard
            // device.
            var key = (ButtonControl)InputSystem.FindControl(path);
            key.Press();
            var picked = Step(select);
            // Released and ticked once more, so the next Press on the same key counts as a new
            // press.
            key.Release();
            Step(select);
            return picked;
        }

        [Fact]
        public void OpenSongIsPlayedFromTheSelect()
        {
            var select = OpenSelect(false, s => s[0], out var songs);
            // Moving down only changes the highlighted song and returns None.
            Assert.Equal(SongSelect.Choice.None, Press(select, "<Keyboard>/downArrow"));
            Assert.Equal(SongSelect.Choice.Play, Press(select, "<Keyboard>/enter"));
            Assert.Equal(songs[1].id, select.Chosen.id);
            // The chosen song differs from the one the select was opened on.
            Assert.True(select.ChosenNeedsReload);
            Assert.Equal(SongSelect.Choice.Back, Press(select, "<Keyboard>/escape"));
        }

        [Fact]
        public void ClearedSongBringsItsBSide()
        {
            var select = OpenSelect(false, s =>
            {
                // Cleared after the game built its list, as on the way back from the results.
                Progress.Level(s[0].id).clears = 1;
                return s[0];
            }, out var songs);
            // With songs[0] cleared, its B side is listed next, so down lands there and not on
            // songs[1].
            Assert.Equal(SongSelect.Choice.None, Press(select, "<Keyboard>/downArrow"));
            Assert.Equal(SongSelect.Choice.Play, Press(select, "<Keyboard>/enter"));
            // The B side's id is the base id plus VersionSuffix.
            Assert.Equal(songs[0].id + LevelCatalog.VersionSuffix, select.Chosen.id);
        }

        [Fact]
        public void LockedSongIsRefusedWithItsReason()
        {
            // The select opens on the first locked song in the list.
            var select = OpenSelect(true, s => s.Find(e => Campaign.Status(e.id).Locked), out _);
            var locked = select.Chosen;
            Assert.True(Campaign.Status(locked.id).Locked);

            // Enter on a locked song returns None and leaves the select open, with the lock's
            // reason drawn.
            Assert.Equal(SongSelect.Choice.None, Press(select, "<Keyboard>/enter"));
            Assert.True(select.IsOpen);
            string reason = Campaign.Status(locked.id).Reason;
            Assert.Contains(select.GetComponentsInChildren<BlockText>(false), t => t.Text.Contains(reason));
            // The modifiers stay reachable from a locked song.
            SongSelect.Choice picked = SongSelect.Choice.None;
            // Steps right, up to eight times, pressing enter at each stop. None of them may start
            // play.
            for (int i = 0; i < 8 && picked != SongSelect.Choice.Modifiers; i++)
            {
                Press(select, "<Keyboard>/rightArrow");
                picked = Press(select, "<Keyboard>/enter");
                Assert.NotEqual(SongSelect.Choice.Play, picked);
            }
            Assert.Equal(SongSelect.Choice.Modifiers, picked);
        }

        [Fact]
        public void PendingStartSurvivesASceneReload()
        {
            SongSelect.SetPendingStart(true);
            SceneManager.LoadScene("Renrovia");
            EngineLoop.Frame();
            EngineLoop.Frame();
            // The flag survives the reload with its practice value, and the first read clears it.
            Assert.True(SongSelect.ConsumePendingStart(out bool practice));
            Assert.True(practice);
            Assert.False(SongSelect.ConsumePendingStart(out _));
        }

    }
}
