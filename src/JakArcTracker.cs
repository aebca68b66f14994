/*
 * Runs a cosmetic lightning arc from a weapon muzzle for one character, moving through Active,
 * Inactive and Dead states. A caller turns the arc on with Drive and off with Release, and
 * LateUpdate then advances a rope path, six bolt lanes, terminal sparks, looping sound and
 * cosmetic hit counting. Drive builds the rope, bolts, meshes and materials on first use; Kill
 * destroys them, so the next Drive after Kill builds them again. Draw hooks every camera's
 * pre-cull and uploads each lane's two vertex strips into dynamic meshes. JakArcWorld answers the
 * rope's world queries from physics casts and a per-update snapshot of enemy hurt boxes.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace JakSurvivor;

/// <summary>
/// Order 10010 makes this component's frame callbacks run after scripts with lower order values,
/// including the default 0.
/// </summary>
[DisallowMultipleComponent, DefaultExecutionOrder(10010)]
sealed class JakArcTracker : MonoBehaviour
{
    /// <summary>
    /// Active while the arc is requested, Inactive while the bolts fade out after Release, Dead
    /// once Kill has freed every resource.
    /// </summary>
    internal enum Phase { Active, Inactive, Dead }
    internal Phase State { get; private set; } = Phase.Dead;
    /// <summary>
    /// When set, Draw renders nothing while the simulation keeps running.
    /// </summary>
    internal bool CaptureHidden;
    internal JakArcRope Rope { get; private set; }
    internal JakLightningBolt[] Bolts { get; private set; }
    internal int CosmeticHitCount { get; private set; }
    /// <summary>
    /// Twelve strip meshes while initialized, zero after Kill.
    /// </summary>
    internal int ResourceCount => meshes == null ? 0 : meshes.Length;
    internal Transform Muzzle => muzzle;
    /// <summary>
    /// Layer shared by the muzzle effect, spark probes and drawn meshes; falls back to this
    /// object's layer when no muzzle is set.
    /// </summary>
    int Layer => muzzle ? muzzle.gameObject.layer : gameObject.layer;

    /// <summary>
    /// An id of 0 or a null follow only clears the request. The clock is sampled first so the ticks
    /// stored below belong to this frame.
    /// </summary>
    internal void Drive(uint id, Transform follow)
    {
        SampleClock();
        requested = id != 0 && follow;
        if (!requested) return;
        body = GetComponent<CharacterBody>();
        presentation = GetComponent<JakWeaponPresentation>();
        combat = GetComponent<JakWeaponCombat>();
        if (!body) return;
        Transform bodyModel = body.modelLocator ? body.modelLocator.modelTransform : null;
        // A different model or muzzle invalidates the built rope and meshes; Kill frees them and
        // nulls Rope, so Initialize runs again below.
        if (model != bodyModel || muzzle != follow) Kill();
        model = bodyModel;
        muzzle = follow;
        // Kill goes through Release, which clears requested, so the request is set again here.
        requested = true;
        // If the pooled muzzle effect was destroyed or its lease changed, the arc is released and
        // falls through to re-enter with a fresh effect.
        if (State == Phase.Active && (!effect || !effect.IsLease(effectLease))) Release();
        if (State == Phase.Active) { actionId = id; return; }
        // Rope doubles as the initialized flag: it is null on first use and after Kill.
        if (Rope == null) Initialize(id);
        Rope.Enter(JakArcWorld.ToV(muzzle.position), JakArcWorld.ToV(Aim()), JakArcWorld.ToV(body.transform.position));
        for (int i = 0; i < Bolts.Length; i++) Bolts[i].Fade(0, clock.Now);
        State = Phase.Active;
        actionId = id;
        // The lease id is kept so Release only returns the effect this tracker still holds, and
        // Drive can tell when the lease changed.
        effect = JakEffectPlayer.Spawn("arc-muzzle", muzzle.position, Quaternion.identity, muzzle);
        effectLease = effect.LeaseId;
        effect.gameObject.layer = Layer;
        effect.Driven = true;
        // Sound's volume ramps and the 2400-tick teardown measure from this tick.
        stateTick = clock.Now;
    }

    void Initialize(uint id)
    {
        // Zeroing both makes the first terminal spark fire on the first update that reaches a
        // terminal point.
        lastSpark = sparkInterval = 0;
        // Seeding from the action id makes bolt shapes and spark counts repeat for the same id.
        random = new System.Random(unchecked((int)id));
        Rope = new JakArcRope();
        world = new JakArcWorld(body);
        explodeSpec = JakEffects.ShockSpec("lightning-blue-shot-attack-explode");
        terminalSpec = JakEffects.ShockSpec("lightning-blue-shot-terminal");
        // Six lanes with two strips each (main and glow), so strip index is lane * 2 + end; lanes
        // 4 and 5 are built with the flag set and drawn with the second material.
        Bolts = new JakLightningBolt[6];
        meshes = new Mesh[12];
        materials = new Material[2];
        strips = new JakLightningBolt.Vertex[12][];
        for (int lane = 0; lane < 6; lane++)
        {
            Bolts[lane] = new JakLightningBolt(random, lane >= 4);
            for (int end = 0; end < 2; end++)
            {
                int index = lane * 2 + end;
                int capacity = Bolts[lane].Capacity;
                strips[index] = new JakLightningBolt.Vertex[capacity];
                meshes[index] = new Mesh { name = "JakNativeArcStrip" };
                meshes[index].MarkDynamic();
                meshes[index].vertices = new Vector3[capacity];
                // Index buffers are fixed at full capacity; DrawStrip pads unused vertices instead
                // of resizing them.
                meshes[index].triangles = Triangles(capacity);
            }
        }
        // These scratch arrays are shared by every strip, and DrawStrip writes each strip's full
        // capacity into them, so no strip may be longer than lane 0's.
        int vertexCount = Bolts[0].Capacity;
        positions = new Vector3[vertexCount]; uvs = new Vector2[vertexCount];
        ends = new Vector2[vertexCount]; colors = new Color32[vertexCount];
        materials[0] = CreateMaterial("jak3-vfx-lightning-tile.png");
        materials[1] = CreateMaterial("jak3-vfx-pal-lightning.png");
    }

    /// <summary>
    /// Builds a new material on the lightning shader that takes only the main texture of the named
    /// effect material; Kill destroys it.
    /// </summary>
    internal static Material CreateMaterial(string texture)
    {
        Material material = new Material(JakEffects.Assets.lightningShader);
        material.SetTexture("_MainTex", JakEffects.Material(texture, true).GetTexture("_MainTex"));
        return material;
    }

    /// <summary>
    /// When Active, returns the effect lease, starts fade mode 2 on each lane and moves to
    /// Inactive, restarting the stateTick count.
    /// </summary>
    internal void Release()
    {
        SampleClock();
        requested = false;
        if (State != Phase.Active) return;
        if (effect) effect.Release(effectLease);
        effect = null;
        for (int i = 0; i < Bolts.Length; i++) Bolts[i].Fade(2, clock.Now);
        stateTick = clock.Now;
        State = Phase.Inactive;
    }

    void Awake()
    {
        clock.Reset(Time.time);
        sampledFrame = Time.frameCount;
    }
    /// <summary>
    /// Advances the tick clock at most once per frame, since Drive, Release and LateUpdate may all
    /// run in the same frame.
    /// </summary>
    void SampleClock()
    {
        if (sampledFrame == Time.frameCount) return;
        sampledFrame = Time.frameCount;
        clock.Advance(Time.deltaTime);
    }
    void OnEnable() => Camera.onPreCull += Draw;
    void LateUpdate()
    {
        SampleClock();
        if (State == Phase.Dead) return;
        // Any lost dependency (dead body, missing or hidden muzzle, swapped model) tears
        // everything down at once instead of fading.
        if (!body || !body.healthComponent || !body.healthComponent.alive || !muzzle ||
            !muzzle.gameObject.activeInHierarchy || !body.modelLocator || model != body.modelLocator.modelTransform)
        { Kill(); return; }
        if (!requested) Release();
        Sound();
        // The rope and bolts stop simulating only once Inactive and lane 0 reports fade mode 3.
        if (State != Phase.Inactive || Bolts[0].FadeMode != 3)
        {
            // Aim() is evaluated as an argument before Rope.Update runs, so the world's target
            // snapshot is fresh for this update. The last argument is the arc action's age only
            // while Active and the current action is the arc, else -1.
            Rope.Update(JakArcWorld.ToV(muzzle.position), JakArcWorld.ToV(Aim()), JakArcWorld.ToV(body.transform.position),
                Time.deltaTime, State == Phase.Active, world,
                State == Phase.Active && combat.ActionKind == JakWeaponCombat.Kind.Arc ? combat.ActionAge : -1);
            for (int i = 0; i < Bolts.Length; i++) { Bolts[i].Setup(Rope.Path); Bolts[i].Update(clock.Now, clock.Previous); }
            // Example: IntRange yielding 4 and then 3 sets a 20-tick wait and spawns 3 terminal
            // sparks at the last path point.
            if (Rope.Path.Terminal && clock.Now - lastSpark >= sparkInterval)
            {
                lastSpark = clock.Now;
                sparkInterval = 5 * JakLightningBolt.IntRange(random, 3, 5);
                int count = JakLightningBolt.IntRange(random, 3, 5);
                for (int i = 0; i < count; i++)
                    JakShock.ProbeReplace(gameObject, terminalSpec, JakShock.TipParticle.ArcTerminal,
                        JakArcWorld.ToVector(Rope.Path.Points[Rope.Path.Count - 1]), null, Layer, 10);
            }
            if (State == Phase.Active) CosmeticSweep();
        }
        if (State == Phase.Inactive)
        {
            for (int i = 0; i < Bolts.Length; i++) Bolts[i].Update(clock.Now, clock.Previous);
            // Once Inactive for 2400 ticks since Release, everything is freed.
            if (clock.Now - stateTick >= 2400) Kill();
        }
    }

    void Sound()
    {
        float speed = presentation ? presentation.GunSpinSpeed : 0;
        float age = (clock.Now - stateTick) / 60f;
        bool active = State == Phase.Active;
        // While Active the target eases out: a speed of half 109226.664 gives 1 - 0.5² = 0.75.
        // Otherwise it is linear against the gun spin maximum.
        float target = active ? 1 - Square(1 - JakArcRope.Clamp(speed / 109226.664f)) : JakArcRope.Clamp(speed / JakGunSpin.MaximumSpeed);
        float delta = 2 * Time.deltaTime;
        // Moves by at most 2 per second of frame time, so a swing from 0 to 1 takes half a second.
        spinIntensity = spinIntensity < target ? Mathf.Min(target, spinIntensity + delta) : Mathf.Max(target, spinIntensity - delta);
        // The seventh argument ramps from -762 to 0 over the first 60 ticks after activation, and
        // from 0 to -762 over 60 ticks after release, after which the loop is stopped.
        if (active) loop = JakAudio.Play("arc-loop", muzzle.gameObject, null, true, .8f, false,
            age < 1 ? 1524 * Mathf.Lerp(-.5f, 0, age) : 0, 768);
        else if (age < 1) loop = JakAudio.Play("arc-loop", muzzle.gameObject, null, true, .8f, false,
            1524 * Mathf.Lerp(0, -.5f, age), 768);
        else { JakAudio.Stop(loop); loop = null; }
        // While active and below 0.1 the spin voice is left as it is; it is stopped only when not
        // active and below 0.001.
        if (spinIntensity > (active ? .1f : .001f)) spin = JakAudio.Play("arc-spin", muzzle.gameObject, null, true, .8f, false,
            1524 * Mathf.Lerp(-.5f, 0, spinIntensity), 1024 * Mathf.Lerp(active ? .75f : .3f, 1, spinIntensity));
        else if (!active) { JakAudio.Stop(spin); spin = null; }
    }
    static float Square(float value) => value * value;

    /// <summary>
    /// Refreshes the world's focus and target snapshot, then returns the aim direction from the
    /// muzzle.
    /// </summary>
    Vector3 Aim()
    {
        world.Focus = combat.ArcFocus;
        world.BeginUpdate();
        return world.Direction(muzzle.position, combat.ArcShot());
    }
    /// <summary>
    /// Each span reports its nearest visible eligible hurt box not yet in victims, so one health
    /// component counts once per pulse window.
    /// </summary>
    void CosmeticSweep()
    {
        // A pulse, timed on ticks divided by 300 and scaled by attack speed, clears victims so
        // every target can count again.
        if (gate.TryPulse(clock.Now / 300d, combat.SampledAttackSpeed)) victims.Clear();
        for (int i = 0; i < Rope.Path.SpanCount; i++)
        {
            var hit = world.Sweep(Rope.Path.Spans[i], victims, out Vector3 point);
            if (!hit) continue;
            victims.Add(hit.healthComponent.GetInstanceID()); CosmeticHitCount++;
            // Only a roll below 2 spawns an impact effect on the victim.
            if (JakLightningBolt.IntRange(random, 0, 10) < 2)
                JakShock.Probe(gameObject, explodeSpec, JakShock.TipParticle.ArcImpact, JakShock.VictimJoint(hit),
                    hit.healthComponent.gameObject, Layer, 10);
        }
    }

    /// <summary>
    /// Runs from Camera.onPreCull for each camera, so strips are emitted per camera using that
    /// camera's up vector.
    /// </summary>
    void Draw(Camera camera)
    {
        if (CaptureHidden || State == Phase.Dead || !camera || meshes == null || (camera.cullingMask & (1 << Layer)) == 0) return;
        for (int lane = 0; lane < Bolts.Length; lane++)
        {
            Bolts[lane].Emit(JakArcWorld.ToV(camera.transform.up), strips[lane * 2], strips[lane * 2 + 1], out int main, out int glow);
            DrawStrip(camera, lane * 2, main, Bolts[lane].Width, materials[lane < 4 ? 0 : 1]);
            DrawStrip(camera, lane * 2 + 1, glow, Bolts[lane].Width, materials[lane < 4 ? 0 : 1]);
        }
    }
    /// <summary>
    /// Converts a triangle strip into a triangle list, alternating vertex order so every face keeps
    /// the same winding; count 4 gives 0,1,2 and 1,3,2. Fewer than 3 vertices gives an empty array.
    /// </summary>
    internal static int[] Triangles(int count)
    {
        int[] result = new int[System.Math.Max(0, count - 2) * 3];
        for (int i = 0; i < count - 2; i++)
        {
            result[i * 3] = i;
            result[i * 3 + 1] = i + (i % 2 == 0 ? 1 : 2);
            result[i * 3 + 2] = i + (i % 2 == 0 ? 2 : 1);
        }
        return result;
    }
    /// <summary>
    /// Distances from the start and to the end in units of width; length 10, width 2, distance 3
    /// gives (1.5, 3.5).
    /// </summary>
    internal static Vector2 EndFade(JakLightningBolt.Vertex vertex, float length, float width) =>
        new Vector2(vertex.Distance / width, (length - vertex.Distance) / width);
    void DrawStrip(Camera camera, int index, int count, float width, Material material)
    {
        // Fewer than three vertices form no triangle.
        if (count < 3) return;
        Mesh mesh = meshes[index];
        int capacity = strips[index].Length;
        float length = strips[index][count - 1].Distance;
        for (int i = 0; i < capacity; i++)
        {
            // Slots past count repeat the last emitted vertex, so the extra triangles of the fixed
            // index buffer collapse to zero area.
            var vertex = strips[index][Math.Min(i, count - 1)];
            positions[i] = JakArcWorld.ToVector(vertex.Position);
            uvs[i] = new Vector2(vertex.U, vertex.V);
            ends[i] = EndFade(vertex, length, width);
            colors[i] = new Color32(128, 128, 128, vertex.Alpha);
        }
        mesh.SetVertices(positions, 0, capacity);
        mesh.SetUVs(0, uvs, 0, capacity);
        mesh.SetUVs(1, ends, 0, capacity);
        mesh.SetColors(colors, 0, capacity);
        // Positions are in world space under the identity matrix, so the bounds must follow them
        // for culling.
        mesh.RecalculateBounds();
        // Passing the camera restricts the draw to that camera, matching the per-camera Emit in
        // Draw.
        Graphics.DrawMesh(mesh, Matrix4x4.identity, material, Layer, camera, 0, null,
            UnityEngine.Rendering.ShadowCastingMode.Off, false);
    }
    /// <summary>
    /// Release runs first so the effect lease is returned before State becomes Dead; nulling Rope
    /// makes the next Drive call Initialize.
    /// </summary>
    internal void Kill()
    {
        Release();
        JakShock.Clear(gameObject);
        JakAudio.Stop(loop); JakAudio.Stop(spin); loop = spin = null; spinIntensity = 0;
        if (meshes != null) foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh);
        if (materials != null) foreach (Material material in materials) if (material) Destroy(material);
        meshes = null; materials = null; strips = null; Bolts = null; Rope = null;
        State = Phase.Dead;
        muzzle = model = null;
    }
    /// <summary>
    /// Unsubscribing in both callbacks is harmless, since removing an absent handler from an event
    /// does nothing.
    /// </summary>
    void OnDisable() { Camera.onPreCull -= Draw; Kill(); }
    void OnDestroy() { Camera.onPreCull -= Draw; Kill(); }

    readonly JakLightningBolt.TickClock clock = new JakLightningBolt.TickClock();
    JakWeaponRules.PulseGate gate;
    CharacterBody body;
    JakWeaponPresentation presentation;
    JakWeaponCombat combat;
    JakArcWorld world;
    Transform muzzle, model;
    System.Random random;
    Mesh[] meshes;
    Material[] materials;
    JakLightningBolt.Vertex[][] strips;
    JakEffectPlayer effect;
    uint effectLease;
    JakAudio.Voice loop, spin;
    Vector3[] positions;
    Vector2[] uvs, ends;
    Color32[] colors;
    JakShockSpec explodeSpec, terminalSpec;
    float spinIntensity;
    /// <summary>
    /// Ticks from clock: last spark, wait until the next spark, and last Active or Inactive switch.
    /// </summary>
    int lastSpark, sparkInterval, stateTick;
    int sampledFrame;
    bool requested;
    uint actionId;
    /// <summary>
    /// Health component instance ids already counted in the current pulse window.
    /// </summary>
    readonly HashSet<int> victims = new HashSet<int>();
}

/// <summary>
/// Serves physics and target queries for the rope, using the owner's team to pick enemies; the hits
/// buffer is shared by Sweep and Direction and doubles whenever a cast fills it.
/// </summary>
sealed class JakArcWorld : JakArcRope.IWorld
{
    readonly CharacterBody owner;
    internal HurtBox Focus;
    struct TargetSnapshot { internal int Id; internal Bounds Bounds; }
    readonly List<TargetSnapshot> targets = new List<TargetSnapshot>(128);
    RaycastHit[] hits = new RaycastHit[32];
    internal JakArcWorld(CharacterBody owner) { this.owner = owner; }
    TeamMask Enemies => TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex);
    internal static JakArcRope.V ToV(Vector3 p) => new JakArcRope.V(p.x, p.y, p.z);
    internal static Vector3 ToVector(JakArcRope.V p) => new Vector3(p.x, p.y, p.z);
    /// <summary>
    /// Returns the fraction of the segment travelled before the sphere touches world geometry, or
    /// -1 for no hit or zero length; length 8 with a hit at 2 gives 0.25.
    /// </summary>
    public float Probe(JakArcRope.V start, JakArcRope.V end, float radius)
    {
        Vector3 delta = ToVector(end - start);
        float length = delta.magnitude;
        return length == 0 ? -1 : Physics.SphereCast(ToVector(start), radius, delta / length, out var hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.distance / length : -1;
    }
    /// <summary>
    /// Snapshots ids and bounds of every eligible enemy main hurt box, with an eligible Focus
    /// replacing the main hurt box of its own health component. It must run before the rope reads
    /// Targets or Target.
    /// </summary>
    internal void BeginUpdate()
    {
        targets.Clear();
        TeamMask enemies = Enemies;
        var bodies = CharacterBody.readOnlyInstancesList;
        bool focusable = JakWeaponTargets.Eligible(Focus, enemies);
        for (int i = 0; i < bodies.Count; i++)
        {
            CharacterBody body = bodies[i];
            HurtBox target = body ? body.mainHurtBox : null;
            if (target && focusable && Focus.healthComponent == target.healthComponent) target = Focus;
            if (JakWeaponTargets.Eligible(target, enemies))
                targets.Add(new TargetSnapshot { Id = target.healthComponent.GetInstanceID(), Bounds = target.collider.bounds });
        }
    }
    public int Targets => targets.Count;
    public int Target(int index, JakArcRope.V point, out JakArcRope.V centre, out float distance)
    {
        var target = targets[index];
        centre = ToV(target.Bounds.center);
        // Measured to the nearest point of the bounds, so it is 0 when point lies inside.
        distance = (ToV(target.Bounds.ClosestPoint(ToVector(point))) - point).Length;
        return target.Id;
    }
    public bool Visible(JakArcRope.V from, JakArcRope.V to) => JakWeaponTargets.Visible(ToVector(from), ToVector(to));
    /// <summary>
    /// Returns the nearest eligible enemy hurt box along the span that is not the span's start
    /// target, not in victims, and visible from the span start, with its contact point.
    /// </summary>
    internal HurtBox Sweep(JakArcRope.Span span, HashSet<int> victims, out Vector3 point)
    {
        point = default;
        Vector3 start = ToVector(span.Start);
        Vector3 delta = ToVector(span.End - span.Start);
        float length = delta.magnitude;
        if (length == 0) return null;
        Vector3 direction = delta / length;
        // World geometry shortens the sweep, so targets behind a wall are not reached.
        if (Physics.SphereCast(start, .2f, direction, out var wall, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) length = wall.distance;
        int hitCount;
        while (true)
        {
            // A full buffer may mean hits were dropped, so the cast is retried with twice the
            // space.
            if ((hitCount = Physics.SphereCastNonAlloc(start, 1, direction, hits, length, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) == hits.Length) { hits = new RaycastHit[hits.Length * 2]; continue; }
            break;
        }
        TeamMask enemies = Enemies;
        while (true)
        {
            HurtBox victim = null;
            int index = -1;
            for (int i = 0; i < hitCount; i++)
            {
                // Hits marked -1 were rejected as not visible; the scan keeps the nearest
                // remaining candidate.
                if (hits[i].distance < 0 || index >= 0 && hits[i].distance >= hits[index].distance) continue;
                Collider collider = hits[i].collider;
                HurtBox candidate = collider ? collider.GetComponent<HurtBox>() : null;
                if (!JakWeaponTargets.Eligible(candidate, enemies)) continue;
                int id = candidate.healthComponent.GetInstanceID();
                if (id == span.StartId || victims.Contains(id)) continue;
                index = i; victim = candidate;
            }
            if (!victim) { point = default; return null; }
            RaycastHit hit = hits[index];
            // Distance 0 means the sphere started inside the collider and the hit point is
            // unusable; ClosestPoint does not support non-convex mesh colliders, so their bounds
            // centre is used.
            point = hit.distance > 0 ? hit.point : hit.collider is MeshCollider m && !m.convex ? hit.collider.bounds.center : hit.collider.ClosestPoint(start);
            if (JakWeaponTargets.Visible(start, point)) return victim;
            // The blocked candidate is excluded and the scan repeats; each pass removes one hit,
            // so the loop ends.
            hits[index].distance = -1;
        }
    }
    /// <summary>
    /// Spinning shots go straight along the ray; otherwise an eligible Focus wins, then the nearest
    /// eligible enemy before world geometry within 1000, then the world hit or the point 1000 along
    /// the ray. The direction runs from fire to that point, not from the ray origin.
    /// </summary>
    internal Vector3 Direction(Vector3 fire, in JakShot shot)
    {
        if (shot.Spinning) return shot.Ray.direction.normalized;
        TeamMask enemies = Enemies;
        if (JakWeaponTargets.Eligible(Focus, enemies)) return (Focus.collider.bounds.center - fire).normalized;
        Vector3 point = shot.Ray.GetPoint(1000); float distance = 1000;
        if (Physics.Raycast(shot.Ray, out var world, 1000, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { point = world.point; distance = world.distance; }
        int hitCount;
        while (true)
        {
            if ((hitCount = Physics.RaycastNonAlloc(shot.Ray, hits, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) == hits.Length) { hits = new RaycastHit[hits.Length * 2]; continue; }
            break;
        }
        for (int i = 0; i < hitCount; i++)
        {
            HurtBox target = hits[i].collider ? hits[i].collider.GetComponent<HurtBox>() : null;
            if (hits[i].distance >= distance || !JakWeaponTargets.Eligible(target, enemies)) continue;
            point = hits[i].point; distance = hits[i].distance;
        }
        return (point - fire).normalized;
    }
}
