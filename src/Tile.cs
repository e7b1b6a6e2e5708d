using UnityEngine;

/// <summary>
/// One cell of a TileMap: the object made from the tile's prefab.
/// </summary>
public class Tile {
    public enum TileType { Normal }

    public GameObject tileObject;

    /// <summary>
    /// Makes the tile's object from the prefab. Normal is the only kind, so the type changes
    /// nothing.
    /// </summary>
    public void setUp(GameObject prefab, TileType type) {
        tileObject = Object.Instantiate(prefab);
    }

    public void setPosition(Vector2 position) {
        tileObject.transform.position = position;
    }
}
