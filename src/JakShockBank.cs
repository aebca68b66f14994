/*
 * Pools up to 64 electrical beams, each a reusable slot with a JakShockSimulation, a mesh and a
 * material. Launch takes a free slot or else the oldest one, restarts its simulation, sizes its
 * mesh indices, and starts tip effects and an optional sound. Update advances the live simulations
 * at 300 ticks per second using the current endpoints. It ends any shock whose simulation dies or
 * whose tracked transform is destroyed. Draw runs on every camera's pre-cull while the component
 * is enabled and rebuilds the vertices to face that camera. After Retire, the object destroys
 * itself once no shock, tip particle or voice fade remains.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JakSurvivor
{
    // Connected electrical beam display.
    internal sealed class JakShockBank : MonoBehaviour
    {
        /// <summary>
        /// Seconds over which a finished shock's voice fades; Finish also moves voiceTailUntil this
        /// far ahead so a retiring bank outlives the fade.
        /// </summary>
        internal const float VoiceFade = 0.24f;
        /// <summary>
        /// One slot per owner index; a Shock and its Mesh are created on first use and kept for
        /// reuse after the shock finishes.
        /// </summary>
        private readonly Shock[] shocks = new Shock[JakShockSimulation.OwnerLimit];
        private readonly bool[] occupied = new bool[JakShockSimulation.OwnerLimit];
        private readonly float[] ages = new float[JakShockSimulation.OwnerLimit];
        private readonly System.Random random = new System.Random();
        private JakEffectPlayer tips;
        private bool retiring;
        /// <summary>
        /// Time.time at which the latest voice fade ends; Update waits for it before destroying a
        /// retiring bank.
        /// </summary>
        private float voiceTailUntil;
        /// <summary>
        /// Index and UV arrays per point count, shared by every bank and mesh; an entry is built
        /// once and never changed afterwards.
        /// </summary>
        private static readonly Dictionary<int, (int[] Triangles, Vector2[] Texture, Vector2[] Tube)> topologies =
            new Dictionary<int, (int[] Triangles, Vector2[] Texture, Vector2[] Tube)>();

        /// <summary>
        /// Per-slot state; the 128-entry buffers hold four vertices per point for up to 32 points,
        /// matching the simulation's 32-entry line.
        /// </summary>
        private sealed class Shock
        {
            internal JakShockSimulation State;
            internal bool Live;
            internal Transform From;
            internal Transform To;
            /// <summary>
            /// Records whether a transform was given, so a transform destroyed later ends the shock
            /// instead of freezing it at its last point.
            /// </summary>
            internal bool TracksFrom;
            internal bool TracksTo;
            internal Vector3 FromPoint;
            internal Vector3 ToPoint;
            internal int Layer;
            internal int MeshPoints;
            internal Material Material;
            internal Mesh Mesh;
            internal JakAudio.Voice Voice;
            internal readonly Vector3[] Vertices = new Vector3[128];
            internal readonly Color32[] Colors = new Color32[128];
        }

        internal void Retire() { retiring = true; }

        private static JakShockSimulation.V V(Vector3 v)
        { return new JakShockSimulation.V(v.x, v.y, v.z); }
        private static Vector3 V(JakShockSimulation.V v)
        { return new Vector3(v.X, v.Y, v.Z); }
        private void OnEnable() { Camera.onPreCull += Draw; }

        internal void Launch(JakShockSpec spec, int tipPart,
            Transform from, Vector3 fromPoint, Transform to, Vector3 toPoint, int layer)
        { Launch(spec, tipPart, from, fromPoint, to, toPoint, layer, toPoint, Quaternion.identity); }

        internal void Launch(JakShockSpec spec, int tipPart,
            Transform from, Vector3 fromPoint, Transform to, Vector3 toPoint, int layer,
            Vector3 tip, Quaternion tipRotation)
        {
            if (JakEffects.Assets == null) return;
            for (int i = 0; i < shocks.Length; i++)
            {
                occupied[i] = shocks[i] != null && shocks[i].Live;
                ages[i] = occupied[i] ? shocks[i].State.Age : 0f;
            }
            // The first free slot wins; with all 64 live, the slot with the greatest Age in ticks
            // is reused.
            var slot = JakShockSimulation.Slot(occupied, ages);
            var shock = shocks[slot] ?? (shocks[slot] = new Shock
            { Mesh = new Mesh { name = "JakNativeShock" } });
            // Reusing a live slot ends it first so its voice fades instead of being dropped.
            if (shock.Live) Finish(shock);
            shock.From = from;
            shock.To = to;
            shock.TracksFrom = from;
            shock.TracksTo = to;
            shock.FromPoint = fromPoint;
            shock.ToPoint = toPoint;
            shock.Layer = layer;
            if (shock.State == null) shock.State = new JakShockSimulation(spec, random, V(fromPoint), V(toPoint));
            else shock.State.Restart(spec, V(fromPoint), V(toPoint));
            shock.Material = JakShock.Material(spec.texture, spec.numPoints);
            Topology(shock, spec.numPoints);
            shock.Live = true;
            // Duration is in simulation ticks at 300 per second, so 150 ticks give the tip effects
            // a 0.5 second life.
            float life = shock.State.Duration / 300f;
            if (!tips) tips = JakEffectPlayer.CreateLauncher(layer);
            tips.gameObject.layer = layer;
            tips.Launch(tipPart, tip, tipRotation, life);
            if (from && to) tips.Launch(tipPart, fromPoint, Quaternion.identity, life);
            if (spec.sound != "") shock.Voice = JakAudio.PlayAt(spec.sound, toPoint, gameObject, 0.8f);
        }

        /// <summary>
        /// Builds two ribbons, each with two vertices per point and two triangles between
        /// neighbouring points; 16 points give 64 vertices and 180 indices. UV channel 1 holds each
        /// point's fraction of the length from either end divided by 0.15.
        /// </summary>
        private static void Topology(Shock shock, int points)
        {
            if (shock.MeshPoints == points) return;
            if (!topologies.TryGetValue(points, out var topology))
            {
                var uv = new Vector2[points * 4];
                var tube = new Vector2[points * 4];
                var triangles = new int[(points - 1) * 12];
                for (int side = 0; side < 2; side++)
                    for (int point = 0; point < points; point++)
                    {
                        int v = side * points * 2 + point * 2;
                        // Integer division makes the step uneven for counts that do not divide
                        // 4096: 16 points step exactly 1/16, while 3 points step 1365/4096.
                        uv[v] = new Vector2(0f, 4096 / points * point / 4096f);
                        uv[v + 1] = new Vector2(1f, uv[v].y);
                        float fromStart = point / (points - 1f);
                        tube[v] = tube[v + 1] = new Vector2(fromStart / 0.15f,
                            (1f - fromStart) / 0.15f);
                        if (point == points - 1) continue;
                        int quad = (side * (points - 1) + point) * 6;
                        triangles[quad] = v;
                        triangles[quad + 1] = v + 1;
                        triangles[quad + 2] = v + 2;
                        triangles[quad + 3] = v + 1;
                        triangles[quad + 4] = v + 3;
                        triangles[quad + 5] = v + 2;
                    }
                topology = (triangles, uv, tube);
                topologies.Add(points, topology);
            }
            // Clearing first drops the old triangles, so setting fewer vertices cannot leave
            // indices pointing past the new vertex count.
            shock.Mesh.Clear();
            shock.Mesh.SetVertices(shock.Vertices, 0, points * 4);
            shock.Mesh.SetUVs(0, topology.Texture);
            shock.Mesh.SetUVs(1, topology.Tube);
            shock.Mesh.SetTriangles(topology.Triangles, 0);
            shock.Mesh.MarkDynamic();
            shock.MeshPoints = points;
        }

        private void Update()
        {
            // At 60 frames per second each frame advances 5 ticks.
            float ticks = Time.deltaTime * 300f;
            bool alive = false;
            foreach (var shock in shocks)
                if (shock != null && shock.Live)
                {
                    // A tracked end whose transform was destroyed ends the shock; unattached ends
                    // stay at their launch points.
                    if ((shock.TracksFrom && !shock.From) || (shock.TracksTo && !shock.To))
                    { Finish(shock); continue; }
                    if (shock.From) shock.FromPoint = shock.From.position;
                    if (shock.To) shock.ToPoint = shock.To.position;
                    shock.State.Advance(ticks, V(shock.FromPoint), V(shock.ToPoint));
                    if (!shock.State.Alive) Finish(shock); else alive = true;
                }
            if (!retiring || alive) return;
            if (tips && tips.HasParticles) return;
            if (Time.time >= voiceTailUntil) Destroy(gameObject);
        }

        /// <summary>
        /// Runs once per camera: one ribbon is offset along that camera's right and one along its
        /// up, both by the spec radius, forming a crossed beam around the simulated line.
        /// </summary>
        private void Draw(Camera camera)
        {
            if (!camera) return;
            var right = camera.transform.right;
            var up = camera.transform.up;
            foreach (var shock in shocks)
            {
                // Shocks still in the initial mode have no line yet.
                if (shock == null || !shock.Live || !shock.State.Drawn) continue;
                if ((camera.cullingMask & (1 << shock.Layer)) == 0) continue;
                var state = shock.State;
                int points = state.Points;
                for (int side = 0; side < 2; side++)
                {
                    var offset = (side == 0 ? right : up) * state.Spec.radius;
                    for (int point = 0; point < points; point++)
                    {
                        int v = side * points * 2 + point * 2;
                        var p = V(state.Line[point]);
                        var c = state.ColorAt(point);
                        var color = new Color32(c.R, c.G, c.B, c.A);
                        shock.Vertices[v] = p - offset;
                        shock.Vertices[v + 1] = p + offset;
                        shock.Colors[v] = color;
                        shock.Colors[v + 1] = color;
                    }
                }
                shock.Mesh.SetVertices(shock.Vertices, 0, points * 4);
                shock.Mesh.SetColors(shock.Colors, 0, points * 4);
                shock.Mesh.RecalculateBounds();
                // Vertices are already in world space, hence the identity matrix; the mesh draws
                // only for this camera, with no shadows cast or received.
                Graphics.DrawMesh(shock.Mesh, Matrix4x4.identity, shock.Material, shock.Layer, camera,
                    0, null, ShadowCastingMode.Off, false);
            }
        }

        /// <summary>
        /// Frees the slot for Launch, drops the transform references and starts the voice fade; the
        /// mesh and simulation stay for reuse.
        /// </summary>
        private void Finish(Shock shock)
        {
            shock.Live = false;
            shock.From = shock.To = null;
            if (shock.Voice != null) voiceTailUntil = Mathf.Max(voiceTailUntil, Time.time + VoiceFade);
            JakAudio.Fade(shock.Voice, VoiceFade);
            shock.Voice = null;
        }

        internal void Clear()
        {
            foreach (var shock in shocks)
                if (shock != null && shock.Live) Finish(shock);
        }
        private void OnDisable() { Camera.onPreCull -= Draw; Clear(); }
        /// <summary>
        /// Meshes belong to this bank and are destroyed with it; the tip launcher is released.
        /// </summary>
        private void OnDestroy()
        {
            Clear();
            foreach (var shock in shocks)
                if (shock != null && shock.Mesh) Destroy(shock.Mesh);
            if (tips) tips.Release();
        }
    }
}
