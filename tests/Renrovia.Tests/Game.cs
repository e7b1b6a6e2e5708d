using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Renrovia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Renrovia.Tests
{
    /// <summary>Boots the game in the engine stand-in as the start does, and plays it with keys.</summary>
    static class Game
    {
        public const float Dt = 1f / 60f;

        /// <summary>A fresh save folder (and the save read from it, as on a first start), the scene
        /// "Renrovia" loaded (the game boots itself) and one frame.</summary>
        public static RenroviaGame Boot()
        {
            string save = Path.Combine(Path.GetTempPath(), "renrovia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(save);
            EngineLoop.Reset(save);
            Progress.Load();
            Achievements.TakeNew(null);   // nothing left queued by an earlier test's game
            EngineLoop.LoadScene("Renrovia");
            EngineLoop.Frame(Dt);
            return Current;
        }

        public static RenroviaGame Current => UnityEngine.Object.FindAnyObjectByType<RenroviaGame>();

        /// <summary>The game's private state, by name (Title, Playing, Dead, Complete, Paused).</summary>
        public static string State => Field("state").ToString();

        public static object Field(string name)
            => typeof(RenroviaGame).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Current);

        public static void Wait(float seconds) => EngineLoop.Run(seconds, Dt);

        /// <summary>Taps a key (an Input System name such as "space", or a control path), then lets a frame pass.</summary>
        public static void Tap(string key, float hold = 0f)
        {
            var c = (ButtonControl)InputSystem.FindControl(key.Contains("/") ? key : "<Keyboard>/" + key);
            c.Press();
            EngineLoop.Run(Math.Max(hold, Dt), Dt);
            c.Release();
            EngineLoop.Frame(Dt);
        }

        /// <summary>Every text the game shows now.</summary>
        public static string[] Texts()
            => Current.GetComponentsInChildren<BlockText>(false)
                .Where(b => b.enabled && b.gameObject.activeInHierarchy && b.Text != "")
                .Select(b => b.Text).ToArray();

        public static bool Shows(string text) => Texts().Any(t => t.Contains(text));
    }
}
