// Stand-in for the Unity engine: Camera (settings and orthographic screen-to-world mapping; nothing is rendered).
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        SolidColor = 2
    }

    /// <summary>
    /// Views along its transform's forward (+Z) axis. The orthographic view is orthographicSize
    /// world units from its centre to the top edge and aspect times that to the side edge, over the
    /// whole screen.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        Matrix4x4? customProjection;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The orthographic projection (OpenGL clip space) unless one has been set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection.HasValue) return customProjection.Value;
                Matrix4x4 m = default;
                m.m00 = 1f / (orthographicSize * aspect);
                m.m11 = 1f / orthographicSize;
                m.m22 = -2f / (farClipPlane - nearClipPlane);
                m.m23 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane);
                m.m33 = 1f;
                return m;
            }
            set => customProjection = value;
        }

        public void ResetProjectionMatrix() => customProjection = null;

        /// <summary>Screen pixels (origin bottom left) to the world point position.z units in front of the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = orthographicSize, w = h * aspect;
            var local = new Vector3((position.x / Screen.width * 2f - 1f) * w, (position.y / Screen.height * 2f - 1f) * h, position.z);
            return transform.position + transform.rotation * local;
        }
    }
}
