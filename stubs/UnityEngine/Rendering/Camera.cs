// Stand-in for the host: the Unity engine's cameras and their render pass. Once a frame the
// player loop's render hook runs each enabled camera: onPreCull, visibility of renderers
// (Renderer.isVisible), onPreRender, onPostRender. Nothing is rasterised.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public int cullingMask = -1;
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        private static readonly List<Camera> all = new List<Camera>();
        // The render pass runs from the player loop's render hook once cameras exist.
        static Camera() { PlayerLoop.onRender += RenderAll; }
        public Camera() { all.Add(this); }

        private static List<Camera> Live()
        {
            all.RemoveAll(c => !c);
            return all.FindAll(c => c.isActiveAndEnabled);
        }

        /// <summary>The first enabled camera tagged MainCamera (any enabled camera if none is tagged).</summary>
        public static Camera main
        {
            get
            {
                var live = Live();
                return live.Find(c => c.gameObject.CompareTag("MainCamera")) ?? (live.Count > 0 ? live[0] : null);
            }
        }

        /// <summary>World to camera space (camera looks down -Z, as in the engine).</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        // ---- the render pass ----

        /// <summary>Frames rendered (one per RenderAll) so far.</summary>
        public static int framesRendered;

        /// <summary>Runs every enabled camera once (the player loop's render hook).</summary>
        public static void RenderAll()
        {
            framesRendered++;
            Graphics.BeginFrame();
            var renderers = Renderer.all;
            renderers.RemoveAll(r => !r);
            foreach (Renderer renderer in renderers) renderer.isVisible = false;
            foreach (Camera camera in Live())
            {
                if (!camera || !camera.isActiveAndEnabled) continue;
                camera.Render(renderers);
            }
        }

        private static readonly Plane[] frustum = new Plane[6];

        private void Render(List<Renderer> renderers)
        {
            onPreCull?.Invoke(this);
            GeometryUtility.CalculateFrustumPlanes(this, frustum);
            foreach (Renderer renderer in renderers.ToArray())
                if (renderer && renderer.Live && (cullingMask & (1 << renderer.gameObject.layer)) != 0
                    && GeometryUtility.TestPlanesAABB(frustum, renderer.bounds))
                    renderer.isVisible = true;
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
        }
    }

    public static partial class GeometryUtility
    {
        /// <summary>The six inward-facing planes of the camera's view frustum.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
            => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
    }
}
