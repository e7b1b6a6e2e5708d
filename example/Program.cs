using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Renrovia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

// The start: does the engine's part and no more. It loads the game's scene in the engine stand-in
// (so the game boots itself as the engine boots it), runs 60 frames a second in real time and feeds
// the key presses read from standard input, one a line:
//   space        tap a key (an Input System key name, or a control path such as <Mouse>/leftButton)
//   space 0.5    hold a key for that many seconds
//   2.5          wait that many seconds
// It ends when the game quits or the input ends (which quits the game, as closing its window
// would). The game's own arguments pass through.
// `--scene Title` loads the title flow's scene (TitleScreenController) instead, built here as the
// engine would load it; it moves on to the scene "Level", which holds nothing in this tree.
static class Program
{
    const float Dt = 1f / 60f;

    static int Main(string[] args)
    {
        string scene = "Renrovia";
        for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--scene") scene = args[i + 1];

        EngineLoop.DataPath = Path.Combine(AppContext.BaseDirectory, "Resources");
        string save = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Renrovia");
        Directory.CreateDirectory(save);
        EngineLoop.Reset(save);
        // The platform hands the game its board service; this one keeps the boards in a file.
        Boards.Backend = new FileBoards(Path.Combine(save, "boards.txt"));

        EngineLoop.LoadScene(scene);
        if (scene == "Title") BuildTitle();
        Run(Dt);
        string line;
        while (!EngineLoop.HasQuit && (line = Console.ReadLine()) != null)
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            if (float.TryParse(w[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float wait))
            {
                Run(wait);
                continue;
            }
            var key = InputSystem.FindControl(w[0].Contains("/") ? w[0] : "<Keyboard>/" + w[0]) as ButtonControl;
            if (key == null) { Console.Error.WriteLine("no such key: " + w[0]); continue; }
            float hold = w.Length > 1 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float h) ? h : 0f;
            key.Press();
            Run(Math.Max(hold, Dt));
            key.Release();
            Run(Dt);
        }
        Application.Quit();
        return 0;
    }

    static readonly Stopwatch wall = Stopwatch.StartNew();
    static double clock, idle;

    /// <summary>Frames for that many seconds, each let out no sooner than the wall clock reaches
    /// it; time spent waiting for input is not made up.</summary>
    static void Run(float seconds)
    {
        idle = Math.Max(idle, wall.Elapsed.TotalSeconds - clock);
        for (double end = clock + seconds - 1e-9; clock < end && !EngineLoop.HasQuit; clock += Dt)
        {
            EngineLoop.Frame(Dt);
            int ahead = (int)((clock + Dt + idle - wall.Elapsed.TotalSeconds) * 1000);
            if (ahead > 0) Thread.Sleep(ahead);
        }
    }

    /// <summary>
    /// What the Title scene holds: a camera, the tile transition over it (its fields set before it
    /// wakes, as a scene load sets them) and the title.
    /// </summary>
    static void BuildTitle()
    {
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = 1.2f;
        camera.transform.localPosition = new Vector3(0f, 0f, -10f);
        var tile = new GameObject("Transition Tile").AddComponent<SpriteRenderer>().gameObject;

        var holder = new GameObject("Transition");
        holder.SetActive(false);
        var transition = holder.AddComponent<TransitionController>();
        typeof(TransitionController).GetField("cameraObject", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(transition, camera.gameObject);
        transition.transitionTilePrefab = tile;
        transition.inSprites = Frames("Transition/in_");
        transition.outSprites = Frames("Transition/out_");
        holder.SetActive(true);

        new GameObject("Title").AddComponent<TitleScreenController>();
    }

    /// <summary>The sprites path0, path1, ... up to the first that is missing.</summary>
    static Sprite[] Frames(string path)
    {
        var frames = new List<Sprite>();
        for (Sprite s; (s = Resources.Load<Sprite>(path + frames.Count)) != null;) frames.Add(s);
        return frames.ToArray();
    }
}
