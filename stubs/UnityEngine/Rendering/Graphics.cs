// Stand-in for the host: the Unity engine's immediate drawing (Graphics.DrawMesh, Graphics.Blit)
// and the UnityEngine.Rendering enums. Draws are recorded and counted, nothing is rendered; the
// public counters and lists let the host's example print what was drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum CompareFunction { Always = 8 }
}

namespace UnityEngine
{
    public static partial class Graphics
    {
        /// <summary>One recorded Graphics.DrawMesh call.</summary>
        public sealed partial class DrawnMesh
        {
            public int Frame;
            public string Mesh, Material, Camera;
            public int Vertices, Triangles, Layer;
            public Vector3 Position;
            public bool HasPropertyBlock;
        }

        /// <summary>All DrawMesh calls so far, and those of the current/last render frame.</summary>
        public static int drawMeshCount;
        public static readonly List<DrawnMesh> frameDraws = new List<DrawnMesh>();

        internal static void BeginFrame() { frameDraws.Clear(); }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true)
        {
            if (!mesh) throw new ArgumentNullException(nameof(mesh));
            if (!material) throw new ArgumentNullException(nameof(material));
            drawMeshCount++;
            string materialName = material.name ?? "";
            var draw = new DrawnMesh
            {
                Frame = Camera.framesRendered, Mesh = mesh.name, Material = materialName, Camera = camera ? camera.name : "",
                Vertices = mesh.vertexCount, Triangles = mesh.triangleCount, Layer = layer,
                Position = matrix.MultiplyPoint3x4(mesh.bounds.center), HasPropertyBlock = properties != null && !properties.isEmpty,
            };
            frameDraws.Add(draw);
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            // The blit leaves its destination as the active target, as the engine does.
            RenderTexture.active = dest;
        }
    }
}
