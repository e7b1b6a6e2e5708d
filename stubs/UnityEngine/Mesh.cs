// Stand-in for the Unity engine: Mesh and its vertex/index buffer types (data kept, nothing drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps what it is given: vertex lists (positions, colours, uvs, triangles) or raw vertex and
    /// index buffers with their sub-mesh descriptors.
    /// </summary>
    public sealed class Mesh : Object
    {
        int vertexCount, indexCount;
        /// <summary>
        /// These raw buffers are kept apart from the vertices and triangles arrays. Data written
        /// with SetVertexBufferData never shows up in vertices, so RecalculateBounds ignores it. In
        /// Unity, the vertices array reads back the positions in the vertex buffer.
        /// </summary>
        Array vertexData, indexData;
        VertexAttributeDescriptor[] layout;
        IndexFormat indexFormat;
        readonly Dictionary<int, SubMeshDescriptor> subMeshes = new Dictionary<int, SubMeshDescriptor>();

        /// <summary>
        /// The getters hand out the stored array itself, so writing into it changes the mesh
        /// directly, whereas Unity's mesh getters return copies.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;

        /// <summary>A hint for frequent updates; nothing to do here.</summary>
        public void MarkDynamic() { }

        public void Clear()
        {
            vertices = new Vector3[0];
            uv = new Vector2[0];
            colors32 = new Color32[0];
            triangles = new int[0];
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        /// <summary>
        /// The submesh argument is ignored: every call replaces the one shared triangles array,
        /// while Unity sets the indices of that submesh only.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

        /// <summary>Only channel 0 (uv) is kept.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uv = uvs.ToArray();
        }

        /// <summary>The box around the vertices.</summary>
        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            this.vertexCount = vertexCount;
            layout = attributes;
            vertexData = null;
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            this.indexCount = indexCount;
            indexFormat = format;
            indexData = null;
        }

        /// <summary>Copies count elements of data from dataStart to meshBufferStart of the vertex buffer.</summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream, MeshUpdateFlags flags) where T : struct
            => vertexData = CopyInto(vertexData, vertexCount, data, dataStart, meshBufferStart, count);

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags) where T : struct
            => indexData = CopyInto(indexData, indexCount, data, dataStart, meshBufferStart, count);

        /// <summary>
        /// Any index is accepted and subMeshCount stays as it is, unlike Unity, which throws for an
        /// index at or beyond subMeshCount. The flags are ignored.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags) => subMeshes[index] = desc;

        /// <summary>The buffer as a T[] of its declared size, with the data copied in.</summary>
        static Array CopyInto<T>(Array buffer, int size, T[] data, int dataStart, int meshBufferStart, int count)
        {
            // The buffer is typed by T rather than held as bytes. A write with a different element
            // type than the last one starts a fresh array and drops the earlier data, while Unity
            // writes any struct type into the same byte buffer.
            var typed = buffer as T[] ?? new T[size];
            Array.Copy(data, dataStart, typed, meshBufferStart, count);
            return typed;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8
    }

    public enum VertexAttribute
    {
        Position = 0,
        Color = 3,
        TexCoord0 = 4
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        UNorm8 = 2
    }

    public struct VertexAttributeDescriptor
    {
        readonly VertexAttribute attribute;
        readonly VertexAttributeFormat format;
        readonly int dimension, stream;

        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format, int dimension, int stream)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        readonly int indexStart, indexCount;

        public SubMeshDescriptor(int indexStart, int indexCount)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            bounds = default;
            firstVertex = 0;
            vertexCount = 0;
        }

        public Bounds bounds { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }
}
