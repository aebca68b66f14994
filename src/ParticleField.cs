/*
 * Simulates groups of particles in fixed 1/60-second steps, and batches textured quads by material
 * for drawing. Serializable definitions and groups are checked by Validate and compiled into a
 * Catalog, whose FieldLayout maps field names to slots in each Particle's value arrays. Advance
 * turns elapsed time into Tick calls. In each Tick, group emitters spawn particles at fractional
 * rates, bound parents spawn children, and each particle is integrated and may switch to another
 * definition when its next-time runs out. Removed particles are pooled for reuse. JakParticleMesh
 * gathers quads between Clear and Draw, with one dynamic mesh per material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JakSurvivor {
    /// <summary>
    /// Only Clear empties the vertex lists; Draw does not, so a caller that draws every frame must
    /// call Clear before adding that frame's quads or the quads pile up.
    /// </summary>
    internal sealed class JakParticleMesh {
        /// <summary>
        /// Per-vertex lists for one material. Each quad adds four entries to every vertex list and
        /// six indices, so the vertex lists always have equal lengths.
        /// </summary>
        private sealed class Batch {
            internal readonly Mesh Mesh = new Mesh { name = "JakParticleBatch" };
            internal readonly List<Vector3> Vertices = new List<Vector3>();
            internal readonly List<Vector2> Uv = new List<Vector2>();
            internal readonly List<Color> Colors = new List<Color>();
            internal readonly List<Vector4> Probes = new List<Vector4>();
            internal readonly List<Vector2> Depths = new List<Vector2>();
            internal readonly List<int> Triangles = new List<int>();
            internal Batch() { Mesh.MarkDynamic(); }
            /// <summary>
            /// Keeps the Mesh itself; Draw rebuilds its contents from the lists.
            /// </summary>
            internal void Clear() { Vertices.Clear(); Uv.Clear(); Colors.Clear(); Probes.Clear(); Depths.Clear(); Triangles.Clear(); }
        }

        private readonly Dictionary<Material, Batch> batches = new Dictionary<Material, Batch>();
        /// <summary>
        /// The same white tint block is passed with every draw.
        /// </summary>
        private readonly MaterialPropertyBlock white = new MaterialPropertyBlock();

        internal JakParticleMesh() { white.SetVector("_TintColor", Vector4.one); }

        internal void Clear() { foreach (var b in batches.Values) b.Clear(); }
        /// <summary>
        /// Corners are center ± right ± up, so right and up are half-extents. For example, center
        /// (0,0,0), right (1,0,0) and up (0,1,0) give corners (-1,-1), (1,-1), (1,1), (-1,1). The
        /// probe goes to UV channel 1 and the depth to the x of UV channel 2.
        /// </summary>
        internal void Quad(Material material, Vector3 center, Vector3 right, Vector3 up, Color color, Vector4 probe = new Vector4(), float depth = 0) {
            // A batch is created the first time a material is used, keyed by the material
            // reference.
            Batch b; if (!batches.TryGetValue(material, out b)) batches.Add(material, b = new Batch());
            // Base index of the four vertices about to be added.
            int i = b.Vertices.Count;
            b.Vertices.Add(center - right - up); b.Vertices.Add(center + right - up); b.Vertices.Add(center + right + up); b.Vertices.Add(center - right + up);
            b.Uv.Add(Vector2.zero); b.Uv.Add(Vector2.right); b.Uv.Add(Vector2.one); b.Uv.Add(Vector2.up);
            for (int n = 0; n < 4; n++) { b.Colors.Add(color); b.Probes.Add(probe); b.Depths.Add(new Vector2(depth, 0)); }
            // Two triangles that share the diagonal from corner 0 to corner 2.
            b.Triangles.Add(i); b.Triangles.Add(i + 1); b.Triangles.Add(i + 2); b.Triangles.Add(i); b.Triangles.Add(i + 2); b.Triangles.Add(i + 3);
        }
        internal void Draw(Camera camera, int layer) {
            foreach (var pair in batches) {
                // Clearing the mesh before setting vertices lets this frame's vertex count be
                // smaller than the count used by the old triangle indices.
                Batch b = pair.Value; if (b.Vertices.Count == 0) continue; b.Mesh.Clear(); b.Mesh.SetVertices(b.Vertices); b.Mesh.SetUVs(0, b.Uv);
                b.Mesh.SetColors(b.Colors); b.Mesh.SetUVs(1, b.Probes); b.Mesh.SetUVs(2, b.Depths); b.Mesh.SetTriangles(b.Triangles, 0);
                // The identity matrix means the vertices are already in world space; shadows are
                // neither cast nor received.
                Graphics.DrawMesh(b.Mesh, Matrix4x4.identity, pair.Key, layer, camera, 0, white, UnityEngine.Rendering.ShadowCastingMode.Off, false);
            }
        }
        internal void Dispose() {
            // Unity's bool check on the mesh skips meshes that are already destroyed; outside play
            // mode DestroyImmediate is used instead of Destroy.
            foreach (Batch b in batches.Values) if (b.Mesh) { if (Application.isPlaying) UnityEngine.Object.Destroy(b.Mesh); else UnityEngine.Object.DestroyImmediate(b.Mesh); }
            batches.Clear();
        }
    }

    /// <summary>
    /// A sampled value is value + t × multiplier, where t is drawn from [0, range) or, with
    /// integerRange, is a whole number from 0 to range. A non-empty copy makes Patch read that
    /// other field instead of sampling.
    /// </summary>
    [Serializable]
    internal sealed class JakParticleField { public string key = ""; public string copy = ""; public float value; public float range; public float multiplier = 1; public bool integerRange; }
    [Serializable]
    internal sealed class JakParticleDefinition { public int id; public string texture = ""; public string[] textureFrames = Array.Empty<string>(); public string behavior = ""; public bool motionBlur; public bool glow; public JakParticleField[] fields = Array.Empty<JakParticleField>(); }
    /// <summary>
    /// part is a definition id. period, length and offset drive ActiveWindow, and rawCount adds the
    /// num count per tick instead of scaling it by active time.
    /// </summary>
    [Serializable]
    internal sealed class JakParticleItem { public int part; public float period; public float length; public float offset; public bool rawCount; public bool disabled; public string[] flags = Array.Empty<string>(); }
    [Serializable]
    internal sealed class JakParticleGroup { public int id; public string name = ""; public float duration; public float linger; public JakParticleItem[] items = Array.Empty<JakParticleItem>(); }
    internal sealed class JakParticleSimulation {
        /// <summary>
        /// The first 38 names must stay in the same order as the Field enum and the switch in
        /// Index. Names added later are appended after index 37.
        /// </summary>
        internal sealed class FieldLayout {
            internal readonly List<string> Names = new List<string> {
                "x","y","z","vel-x","vel-y","vel-z","accel-x","accel-y","accel-z","r","g","b","a","fade-r","fade-g","fade-b","fade-a",
                "scale-x","scale-y","scalevel-x","scalevel-y","rot-x","rot-z","rotvel-z","conerot-x","conerot-y","rotate-x","rotate-y","rotate-z",
                "launch-speed","friction","omega","userdata","timer","next-time","next-launcher","binding","num"
            };

            private readonly Dictionary<string, int> extra = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Unknown keys return -1 unless create is set. In that case the key is appended; for
            /// example, the first custom key gets index 38.
            /// </summary>
            internal int Index(string key, bool create = false) {
                // The built-in fields have fixed indices so common lookups avoid the dictionary.
                switch (key) {
                    case "x": return 0; case "y": return 1; case "z": return 2; case "vel-x": return 3; case "vel-y": return 4; case "vel-z": return 5; case "accel-x": return 6;
                    case "accel-y": return 7; case "accel-z": return 8; case "r": return 9; case "g": return 10; case "b": return 11; case "a": return 12; case "fade-r": return 13;
                    case "fade-g": return 14; case "fade-b": return 15; case "fade-a": return 16; case "scale-x": return 17; case "scale-y": return 18; case "scalevel-x": return 19;
                    case "scalevel-y": return 20; case "rot-x": return 21; case "rot-z": return 22; case "rotvel-z": return 23; case "conerot-x": return 24; case "conerot-y": return 25;
                    case "rotate-x": return 26; case "rotate-y": return 27; case "rotate-z": return 28; case "launch-speed": return 29; case "friction": return 30; case "omega": return 31;
                    case "userdata": return 32; case "timer": return 33; case "next-time": return 34; case "next-launcher": return 35; case "binding": return 36; case "num": return 37;
                }
                if (extra.TryGetValue(key, out int found)) return found;
                if (!create) return -1;
                found = Names.Count; Names.Add(key); extra.Add(key, found); return found;
            }
        }

        /// <summary>
        /// Key and Copy are slot indices resolved once. Copy is -1 when the field is sampled rather
        /// than copied.
        /// </summary>
        internal readonly struct CompiledField {
            internal readonly JakParticleField Source;
            internal readonly int Key;
            internal readonly int Copy;
            /// <summary>
            /// Both key and copy names are created when unknown, so compiling a definition can grow
            /// the shared layout.
            /// </summary>
            internal CompiledField(JakParticleField source, FieldLayout layout) { Source = source; Key = layout.Index(source.key, true); Copy = string.IsNullOrEmpty(source.copy) ? -1 : layout.Index(source.copy, true); }
        }

        internal sealed class Definition { internal JakParticleDefinition Source; internal CompiledField[] Fields; }
        /// <summary>
        /// Definitions.Add throws if two parts share an id.
        /// </summary>
        internal sealed class Catalog {
            internal readonly FieldLayout Layout = new FieldLayout();
            internal readonly Dictionary<int, Definition> Definitions = new Dictionary<int, Definition>();
            internal Catalog(JakParticleDefinition[] parts) {
                foreach (var source in parts) {
                    var compiled = new CompiledField[source.fields.Length];
                    for (int i = 0; i < compiled.Length; i++) compiled[i] = new CompiledField(source.fields[i], Layout);
                    Definitions.Add(source.id, new Definition { Source = source, Fields = compiled });
                }
            }
        }

        /// <summary>
        /// Cast to int and used directly as slot indices, so the order must match
        /// FieldLayout.Names. Count equals the number of built-in fields.
        /// </summary>
        internal enum Field {
            X, Y, Z, VelX, VelY, VelZ, AccelX, AccelY, AccelZ, R, G, B, A, FadeR, FadeG, FadeB, FadeA,
            ScaleX, ScaleY, ScalevelX, ScalevelY, RotX, RotZ, RotvelZ, ConerotX, ConerotY, RotateX, RotateY, RotateZ,
            LaunchSpeed, Friction, Omega, Userdata, Timer, NextTime, NextLauncher, Binding, Num, Count
        }

        /// <summary>
        /// The present flags tell "never set" apart from zero, so Get can return a caller's
        /// fallback.
        /// </summary>
        internal sealed class Particle {
            private readonly FieldLayout layout;
            private float[] values; private bool[] present;
            public JakParticleDefinition Definition;
            public float Age, ChildRemainder;
            public int NextId, Binding;
            public string Texture = "";
            public float Lifetime = 1f, Next = float.PositiveInfinity;
            internal Particle(FieldLayout layout) { this.layout = layout; values = new float[layout.Names.Count]; present = new bool[values.Length]; }
            /// <summary>
            /// Yields only the fields set since the last Clear, paired with their names.
            /// </summary>
            public IEnumerable<KeyValuePair<string, float>> Fields { get { for (int i = 0; i < values.Length; i++) if (present[i]) yield return new KeyValuePair<string, float>(layout.Names[i], values[i]); } }
            public float Get(string key, float fallback = 0) { return Get(layout.Index(key), fallback); }
            public void Set(string key, float value) { Set(layout.Index(key, true), value); }
            internal float Get(Field key, float fallback = 0) { return Get((int)key, fallback); }
            internal void Set(Field key, float value) { Set((int)key, value); }
            /// <summary>
            /// Returns the fallback for -1, for unset slots, and for slots added to the layout
            /// after this particle's arrays were sized.
            /// </summary>
            internal float Get(int index, float fallback = 0) { return index >= 0 && index < values.Length && present[index] ? values[index] : fallback; }
            /// <summary>
            /// Grows the arrays to the layout's current size when a name was added after this
            /// particle was created.
            /// </summary>
            internal void Set(int index, float value) { if (index >= values.Length) { Array.Resize(ref values, layout.Names.Count); Array.Resize(ref present, values.Length); } values[index] = value; present[index] = true; }
            /// <summary>
            /// Only the flags are cleared; old values cannot be read because Get checks present.
            /// </summary>
            internal void Clear() { Array.Clear(present, 0, present.Length); }
        }

        /// <summary>
        /// Fixed step, a cap on live particles, and per-emission birth bounds used by Validate,
        /// with a higher bound for one specific part id.
        /// </summary>
        private const float Frame = 1f / 60f;
        private const int Limit = 512;
        private const float BirthBound = 64;
        private const int WallExplodePart = 179;
        private const float WallExplodeBirths = 100;
        private static readonly Field[] Axes = { Field.X, Field.Y, Field.Z };
        private static readonly Field[] Velocities = { Field.VelX, Field.VelY, Field.VelZ };
        private static readonly Field[] Accelerations = { Field.AccelX, Field.AccelY, Field.AccelZ };
        private static readonly Field[] Fades = { Field.FadeR, Field.FadeG, Field.FadeB, Field.FadeA };
        private static readonly Field[] Colors = { Field.R, Field.G, Field.B, Field.A };
        private readonly Catalog catalog; private FieldLayout layout { get { return catalog.Layout; } }
        private readonly JakParticleGroup group;
        private System.Random random;
        private readonly float[] remainders;
        private Dictionary<int, Definition> definitions { get { return catalog.Definitions; } }
        /// <summary>
        /// Breadth-first closure over ids reached through binding and next-launcher fields. Ids
        /// with no matching definition are still returned but are not expanded further.
        /// </summary>
        internal static HashSet<int> ReferencedIds(JakParticleDefinition[] parts, IEnumerable<int> initial) {
            var result = new HashSet<int>(initial); var pending = new Queue<int>(result);
            while (pending.Count > 0) {
                int id = pending.Dequeue(); var part = System.Linq.Enumerable.FirstOrDefault(parts, p => p.id == id);
                if (part == null) continue;
                foreach (var field in System.Linq.Enumerable.Where(part.fields, f => f.key == "binding" || f.key == "next-launcher")) {
                    int next = (int)field.value; if (result.Add(next)) pending.Enqueue(next);
                }
            }
            return result;
        }
        /// <summary>
        /// Throws ArgumentException at the first problem found.
        /// </summary>
        internal static void Validate(JakParticleDefinition[] parts, JakParticleGroup[] groups) {
            if (parts == null || groups == null) throw new ArgumentException("Particle definitions and groups are required.");
            var ids = new HashSet<int>();
            foreach (var part in parts) {
                if (part == null || !ids.Add(part.id) || part.fields == null || part.texture == null) throw new ArgumentException("Invalid or duplicate particle definition.");
                foreach (var field in part.fields) {
                    // Besides each number, the far end of a sampled range must also be finite.
                    if (field == null || string.IsNullOrEmpty(field.key) || field.copy == null || !Finite(field.value) || !Finite(field.range) || !Finite(field.multiplier) || !Finite(field.value + field.range * field.multiplier)) throw new ArgumentException("Particle fields must contain finite values.");
                    // Example: value 40, range 20, multiplier 1 gives 60, which is within the
                    // bound of 64.
                    if (field.key == "num" && (Math.Abs(field.value) + Math.Abs(field.range * field.multiplier)) > (part.id == WallExplodePart ? WallExplodeBirths : BirthBound)) throw new ArgumentException("Emitter exceeds its supported source birth bound.");
                    if (field.integerRange && (field.range < 0 || field.range > 100000)) throw new ArgumentException("Integer random range is outside supported bounds.");
                }
            }
            var names = new HashSet<string>();
            foreach (var group in groups) {
                if (group == null || string.IsNullOrEmpty(group.name) || !names.Add(group.name) || group.items == null || !Finite(group.duration) || !Finite(group.linger) || group.duration < 0 || group.linger < 0 || group.duration + group.linger > 60) throw new ArgumentException("Invalid particle group or tail longer than one minute.");
                // A period of 0 means the emitter is always active. A nonzero period must be at
                // least Frame/5 (1/300 s), which limits how many cycles one tick's window can
                // span.
                foreach (var emitter in group.items) if (emitter == null || !ids.Contains(emitter.part) || !Finite(emitter.period) || !Finite(emitter.length) || !Finite(emitter.offset) || emitter.period < 0 || (emitter.period > 0 && emitter.period < Frame / 5) || emitter.length < 0 || emitter.offset < 0) throw new ArgumentException("Invalid particle group emitter.");
            }
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        public float Age { get; private set; }
        public int Births { get; private set; }
        public int Created { get; private set; }
        /// <summary>
        /// Outer limit for wave-trail particles in the XZ plane; Reset sets it back to 18.
        /// </summary>
        public float WaveRadius = 18f;
        public List<Particle> Particles { get; } = new List<Particle>();
        private readonly Stack<Particle> pool = new Stack<Particle>();
        public JakParticleSimulation(JakParticleDefinition[] parts, JakParticleGroup source, int seed) : this(new Catalog(parts), source, seed) { }
        /// <summary>
        /// One fractional birth carry per group item, so low rates still emit over time.
        /// </summary>
        internal JakParticleSimulation(Catalog catalog, JakParticleGroup source, int seed) { this.catalog = catalog; group = source; random = new System.Random(seed); remainders = new float[source.items.Length]; }
        /// <summary>
        /// Compares by reference, not by contents.
        /// </summary>
        internal bool Matches(Catalog sourceCatalog, JakParticleGroup source) { return ReferenceEquals(catalog, sourceCatalog) && ReferenceEquals(group, source); }
        /// <summary>
        /// Cleared particles go back to the pool instead of being discarded.
        /// </summary>
        internal void ClearParticles() { foreach (Particle particle in Particles) pool.Push(particle); Particles.Clear(); }
        /// <summary>
        /// Created and the pool survive a reset; everything that affects emission timing and
        /// randomness starts over.
        /// </summary>
        internal void Reset(int seed) { ClearParticles(); Array.Clear(remainders, 0, remainders.Length); random = new System.Random(seed); pending = 0; Age = 0f; Births = 0; WaveRadius = 18f; }
        /// <summary>
        /// Example: value 10, integer range 3 and multiplier 2 give 10, 12, 14 or 16 with equal
        /// chance.
        /// </summary>
        public float Sample(JakParticleField field) { double t = field.integerRange ? random.Next(0, Math.Max(0, (int)field.range) + 1) : random.NextDouble() * field.range; return field.value + (float)t * field.multiplier; }
        private void Patch(Particle particle, Definition definition, bool birth) {
            // An empty texture keeps the current one, so a transition can change other fields
            // without changing the texture.
            if (!string.IsNullOrEmpty(definition.Source.texture)) particle.Texture = definition.Source.texture;
            // Without a next-time field in this definition, the particle gets no further
            // transition.
            particle.Next = float.PositiveInfinity;
            foreach (var field in definition.Fields) {
                // Copies read the current value, so copying a field that was set earlier in the
                // same list gives the new value. Copying an unset field gives 0.
                float value = field.Copy < 0 ? Sample(field.Source) : particle.Get(field.Copy);
                particle.Set(field.Key, value);
                // At birth the timer is the full lifetime; on a transition it counts from the
                // particle's current age.
                if (field.Key == (int)Field.Timer) particle.Lifetime = birth ? value : particle.Age + value;
                else if (field.Key == (int)Field.NextTime) particle.Next = value;
                else if (field.Key == (int)Field.NextLauncher) particle.NextId = (int)value;
                else if (field.Key == (int)Field.Binding) particle.Binding = (int)value;
            }
        }
        public Particle Spawn(int id) {
            // Returns null when the 512-particle cap is reached or the id is unknown, so callers
            // must allow for no particle.
            if (Particles.Count >= Limit || !definitions.TryGetValue(id, out var definition)) return null;
            var source = definition.Source;
            // Created counts only fresh allocations, not particles reused from the pool.
            Particle p; if (pool.Count > 0) p = pool.Pop(); else { p = new Particle(layout); Created++; } p.Clear();
            // A pooled particle keeps its old scalar state, so that state is reset before Patch
            // applies the new definition.
            p.Definition = source; p.Texture = ""; p.Age = p.ChildRemainder = 0f; p.Lifetime = 1f; p.Next = float.PositiveInfinity; p.Binding = p.NextId = 0; Patch(p, definition, true);
            // Cone angles are in degrees. Velocity is turned about X by conerot-x and about Y by
            // the negative of conerot-y.
            double x = p.Get(Field.ConerotX) * Math.PI / 180.0, y = p.Get(Field.ConerotY) * Math.PI / 180.0; Rotate(p, Velocities, x, -y, 0);
            if (source.behavior == "spline-align" || source.behavior == "lightning-align") {
                double rx = p.Get(Field.RotateX) * Math.PI / 180.0, ry = p.Get(Field.RotateY) * Math.PI / 180.0, rz = p.Get(Field.RotateZ) * Math.PI / 180.0;
                Rotate(p, Axes, rx, ry, rz); Rotate(p, Velocities, rx, ry, rz); Rotate(p, Accelerations, rx, ry, rz);
            }
            // Stores the launch speed as the length of the velocity after rotation.
            if (source.motionBlur) { float vx = p.Get(Field.VelX), vy = p.Get(Field.VelY), vz = p.Get(Field.VelZ); p.Set(Field.LaunchSpeed, (float)Math.Sqrt(vx * vx + vy * vy + vz * vz)); }
            // A random frame overrides any texture set by Patch.
            if (source.textureFrames.Length > 0) p.Texture = source.textureFrames[random.Next(source.textureFrames.Length)];
            if (source.behavior == "wave-converge") {
                // A uniform height in [-1, 1] with a uniform angle gives a uniform direction on
                // the sphere. The x field, defaulting to 1, supplies the radius.
                double angle = random.NextDouble() * Math.PI * 2; float vertical = (float)(random.NextDouble() * 2 - 1), r = (float)Math.Sqrt(1 - vertical * vertical);
                float radius = p.Get(Field.X, 1);
                p.Set(Field.X, (float)Math.Cos(angle) * r * radius); p.Set(Field.Y, vertical * radius); p.Set(Field.Z, (float)Math.Sin(angle) * r * radius);
            }
            Particles.Add(p); Births++; return p;
        }
        private float Count(int id) {
            if (!definitions.TryGetValue(id, out var definition)) return 0;
            // The first num field wins. Without one the count is 1, and an unknown id gives 0. The
            // result may be fractional or negative.
            foreach (var field in definition.Fields) if (field.Key == (int)Field.Num) return Sample(field.Source);
            return 1;
        }
        /// <summary>
        /// Fractions are dropped: a count of 2.7 launches 2 particles, and a negative count
        /// launches none.
        /// </summary>
        public void Launch(int id) { int births = (int)Math.Max(0, Count(id)); for (int i = 0; i < births && i < Limit; i++) Spawn(id); }
        /// <summary>
        /// Returns how much of [start, end) falls inside the item's active spans, each beginning at
        /// offset + k × period and lasting length. Example: offset 0, period 1, length 0.25, start
        /// 0.9, end 1.1. Cycle 0 adds nothing and cycle 1 adds 1.1 − 1 = 0.1.
        /// </summary>
        public static float ActiveWindow(float start, float end, JakParticleItem item) {
            if (end <= start || end <= item.offset) return 0; start = Math.Max(start, item.offset);
            if (item.period <= 0) return end - start;
            float total = 0; int first = (int)Math.Floor((start - item.offset) / item.period), last = (int)Math.Floor((end - item.offset) / item.period);
            for (int cycle = first; cycle <= last; cycle++) { float begin = item.offset + cycle * item.period; total += Math.Max(0f, Math.Min(end, begin + item.length) - Math.Max(start, begin)); }
            return total;
        }
        /// <summary>
        /// Time not yet consumed by whole ticks, kept as a double to limit drift.
        /// </summary>
        private double pending;
        public void Advance(float delta, bool continuous = false) {
            if (delta <= 0 || float.IsNaN(delta) || float.IsInfinity(delta)) return;
            // A very large delta is capped at the group's full duration plus linger plus 3
            // seconds, which bounds the number of ticks.
            pending += Math.Min(delta, group.duration + group.linger + 3);
            // The small epsilon lets a pending amount that rounds just below Frame still run a
            // tick.
            while (pending + 1e-8 >= Frame) { Tick(continuous); pending -= Frame; }
        }
        private void Tick(bool continuous) {
            // Unless continuous is set, emission windows stop at the group duration while existing
            // particles keep updating.
            int inherited = Particles.Count; float end = continuous ? Age + Frame : Math.Min(Age + Frame, group.duration);
            for (int i = 0; i < group.items.Length; i++) {
                var item = group.items[i]; if (item.disabled) continue;
                float window = ActiveWindow(Age, end, item); if (window <= 0) continue;
                // Example: num 0.5 over a full 1/60 window adds 0.5 × (1/60) × 60 = 0.5, so one
                // particle is born every second tick and the fraction carries over.
                remainders[i] += Count(item.part) * (item.rawCount ? 1 : window * 60); float whole = (float)Math.Floor(remainders[i]); remainders[i] -= whole;
                int births = (int)Math.Min(Limit, whole); for (int n = 0; n < births; n++) Spawn(item.part);
            }
            // For group 107 only particles that existed before this tick's emission are updated;
            // otherwise newborns also move this tick.
            int active = group.id == 107 ? inherited : Particles.Count;
            // Iterating backwards lets RemoveAt drop the current particle without skipping any.
            // Children appended during the loop are not updated until the next tick.
            for (int particleIndex = active - 1; particleIndex >= 0; particleIndex--) {
                var p = Particles[particleIndex];
                if (p.Binding != 0) {
                    p.ChildRemainder += Count(p.Binding);
                    // Children start at the parent's position only. The carry is reduced even when
                    // Spawn fails, so a full list cannot loop forever.
                    while (p.ChildRemainder >= 1) { var child = Spawn(p.Binding); if (child != null) foreach (Field axis in Axes) child.Set(axis, p.Get(axis)); p.ChildRemainder -= 1; }
                }
                float remaining = Frame; int transitions = 0;
                while (remaining > 0) {
                    // Splits the frame at the next transition so the new definition applies to the
                    // rest of the frame.
                    float step = Math.Min(remaining, Math.Max(0f, p.Next));
                    Integrate(p, step);
                    // Clamps the XZ distance while keeping the direction. For example, x 30 and z
                    // 40 (radius 50) with WaveRadius 18 become 10.8 and 14.4.
                    if (p.Definition.behavior == "wave-trail") { float px = p.Get(Field.X), pz = p.Get(Field.Z); float radius = (float)Math.Sqrt(px * px + pz * pz); if (radius > WaveRadius && radius > 0) { p.Set(Field.X, px * WaveRadius / radius); p.Set(Field.Z, pz * WaveRadius / radius); } }
                    p.Age += step; p.Next -= step; remaining -= step;
                    if (p.Next <= 0) {
                        // A zero-time step with Next at 0 would repeat forever, so after eight
                        // transitions in one frame, further transitions are blocked until a later
                        // Patch sets a new next-time.
                        if (++transitions > 8 || !definitions.TryGetValue(p.NextId, out var next)) p.Next = float.PositiveInfinity; else Patch(p, next, false);
                    }
                }
                // A particle dies when its lifetime runs out, or when its alpha (default 128) is
                // at or below 0 and no transition is pending.
                if (p.Age >= p.Lifetime || (p.Get(Field.A, 128) <= 0 && float.IsPositiveInfinity(p.Next))) { Particles.RemoveAt(particleIndex); pool.Push(p); }
            }
            Age += Frame;
        }
        /// <summary>
        /// Rotates about X, then Y, then Z. All-zero angles return early, which also leaves unset
        /// fields unset.
        /// </summary>
        private static void Rotate(Particle particle, Field[] fields, double rx, double ry, double rz) {
            if (rx == 0 && ry == 0 && rz == 0) return;
            double x0 = particle.Get(fields[0]), y0 = particle.Get(fields[1]), z0 = particle.Get(fields[2]);
            double y1 = y0 * Math.Cos(rx) - z0 * Math.Sin(rx), z1 = y0 * Math.Sin(rx) + z0 * Math.Cos(rx);
            double x2 = x0 * Math.Cos(ry) + z1 * Math.Sin(ry), z2 = -x0 * Math.Sin(ry) + z1 * Math.Cos(ry);
            particle.Set(fields[0], (float)(x2 * Math.Cos(rz) - y1 * Math.Sin(rz)));
            particle.Set(fields[1], (float)(x2 * Math.Sin(rz) + y1 * Math.Cos(rz)));
            particle.Set(fields[2], (float)z2);
        }
        private static void Integrate(Particle p, float seconds) {
            // One 1/60 s frame gives a scale of 5. Velocities move positions per 1/300 s, while
            // acceleration and friction are applied per frame through scale/5.
            float scale = seconds * 300;
            if (p.Definition.behavior == "wave-converge") {
                float x = p.Get(Field.X), y = p.Get(Field.Y), z = p.Get(Field.Z); float radius = (float)Math.Sqrt(x * x + y * y + z * z);
                float acceleration = Math.Abs(p.Get(Field.AccelX));
                // Pulls velocity toward the origin along the unit direction, using the magnitude
                // of accel-x as the strength.
                if (radius > .0001f) for (int i = 0; i < Axes.Length; i++) p.Set(Velocities[i], p.Get(Velocities[i]) - p.Get(Axes[i]) / radius * acceleration * scale / 5);
                // Setting the lifetime to the current age makes the particle die at the end of
                // this tick.
                if (radius < .04f) p.Lifetime = p.Age;
            }
            // Position moves with the old velocity before acceleration is added. Friction 0 means
            // no damping; otherwise a full frame multiplies velocity by the friction value, and
            // the result never flips sign.
            for (int i = 0; i < Axes.Length; i++) { p.Set(Axes[i], p.Get(Axes[i]) + p.Get(Velocities[i]) * scale); float friction = p.Get(Field.Friction), v = p.Get(Velocities[i]) + (p.Definition.behavior == "wave-converge" ? 0 : p.Get(Accelerations[i])) * scale / 5; p.Set(Velocities[i], v * (friction == 0 ? 1 : Math.Max(0, 1 - (1 - friction) * scale / 5))); }
            // Unset scales start from 1.
            p.Set(Field.ScaleX, p.Get(Field.ScaleX, 1) + p.Get(Field.ScalevelX) * scale); p.Set(Field.ScaleY, p.Get(Field.ScaleY, 1) + p.Get(Field.ScalevelY) * scale);
            p.Set(Field.RotZ, p.Get(Field.RotZ) + p.Get(Field.RotvelZ) * scale);
            // Colors default to 128 and are clamped to the 0–255 range after fading.
            for (int i = 0; i < Colors.Length; i++) p.Set(Colors[i], Math.Max(0, Math.Min(255, p.Get(Colors[i], 128) + p.Get(Fades[i]) * scale)));
        }
    }
}
