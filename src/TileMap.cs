/*
 * Builds a grid of Tile objects filled in row-major order, top row first, from runs of one prefab,
 * and places each tile in world space by its cell. setSize must be called first. It allocates the
 * width×height array and rewinds the fill cursor that appendTiles advances and
 * getCurrentTilePosition reads. Once the grid is filled, simplify turns off the colliders of
 * layer-13 tiles that have solid tiles on all four sides.
 */
using System;
using UnityEngine;

public class TileMap : MonoBehaviour {
    public int width;
    public int height;
    public float tileWidth = 0.16f;
    public float tileHeight = 0.16f;

    /// <summary>
    /// Fill cursor: the index of the next cell to write, shared by appendTiles and
    /// getCurrentTilePosition.
    /// </summary>
    int currentTileIndex;
    Tile[] tileList;

    /// <summary>
    /// Throws away any earlier tile array and restarts filling at cell 0. appendTiles reads the
    /// array, so this must run before it.
    /// </summary>
    public void setSize(int width, int height) {
        this.width = width;
        this.height = height;

        currentTileIndex = 0;
        tileList = new Tile[width * height];
    }

    public void appendTiles(GameObject tile, int count) {
        // Rejects negative counts and runs longer than the cells left, so the cursor never passes
        // the end of the array. For example, with 6 cells left, a count of 7 logs the error and
        // adds nothing.
        if (count < 0 || count > tileList.Length - currentTileIndex) {
            Debug.LogError("Tile run exceeds the declared level dimensions.", this);
            return;
        }

        // A missing prefab leaves count cells null. These act as gaps, which IsSolidTile treats as
        // not solid.
        if (!tile) {
            currentTileIndex += count;
            return;
        }

        Tile newTile;
        // The offset depends only on the prefab name, so it is looked up once for the whole run.
        Vector2 offset = getOffsetForTile(tile.name);

        for (int i = 0; i < count; ++i) {
            newTile = new Tile();
            newTile.setUp(tile, Tile.TileType.Normal);
            newTile.setPosition(getCurrentTilePosition() + offset);
            tileList[currentTileIndex++] = newTile;
        }
    }

    public void simplify() {
        Tile tile;
        Collider2D col;

        // The loop bounds skip the border rows and columns. This keeps all four neighbour indices
        // in range, and border tiles keep their colliders.
        for (int i = 1; i < width-1; ++i) {
            for (int j = 1; j < height-1; ++j) {
                tile = tileList[i + j*width];
                if (IsSolidTile(tile) &&
                    IsSolidTile(tileList[(i-1) + j*width]) &&
                    IsSolidTile(tileList[(i+1) + j*width]) &&
                    IsSolidTile(tileList[i + (j+1)*width]) &&
                    IsSolidTile(tileList[i + (j-1)*width]) &&
                    tile.tileObject.TryGetComponent(out col)) {
                    col.enabled = false;
                }
            }
        }
    }

    private static bool IsSolidTile(Tile tile) => tile != null && tile.tileObject.layer == 13;

    public Vector2 getCurrentTilePosition() {
        // Turns the cell index into a column and row. With width 10, index 23 gives x 3 and y 2;
        // with height 5 and 0.16 tiles that is (0.48, 0.48). Row 0 is placed highest, at
        // height*tileHeight.
        int x = currentTileIndex%width;
        int y = currentTileIndex/width;
        return new Vector2(x*tileWidth, (height-y)*tileHeight);
    }

    public Vector2 getSizeInPixel() {
        return new Vector2(width*tileWidth, height*tileHeight);
    }

    /// <summary>
    /// Name prefixes are checked with ordinal comparison before the exact names in the switch. Any
    /// other name gets a zero offset.
    /// </summary>
    static Vector2 getOffsetForTile(string name) {
        if (name.StartsWith("background_clouds_", StringComparison.Ordinal) ||
            name.StartsWith("foregrounds_clouds_", StringComparison.Ordinal) ||
            name.StartsWith("new_clouds_", StringComparison.Ordinal)) {
            return new Vector2(-0.08f, 0.08f);
        }

        switch (name) {
            case "furniture6":
                return new Vector2(-0.08f, 0.24f);
            case "furniture1":
            case "furniture2":
            case "furniture3":
            case "furniture4":
            case "furniture5":
            case "furniture7":
            case "furniture8":
                return new Vector2(-0.08f, 0.08f);
            case "rainbow_1":
            case "rainbow_2":
            case "rainbow_3":
            case "rainbow_4":
            case "rainbow_5":
            case "rainbow_6":
            case "rainbow_7":
            case "rainbow_8":
            case "rainbow_9":
                return new Vector2(0.08f, -0.08f);
            case "rainbow_10":
            case "rainbow_11":
            case "rainbow_14":
                return new Vector2(0f, -0.08f);
            case "rainbow_12":
            case "rainbow_13":
                return new Vector2(0.08f, 0f);
            case "rainbow_15":
                return new Vector2(0.48f, -0.32f);
            default:
                return Vector2.zero;
        }
    }
}
