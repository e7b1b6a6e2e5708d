using Renrovia;
using UnityEngine;

/// <summary>
/// Builds the screen-fixed parts of a screen around the scene's camera: the backdrop, and layers of
/// centred text labels that follow the camera.
/// </summary>
public static class ScreenOverlay {
    public static readonly Color LightInk = new Color(0.94f, 0.95f, 1f);
    public static readonly Color GoldInk = new Color(1f, 0.8f, 0.3f);

    static readonly Color BackdropInk = new Color(0.1f, 0.12f, 0.22f);
    // Labels sort under the transition tiles (order 100), which cover the whole view.
    const int LabelOrder = 50;

    /// <summary>
    /// Fills the view behind everything with the backdrop colour: the camera clears to it.
    /// </summary>
    public static void AddBackdrop() {
        Camera camera = Object.FindAnyObjectByType<Camera>();
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = BackdropInk;
    }

    /// <summary>
    /// A named, empty layer for labels, a unit in front of the camera and moving with it.
    /// </summary>
    public static Transform Create(string name) {
        Transform layer = new GameObject(name).transform;
        layer.SetParent(Object.FindAnyObjectByType<Camera>().transform, false);
        layer.localPosition = new Vector3(0f, 0f, 1f);
        return layer;
    }

    /// <summary>
    /// Adds a label centred across the view: y is the height of its middle as a fraction of the
    /// view from the bottom, size its font size in screen pixels. A null material gives the plain
    /// text material; shadow keeps the drop shadow under the letters.
    /// </summary>
    public static void AddLabel(Transform layer, string name, string text, Material material,
            float y, int size, Color color, bool shadow) {
        Camera camera = layer.parent.GetComponent<Camera>();
        float viewHeight = camera.orthographicSize * 2f;
        // A font's capitals are about 0.7 of its size, and BlockText makes them seven cells tall.
        float cell = size * viewHeight / Screen.height * 0.1f;
        BlockText label = BlockText.Create(layer, name, cell, LabelOrder, material);
        label.transform.localPosition = new Vector3(0f, (y - 0.5f) * viewHeight, 0f);
        if (!shadow) {
            label.ShadowCells = 0f;
        }
        label.Top = label.Bottom = color;
        label.Set(text);
    }
}
