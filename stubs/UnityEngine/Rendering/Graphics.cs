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

        /// <summary>One recorded Graphics.Blit call.</summary>
        public sealed partial class Blitted
        {
            public int Frame;
            public string Source, Destination, Material;
        }

        /// <summary>All DrawMesh calls so far, and those of the current/last render frame.</summary>
        public static int drawMeshCount, blitCount;
        public static readonly List<DrawnMesh> frameDraws = new List<DrawnMesh>();
        public static readonly List<Blitted> frameBlits = new List<Blitted>();
        /// <summary>DrawMesh totals by material name, and the largest mesh drawn per material.</summary>
        public static readonly Dictionary<string, int> drawsByMaterial = new Dictionary<string, int>();
        public static readonly Dictionary<string, int> maxTrianglesByMaterial = new Dictionary<string, int>();
        /// <summary>Called for each draw (e.g. the example can log); null by default.</summary>
        public static Action<DrawnMesh> onDrawMesh;

        internal static void BeginFrame() { frameDraws.Clear(); frameBlits.Clear(); }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true)
        {
            if (!mesh) throw new ArgumentNullException(nameof(mesh));
            if (!material) throw new ArgumentNullException(nameof(material));
            drawMeshCount++;
            string materialName = material.name ?? "";
            drawsByMaterial.TryGetValue(materialName, out int count);
            drawsByMaterial[materialName] = count + 1;
            var draw = new DrawnMesh
            {
                Frame = Camera.framesRendered, Mesh = mesh.name, Material = materialName, Camera = camera ? camera.name : "",
                Vertices = mesh.vertexCount, Triangles = mesh.triangleCount, Layer = layer,
                Position = matrix.MultiplyPoint3x4(mesh.bounds.center), HasPropertyBlock = properties != null && !properties.isEmpty,
            };
            maxTrianglesByMaterial.TryGetValue(materialName, out int most);
            if (draw.Triangles > most) maxTrianglesByMaterial[materialName] = draw.Triangles;
            frameDraws.Add(draw);
            onDrawMesh?.Invoke(draw);
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            blitCount++;
            if (dest) dest.blitCount++;
            // The blit leaves its destination as the active target, as the engine does.
            RenderTexture.active = dest;
            frameBlits.Add(new Blitted { Frame = Camera.framesRendered, Source = source ? source.name : "", Destination = dest ? dest.name : "(screen)", Material = mat ? mat.name : "" });
        }
    }
}
