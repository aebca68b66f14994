// Stand-in for the host: the Unity engine's Mesh (vertex streams, triangles, bounds, bind poses,
// blend shape names). Data is stored and checked; nothing is uploaded or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] vertexData = new Vector3[0];
        private Color[] colorData = new Color[0];
        private Vector4[][] uvData = new Vector4[8][];
        private int[] indexData = new int[0];
        // Blend shape names in index order (a mesh asset may list them: { "blendShapes": [...] }).
        [SerializeField] private List<string> blendShapes = new List<string>();

        public Bounds bounds { get; set; }
        /// <summary>
        /// Always an empty array here with no setter, so a mesh never has bind poses; Unity lets
        /// them be assigned and returns them.
        /// </summary>
        public Matrix4x4[] bindposes { get; } = new Matrix4x4[0];

        public void MarkDynamic() { }

        public int vertexCount => vertexData.Length;

        public Vector3[] vertices { set => vertexData = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Color32[] colors32
        {
            set => colorData = value == null ? new Color[0] : Array.ConvertAll(value, c => (Color)c);
        }
        public Vector2[] uv { set => SetUVs(0, value); }
        public int[] triangles { set => SetTriangles(value, 0); }

        public void Clear(bool keepVertexLayout = true)
        {
            vertexData = new Vector3[0]; colorData = new Color[0];
            uvData = new Vector4[8][]; indexData = new int[0];
        }

        private static T[] Range<T>(IList<T> source, int start, int length)
        {
            if (source == null) return new T[0];
            if (start < 0 || length < 0 || start + length > source.Count)
                throw new ArgumentOutOfRangeException(nameof(start), "Mesh data range is outside the supplied array.");
            var result = new T[length];
            for (int i = 0; i < length; i++) result[i] = source[start + i];
            return result;
        }

        public void SetVertices(List<Vector3> inVertices) => vertexData = Range(inVertices, 0, inVertices?.Count ?? 0);
        public void SetVertices(Vector3[] inVertices, int start, int length) => vertexData = Range(inVertices, start, length);

        private void StoreUV(int channel, Vector4[] data) { uvData[channel] = data; }
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs, 0, uvs?.Count ?? 0);
        public void SetUVs(int channel, Vector2[] uvs) => SetUVs(channel, uvs, 0, uvs?.Length ?? 0);
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs, 0, uvs?.Count ?? 0);
        public void SetUVs(int channel, List<Vector2> uvs, int start, int length) => StoreUV(channel, Array.ConvertAll(Range(uvs, start, length), v => new Vector4(v.x, v.y, 0f, 0f)));
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) => StoreUV(channel, Array.ConvertAll(Range(uvs, start, length), v => new Vector4(v.x, v.y, 0f, 0f)));
        public void SetUVs(int channel, List<Vector4> uvs, int start, int length) => StoreUV(channel, Range(uvs, start, length));

        public void SetColors(List<Color> inColors) => colorData = Range(inColors, 0, inColors?.Count ?? 0);
        public void SetColors(Color32[] inColors, int start, int length) => colorData = Array.ConvertAll(Range(inColors, start, length), c => (Color)c);

        /// <summary>Indices that point past the vertices are refused with an error, as the engine does.</summary>
        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true) => SetTriangles(inTriangles?.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] indices, int submesh, bool calculateBounds = true)
        {
            indices = indices ?? new int[0];
            if (indices.Length % 3 != 0)
            {
                Debug.LogError($"Mesh {name}: triangle index count {indices.Length} is not a multiple of 3.");
                return;
            }
            foreach (int index in indices)
                if (index < 0 || index >= vertexData.Length)
                {
                    Debug.LogError($"Mesh {name}: triangles reference vertex {index} of {vertexData.Length}.");
                    return;
                }
            indexData = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public int triangleCount => indexData.Length / 3;

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var result = new Bounds(vertexData[0], Vector3.zero);
            for (int i = 1; i < vertexData.Length; i++) result.Encapsulate(vertexData[i]);
            bounds = result;
        }

        // ---- blend shapes: only their names are kept ----

        public int blendShapeCount => blendShapes.Count;
        public string GetBlendShapeName(int shapeIndex) => blendShapes[shapeIndex];
    }
}
