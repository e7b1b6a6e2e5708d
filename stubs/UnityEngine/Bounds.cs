// Stand-in for the Unity engine: Bounds.
using System;

namespace UnityEngine
{
    /// <summary>Axis-aligned box kept as centre and half-size, as Unity does.</summary>
    [Serializable]
    public struct Bounds
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 size => m_Extents * 2f;
    }
}
