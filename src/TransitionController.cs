/*
 * Covers the camera view with a grid of sprite tiles and steps them together through an in or out
 * frame sequence. Fade starts a sequence and Update advances it each frame. Both call EnsureGrid
 * first, so the grid matches the current camera size before ShowTile writes sprites. FadeIn ends
 * with the last in frame left showing; FadeOut ends with all tiles hidden. getState lets callers
 * wait until the state returns to None.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class TransitionController : MonoBehaviour {
    public enum State { None, FadeIn, FadeOut }

    /// <summary>
    /// Keeps values saved under the old field name camera.
    /// </summary>
    [FormerlySerializedAs("camera")]
    [SerializeField] GameObject cameraObject;
    public GameObject transitionTilePrefab;
    public Sprite[] inSprites;
    public Sprite[] outSprites;

    const float TileSize = 0.16f;
    const int TileOrder = 100;

    Camera sceneCamera;
    Vector2Int gridSize;
    State state;
    Sprite tileSprite;
    readonly FrameAnimation transitionIn = new FrameAnimation();
    readonly FrameAnimation transitionOut = new FrameAnimation();
    /// <summary>
    /// Pooled tile renderers. The list only grows, and extras are disabled.
    /// </summary>
    readonly List<SpriteRenderer> tiles = new List<SpriteRenderer>();

    void Awake() {
        sceneCamera = cameraObject.GetComponent<Camera>();
        transitionIn.Init(inSprites, 24f, false);
        transitionOut.Init(outSprites, 24f, false);
    }

    void Update() {
        if (state == State.None) return;
        EnsureGrid();
        if (state == State.FadeIn) {
            transitionIn.UpdateAnimation();
            if (transitionIn.IsFinished()) {
                ShowTile(inSprites[inSprites.Length - 1]);
                state = State.None;
            } else {
                ShowTile(inSprites[transitionIn.getIndex()]);
            }
        } else {
            transitionOut.UpdateAnimation();
            if (transitionOut.IsFinished()) {
                ShowTile(null);
                state = State.None;
            } else {
                ShowTile(outSprites[transitionOut.getIndex()]);
            }
        }
    }

    /// <summary>
    /// The grid is the view size in tiles, rounded up, plus one tile of margin on each side. For
    /// example, orthographicSize 1 and aspect 1.5 give a 3 by 2 unit view. That is ceil(18.75)+2 =
    /// 21 columns and ceil(12.5)+2 = 15 rows.
    /// </summary>
    void EnsureGrid() {
        float height = sceneCamera.orthographicSize * 2f;
        Vector2Int desired = new Vector2Int(
            Mathf.CeilToInt(height * sceneCamera.aspect / TileSize) + 2,
            Mathf.CeilToInt(height / TileSize) + 2);
        if (desired == gridSize) return;

        int needed = desired.x * desired.y;
        for (int i = tiles.Count; i < needed; i++) {
            var tileObject = Instantiate(
                transitionTilePrefab, sceneCamera.transform);
            var tile = tileObject.GetComponent<SpriteRenderer>();
            tile.sortingOrder = TileOrder;
            tiles.Add(tile);
        }

        // Tiles sit just past the near clip plane, centred on the camera. Each column is shifted
        // by (x-1)/2, so the middle column sits at 0.
        float z = sceneCamera.nearClipPlane + 0.05f;
        for (int i = 0; i < tiles.Count; i++) {
            SpriteRenderer tile = tiles[i];
            tile.transform.localPosition = new Vector3(
                (i % desired.x - (desired.x - 1) * 0.5f) * TileSize,
                (i / desired.x - (desired.y - 1) * 0.5f) * TileSize,
                z);
            tile.sprite = tileSprite;
            // Tiles beyond the needed count stay disabled. Needed tiles take the current sprite,
            // so a resize during a fade keeps the same frame.
            tile.enabled = i < needed && tileSprite != null;
        }
        gridSize = desired;
    }

    void ShowTile(Sprite sprite) {
        // Skips the rewrite when the frame is unchanged, since Update calls this every frame.
        if (tileSprite == sprite) return;
        tileSprite = sprite;
        // Only the first gridSize cells are touched, which leaves pooled extras disabled.
        int count = gridSize.x * gridSize.y;
        for (int i = 0; i < count; i++) {
            tiles[i].sprite = sprite;
            tiles[i].enabled = sprite != null;
        }
    }

    public void Fade(State nextState) {
        // A request made while a fade is running is ignored.
        if (state != State.None) return;
        state = nextState;
        EnsureGrid();
        if (state == State.FadeIn) {
            transitionIn.Reset();
            ShowTile(inSprites[0]);
        } else if (state == State.FadeOut) {
            transitionOut.Reset();
            ShowTile(outSprites[0]);
        }
    }

    public State getState() {
        return state;
    }
}
