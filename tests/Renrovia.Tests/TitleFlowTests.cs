/*
 * Tests step the title scene frame by frame through EngineLoop. The built Title fades in, then
 * shows three labels, ignores a press made during the fade-in, and on Enter hides the labels and
 * fades out into Level. The TileMap tests check that appendTiles fills cells row by row from the
 * top, 0.16 units apart. They also check that a null prefab leaves gaps, that a run too long for
 * the grid is refused, and that simplify turns off the colliders of enclosed solid tiles. Each
 * test gets its own temporary home, which is handed to EngineLoop.Reset and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Renrovia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using Xunit;

// The title flow's scene (title, tile transition, next scene) and its tile grid.
public class TitleFlowTests : IDisposable
{
    readonly string home = Directory.CreateTempSubdirectory("renrovia-title-").FullName;

    /// <summary>
    /// The engine is reset into this test's own folder, so no scene or saved state carries over
    /// from another test.
    /// </summary>
    public TitleFlowTests() { EngineLoop.Reset(home); }

    public void Dispose() { Directory.Delete(home, true); }

    // What the Title scene holds, as a scene load makes it: fields are set before the transition wakes.
    static Camera BuildTitle()
    {
        var cam = new GameObject("Main Camera").AddComponent<Camera>();
        cam.orthographic = true;
        cam.orthographicSize = 1.2f;
        var holder = new GameObject("Transition");
        holder.SetActive(false);
        var transition = holder.AddComponent<TransitionController>();
        // cameraObject is not public, so it is set through reflection.
        typeof(TransitionController).GetField("cameraObject", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(transition, cam.gameObject);
        transition.transitionTilePrefab = new GameObject("Tile").AddComponent<SpriteRenderer>().gameObject;
        transition.inSprites = new[] { "in_0", "in_1", "in_2", "in_3" }.Select(f => Resources.Load<Sprite>("Transition/" + f)).ToArray();
        transition.outSprites = new[] { "out_0", "out_1", "out_2", "out_3" }.Select(f => Resources.Load<Sprite>("Transition/" + f)).ToArray();
        holder.SetActive(true);
        new GameObject("Title").AddComponent<TitleScreenController>();
        return cam;
    }

    /// <summary>
    /// Only active BlockText children count, so labels that exist but are hidden read as absent.
    /// </summary>
    static string[] Labels(Camera cam) => cam.GetComponentsInChildren<BlockText>(false).Select(b => b.Text).ToArray();

    [Fact]
    public void Title_ShowsItsLabelsOnceFadedIn_AndEnterFadesOutToLevel()
    {
        EngineLoop.LoadScene("Title");
        var cam = BuildTitle();
        EngineLoop.Frame();
        EngineLoop.Frame();
        // Two frames are too early in the fade-in for any label to show.
        Assert.Empty(Labels(cam));

        EngineLoop.Run(0.5f);
        Assert.Equal(new[] { "DOVES", "STEER THROUGH THE PILLARS", "ENTER / A OR CROSS / CLICK OR TAP" }, Labels(cam));

        var enter = (ButtonControl)InputSystem.FindControl("<Keyboard>/enter");
        // Press and release fall on separate frames, so the controller sees the key go down.
        enter.Press();
        EngineLoop.Frame();
        enter.Release();
        EngineLoop.Frame();
        Assert.Empty(Labels(cam));
        // The scene changes only after the fade-out ends, not on the press.
        Assert.Equal("Title", SceneManager.GetActiveScene().name);

        EngineLoop.Run(0.5f);
        Assert.Equal("Level", SceneManager.GetActiveScene().name);
        Assert.Null(UnityEngine.Object.FindAnyObjectByType<TitleScreenController>());
    }

    [Fact]
    public void Title_IgnoresAPressDuringTheFadeIn()
    {
        EngineLoop.LoadScene("Title");
        var cam = BuildTitle();
        var enter = (ButtonControl)InputSystem.FindControl("<Keyboard>/enter");
        // Enter is held over the first two frames of the fade-in. After a further second the title
        // still shows its labels, so that press was not kept for later.
        enter.Press();
        EngineLoop.Frame();
        EngineLoop.Frame();
        enter.Release();
        EngineLoop.Run(1f);
        Assert.Equal("Title", SceneManager.GetActiveScene().name);
        Assert.Equal(3, Labels(cam).Length);
    }

    // Records each tile made from a prefab that carries it.
    sealed class Made : MonoBehaviour
    {
        /// <summary>
        /// The list is static and shared by every test, so Map and the tests clear it before
        /// placing tiles.
        /// </summary>
        public static readonly List<Made> All = new List<Made>();
        void Awake() { All.Add(this); }
    }

    static GameObject Prefab(string name, int layer)
    {
        var prefab = new GameObject(name) { layer = layer };
        prefab.AddComponent<Collider2D>();
        prefab.AddComponent<Made>();
        return prefab;
    }

    static TileMap Map(int width, int height)
    {
        var map = new GameObject("Map").AddComponent<TileMap>();
        map.setSize(width, height);
        Made.All.Clear();
        return map;
    }

    static Vector2[] Placed() => Made.All.Select(m => (Vector2)m.transform.position).ToArray();

    [Fact]
    public void AppendTiles_FillsRowsLeftToRightFromTheTop_AndANullRunLeavesAGap()
    {
        var map = Map(3, 2);
        var block = Prefab("block", 13);
        // Creating the prefab ran its own Awake and recorded it, so the list is cleared again.
        Made.All.Clear();
        map.appendTiles(block, 2);
        map.appendTiles(null, 2);
        map.appendTiles(block, 2);
        // In a 3 by 2 grid the top row sits at y 0.32. The null run skips the last top cell and
        // the first lower cell, so the third run lands at x 0.16 and 0.32 on y 0.16.
        Assert.Equal(new[] { new Vector2(0f, 0.32f), new Vector2(0.16f, 0.32f), new Vector2(0.16f, 0.16f), new Vector2(0.32f, 0.16f) }, Placed());
    }

    [Fact]
    public void AppendTiles_RejectsARunPastTheGridWhole()
    {
        var map = Map(2, 2);
        var block = Prefab("block", 13);
        Made.All.Clear();
        map.appendTiles(block, 3);
        // After three tiles only one cell is left, so this run of two places none.
        map.appendTiles(block, 2);
        Assert.Equal(3, Made.All.Count);
        // The cursor stayed put, so a run that fits still takes the last cell.
        map.appendTiles(block, 1);
        Assert.Equal(new Vector2(0.16f, 0.16f), Placed()[3]);
    }

    [Fact]
    public void Simplify_TurnsOffTheCollidersOfInnerSolidTilesOnly()
    {
        // 4 x 3, all solid but one decoration: only the inner tile with four solid neighbours loses
        // its collider; its inner neighbour beside the decoration keeps one, as do the borders.
        var map = Map(4, 3);
        var block = Prefab("block", 13);
        var deco = Prefab("deco", 0);
        Made.All.Clear();
        map.appendTiles(block, 7);
        map.appendTiles(deco, 1);
        map.appendTiles(block, 4);
        map.simplify();
        // In this 3-row grid, row 1 lies at y 0.32, which puts the first inner tile at (0.16,
        // 0.32).
        var off = Made.All.Where(m => !m.GetComponent<Collider2D>().enabled).Select(m => (Vector2)m.transform.position);
        Assert.Equal(new[] { new Vector2(0.16f, 0.32f) }, off);
    }
}
