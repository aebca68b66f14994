// Stand-in for the host: the Unity engine's renderer components (mesh, skinned mesh), their
// materials, property blocks, bounds and visibility, the MeshFilter, and lights. Nothing is drawn;
// the camera pass marks which renderers a camera saw.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        internal static readonly List<Renderer> all = new List<Renderer>();

        [SerializeField] private Material[] m_Materials = new Material[0];
        [NonSerialized] private PropertyStore block;

        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        protected Renderer() { all.Add(this); }

        /// <summary>Set by the camera pass: true when an enabled camera saw the bounds last frame.</summary>
        public bool isVisible { get; internal set; }

        public Material sharedMaterial
        {
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        /// <summary>Copies the block's values onto the renderer; null removes them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = block ?? new PropertyStore();
            block.CopyFrom(properties.store);
        }

        /// <summary>Copies the renderer's values into dest (emptied first).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.store.CopyFrom(block);
        }

        /// <summary>Local bounds of what this renderer draws (a mesh's bounds, or a point).</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>World-space box around the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                var result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    result.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return result;
            }
        }

        /// <summary>True when queries and cameras may see this renderer.</summary>
        internal bool Live => this && enabled && gameObject && gameObject.activeInHierarchy;
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get { MeshFilter filter = GetComponent<MeshFilter>(); return filter && filter.sharedMesh ? filter.sharedMesh.bounds : base.LocalBounds; }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        private float[] weights = new float[0];

        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : base.LocalBounds;

        private float[] Weights
        {
            get
            {
                int count = sharedMesh ? sharedMesh.blendShapeCount : 0;
                if (weights.Length < count) Array.Resize(ref weights, count);
                return weights;
            }
        }

        /// <summary>Blend shape weights (0–100) for the shared mesh's shapes; out-of-range indices are ignored.</summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            float[] w = Weights;
            if (index >= 0 && index < w.Length) w[index] = value;
        }
        public float GetBlendShapeWeight(int index)
        {
            float[] w = Weights;
            return index >= 0 && index < w.Length ? w[index] : 0f;
        }
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
        public LightRenderMode renderMode = LightRenderMode.Auto;
    }
}
