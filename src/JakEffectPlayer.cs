/*
 * Runs one visual effect from the start of a lease to its return to the pool. Spawn hands out a
 * pooled or freshly instantiated copy and bumps a lease counter. Start, or the first Update, then
 * builds or reuses a particle simulation for the Mode and group. Update ages the effect, advancing
 * particles and tinting model actors, and releases it when the lifetime runs out unless a caller
 * keeps it Driven through SampleWave, Charge or Retire. Drawing is hooked to Camera.onPreCull,
 * where each particle becomes a quad in a per-camera mesh or a separate draw call. OnDisable
 * resets every field and hands the object back, so each reuse starts from defaults.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JakSurvivor {
/* Plays Jak 3 particle groups and effect models. Particles are camera sprites. */
[DefaultExecutionOrder(10000)]
internal sealed class JakEffectPlayer : MonoBehaviour {
    /// <summary>
    /// Mode picks the per-mode branches in InitializeEffect, Update and Draw; together with
    /// GroupName, Direct and Sound it must match a JakEffects.Definitions entry, because First
    /// throws otherwise.
    /// </summary>
    public string Mode = "", GroupName = "", Sound = "";
    /// <summary>
    /// When nonzero, this part is spawned once at start and its textures are batched alongside the
    /// group's.
    /// </summary>
    public int Direct;
    private readonly List<JakEffectModel.JakEffectActor> actors = new();
    /// <summary>
    /// One material per texture name; Draw renders only the particles whose Texture equals the key
    /// it is given.
    /// </summary>
    private readonly Dictionary<string, Material> batches = new();
    /// <summary>
    /// One quad mesh per camera that has drawn this effect; entries for destroyed cameras are
    /// disposed by PruneCameras.
    /// </summary>
    private readonly Dictionary<Camera, JakParticleMesh> cameraMeshes = new();
    /// <summary>
    /// Scratch list, so PruneCameras can remove keys after enumerating the dictionary instead of
    /// during it.
    /// </summary>
    private readonly List<Camera> deadCameras = new();
    private JakParticleSimulation simulation;
    private JakEffects.Snapshot snapshot;
    /// <summary>
    /// Size times the definition's scale, further scaled for bomb; it multiplies particle positions
    /// and sizes in Draw.
    /// </summary>
    private float visualScale = 1f;
    internal float Size = 1f;
    /// <summary>
    /// Clamped to 0..18 by SampleWave and used as the ring quad's half-extent; OnDisable restores
    /// 3.
    /// </summary>
    internal float Radius = 3f;
    internal Vector3 GroundNormal = Vector3.up;
    /// <summary>
    /// Seconds over which wave-ring and wave-burst fade; alpha falls linearly, so at WaveElapsed
    /// 0.55 it is halved.
    /// </summary>
    internal const float WaveVisualDuration = 1.1f;
    /// <summary>
    /// Parts whose textures the launcher has already batched, so repeated Launch calls skip
    /// EnsureBatches.
    /// </summary>
    private readonly HashSet<int> launchedParts = new();
    /// <summary>
    /// returning blocks start-up, updates and repeated releases until BeginLease clears it; leased
    /// marks an activation that must be returned to the pool when disabled.
    /// </summary>
    private bool initialized, returning, leased;
    /// <summary>
    /// Bumped by each BeginLease, so a holder of an older id can no longer release a reused
    /// instance.
    /// </summary>
    private uint leaseId;
    private int actorCursor;
    private const string LauncherMode = "launcher";
    /// <summary>
    /// Duration 0 plus linger 1 gives a one-second lifetime when InitializeEffect falls back to
    /// this group.
    /// </summary>
    private static readonly JakParticleGroup LauncherGroup = new() { duration = 0, linger = 1 };
    internal uint LeaseId => leaseId;
    /// <summary>
    /// True only while the caller's lease is current and no return has begun; Release(uint) depends
    /// on it.
    /// </summary>
    internal bool IsLease(uint id) => leaseId == id && !returning;
    internal bool HasParticles => simulation is { Particles.Count: > 0 };
    /// <summary>
    /// Hands timing back to Update, which releases once age passes the current age plus the tail; a
    /// negative tail counts as 0.
    /// </summary>
    internal void Retire(float tail) { Driven = false; lifetime = age + Mathf.Max(0, tail); }
    internal JakScatterVisual ScatterVisual { get; private set; }
    /// <summary>
    /// A caller drives a wave effect with this each frame. For wave-burst, particles advance by the
    /// time since the previous sample, not in Update: samples at 0.20 s and then 0.35 s advance
    /// 0.15 s, and an earlier elapsed value advances nothing.
    /// </summary>
    internal void SampleWave(float radius, float elapsed, bool grounded,
                             Vector3 groundPosition, Vector3 groundNormal) {
        Driven = true;
        Radius = Mathf.Clamp(radius, 0, 18f);
        WaveElapsed = Mathf.Max(0, elapsed);
        HasGround = grounded;
        GroundPosition = groundPosition;
        GroundNormal = groundNormal;
        // A grounded burst moves to the ground point and tilts so its local up follows the ground
        // normal.
        if (Mode == "wave-burst" && grounded) {
            transform.SetPositionAndRotation(groundPosition,
                Quaternion.FromToRotation(Vector3.up, groundNormal));
        }
        // Before initialization the values are only stored; InitializeEffect later advances the
        // new burst by the whole WaveElapsed.
        if (initialized && simulation != null && Mode == "wave-burst") {
            simulation.WaveRadius = Radius;
            simulation.Advance(Mathf.Max(0, WaveElapsed - sampledWaveTime), false);
            sampledWaveTime = WaveElapsed;
        }
    }
    /// <summary>
    /// Driven is set, so Update never times the launcher out; it lives until it is released or
    /// destroyed.
    /// </summary>
    internal static JakEffectPlayer CreateLauncher(int layer) {
        var go = new GameObject("JakParticleLauncher") { layer = layer };
        var player = go.AddComponent<JakEffectPlayer>();
        player.Mode = LauncherMode;
        player.Driven = true;
        player.InitializeLauncher();
        return player;
    }

    /// <summary>
    /// Particles appended by this call, found from the count taken before the launch, move from
    /// part space into the given pose. Positions are rotated and then offset by point, while
    /// velocity and acceleration are only rotated. A positive timer overrides each new particle's
    /// lifetime.
    /// </summary>
    internal void Launch(int part, Vector3 point, Quaternion rotation, float timer = 0) {
        InitializeLauncher();
        // HashSet.Add returns false for a part already seen, so textures are batched only once per
        // part.
        if (launchedParts.Add(part)) EnsureBatches(new[] { part });
        int first = simulation.Particles.Count;
        simulation.Launch(part);
        for (int i = first; i < simulation.Particles.Count; i++) {
            var particle = simulation.Particles[i];
            Place(particle, JakParticleSimulation.Field.X, JakParticleSimulation.Field.Y,
                JakParticleSimulation.Field.Z, rotation, point);
            Place(particle, JakParticleSimulation.Field.VelX, JakParticleSimulation.Field.VelY,
                JakParticleSimulation.Field.VelZ, rotation, Vector3.zero);
            Place(particle, JakParticleSimulation.Field.AccelX, JakParticleSimulation.Field.AccelY,
                JakParticleSimulation.Field.AccelZ, rotation, Vector3.zero);
            if (timer > 0) particle.Lifetime = timer;
        }
    }
    private static void Place(JakParticleSimulation.Particle particle,
        JakParticleSimulation.Field x, JakParticleSimulation.Field y,
        JakParticleSimulation.Field z, Quaternion rotation, Vector3 offset) {
        var value = rotation * new Vector3(particle.Get(x, 0), particle.Get(y, 0), particle.Get(z, 0))
            + offset;
        particle.Set(x, value.x); particle.Set(y, value.y); particle.Set(z, value.z);
    }
    /// <summary>
    /// Returns early once initialized, so Launch can call it on every use.
    /// </summary>
    private void InitializeLauncher() {
        if (initialized) return;
        PrepareSimulation(LauncherGroup);
        initialized = true;
    }

    /// <summary>
    /// With pooling off, the prefab is instantiated. Otherwise a pooled copy has its stale effect
    /// data cleared so initialization does not read the previous user's data. The lease begins
    /// before activation, so OnEnable keeps it, and the prefab's scale and layer are restored in
    /// case an earlier use changed them.
    /// </summary>
    internal static JakEffectPlayer Spawn(string name, Vector3 position, Quaternion rotation,
                                          Transform parent = null) {
        var prefab = JakEffects.Get(name);
        if (!EffectManager.UsePools) {
            var instantiated = UnityEngine.Object.Instantiate(prefab, position, rotation, parent)
                .GetComponent<JakEffectPlayer>();
            instantiated.BeginLease();
            return instantiated;
        }
        var helper = EffectManager.GetPooledEffect(prefab, position, rotation);
        var effect = helper.GetComponent<JakEffectPlayer>();
        var effectComponent = helper.GetComponent<EffectComponent>();
        if (effectComponent) effectComponent.effectData = null;
        effect.transform.SetParent(parent, true); effect.BeginLease();
        helper.Reset(true);
        // The Transform converts to bool here: true when a parent was given, so the object leaves
        // that parent on return.
        helper.UnparentOnReturnToPool = parent;
        effect.transform.localScale = prefab.transform.localScale;
        effect.gameObject.layer = prefab.layer; effect.gameObject.SetActive(true);
        helper.ResetPostActivate();
        return effect;
    }
    internal static JakEffectPlayer Spawn(string name, Transform parent)
        => Spawn(name, parent.position, parent.rotation, parent);
    private void Awake() {
        var component = GetComponent<EffectComponent>();
        // Removing the handler first keeps EffectReset from being subscribed twice.
        if (component) { component.OnEffectComponentReset -= EffectReset; component.OnEffectComponentReset += EffectReset; }
    }
    private void EffectReset(bool hasData) {
        // A reset that carries data on an unstarted instance counts as a new use and begins a
        // lease.
        if (hasData && !initialized) BeginLease();
    }
    private void BeginLease() { leaseId++; returning = false; leased = true; }
    private void OnEnable() {
        // While a return is under way the state is left alone; otherwise the effect initializes
        // again on the next Start or Update, and preset effect data marks it as leased.
        if (returning) return;
        initialized = false;
        var component = GetComponent<EffectComponent>();
        leased |= component && component.effectData != null;
    }
    private void Start() => EnsureStarted();
    /// <summary>
    /// Update calls this too, because Start runs only once per component and a re-enabled pooled
    /// instance still needs to initialize.
    /// </summary>
    private void EnsureStarted() {
        if (initialized || returning) return;
        if (Mode == LauncherMode) InitializeLauncher();
        else InitializeEffect();
    }

    /// <summary>
    /// Each activation draws a new seed in 1..int.MaxValue-1, and an existing simulation that
    /// matches the current data and group is reseeded rather than rebuilt. When JakEffects.Data has
    /// been replaced, cached batches and launched parts are dropped, and actors are destroyed as
    /// well if the model list changed.
    /// </summary>
    private void PrepareSimulation(JakParticleGroup group) {
        if (!leased) BeginLease();
        particleTint ??= new MaterialPropertyBlock();
        tint ??= new MaterialPropertyBlock();
        var seed = UnityEngine.Random.Range(1, int.MaxValue);
        if (simulation != null && simulation.Matches(JakEffects.Data.simulation, group))
            simulation.Reset(seed);
        else simulation = new JakParticleSimulation(JakEffects.Data.simulation, group, seed);
        if (snapshot != JakEffects.Data) {
            batches.Clear();
            launchedParts.Clear();
            alphaParticles = false;
            if (snapshot != null && snapshot.models != JakEffects.Data.models) {
                foreach (var actor in actors)
                    if (actor.Root) Destroy(actor.Root.gameObject);
                actors.Clear();
            }
            snapshot = JakEffects.Data;
        }
        // Removed again in OnDisable and OnDestroy.
        Camera.onPreCull += DrawParticles;
    }
    private void InitializeEffect() {
        // Set first, so that if component.Reset below raises OnEffectComponentReset, EffectReset
        // sees initialized and does not begin another lease.
        initialized = true;
        var component = GetComponent<EffectComponent>();
        if (component) component.Reset();
        var helper = GetComponent<EffectManagerHelper>();
        if (helper && transform.parent) helper.UnparentOnReturnToPool = true;
        var data = component && component.effectData != null ? component.effectData : new EffectData();
        // Finds the CharacterBody whose aim LateUpdate follows, through the child-locator mount
        // when one resolves and through this object's parents otherwise.
        if (Mode is "muzzle" or "arc-muzzle" or "wave-charge") {
            var mount = data.ResolveChildLocatorTransformReference();
            owner = mount ? mount.GetComponentInParent<CharacterBody>()
                          : GetComponentInParent<CharacterBody>();
        }
        var group = string.IsNullOrEmpty(GroupName) ? LauncherGroup
            : JakEffects.Data.groups.Single(g => g.name == GroupName);
        PrepareSimulation(group);
        if (Direct != 0) simulation.Spawn(Direct);
        // Base lifetime; a sound can lengthen it, and several modes below replace it.
        lifetime = group.duration + group.linger;
        if (!string.IsNullOrEmpty(Sound)) {
            lifetime = Mathf.Max(lifetime, JakAudio.Duration(Sound));
            voice = JakAudio.Play(Sound, gameObject, null, false, 0.8f, false, 0, 1024);
        }
        visualScale = Size * JakEffects.Definitions.First(d =>
            d.Mode == Mode && d.Group == GroupName && d.Direct == Direct && d.Sound == Sound).Scale;
        if (Mode == "wave-ring") { ringStyle = simulation.Spawn(229); lifetime = WaveVisualDuration; }
        else if (Mode == "wave-burst") {
            simulation.ClearParticles();
            // Spawns 150 copies of part 353 spaced 2π/150 (2.4°) apart. Each copy's VelZ is taken
            // as its speed and turned into the XZ plane, so particle 0 moves along +X and particle
            // 75 moves along -X.
            for (int i = 0; i < 150; i++) {
                var particle = simulation.Spawn(353);
                float angle = i * Mathf.PI * 2 / 150;
                float speed = particle.Get(JakParticleSimulation.Field.VelZ, 0);
                particle.Set(JakParticleSimulation.Field.VelX, Mathf.Cos(angle) * speed);
                particle.Set(JakParticleSimulation.Field.VelZ, Mathf.Sin(angle) * speed);
            }
            simulation.WaveRadius = Radius;
            simulation.Advance(WaveElapsed, false);
            sampledWaveTime = WaveElapsed;
            lifetime = WaveVisualDuration;
        }
        else if (Mode == "bomb") {
            // The data scale is floored at 0.01 and divided by 30, so a scale of 30 keeps
            // visualScale and 60 doubles it; models take this in X and Z, with Y left at 1.
            visualScale *= Mathf.Max(0.01f, data.scale) / 30;
            foreach (var model in JakEffects.Data.models.Where(m => !m.name.Contains("gun-red-cone")))
                AddActor(model, new Vector3(visualScale, 1, visualScale));
        }
        else if (Mode is "scatter" or "scatter-hit") {
            simulation.ClearParticles();
            ScatterVisual = new(transform.position, transform.rotation, visualScale,
                Mode == "scatter-hit", data.start, data.genericBool);
            lifetime = JakScatterBurst.Duration;
        }
        else if (Mode == "tracer") {
            // The beam runs from the muzzle, or data.start, to data.origin. Lifetime is travel at
            // 200 units per second, capped at 0.15 s: 20 units gives 0.1 s and 50 units gives 0.15
            // s.
            var muzzle = data.ResolveChildLocatorTransformReference();
            beamStart = muzzle ? muzzle.position : data.start;
            var tracerDelta = data.origin - beamStart;
            travel = tracerDelta.magnitude;
            // Lengths of 0.001 or less fall back to forward instead of dividing by almost zero.
            beamDirection = travel > 0.001f ? tracerDelta / travel : Vector3.forward;
            beam = AddBatch(JakEffects.Data.particles.First(p => p.id == 264).texture);
            beamStyle = simulation.Spawn(264);
            lifetime = Mathf.Min(travel / 200, 0.15f);
        }
        // Tracer draws only its beam texture; other modes batch every texture reachable from the
        // group's parts and Direct, unless batches kept from the same snapshot remain.
        if (Mode != "tracer" && batches.Count == 0) {
            var parts = new HashSet<int>(group.items.Select(item => item.part));
            if (Direct != 0) parts.Add(Direct);
            EnsureBatches(parts);
        }
    }

    /// <summary>
    /// Actors are reused in order through actorCursor, which OnDisable resets to 0; new ones are
    /// instantiated only past the end of the list. Each is placed at the local origin with the
    /// given scale and set to the first clip whose name ends in idle (First throws if none). It is
    /// then sampled at time 0, tinted white without shadows, and moved to this object's layer.
    /// </summary>
    private void AddActor(JakEffectModel.ModelFile model, Vector3 scale) {
        JakEffectModel.JakEffectActor actor;
        if (actorCursor < actors.Count) actor = actors[actorCursor];
        else {
            var root = UnityEngine.Object.Instantiate(model.prefab, transform, false).transform;
            actor = new JakEffectModel.JakEffectActor(model, root);
            actors.Add(actor);
        }
        actorCursor++;
        actor.Root.localPosition = Vector3.zero;
        actor.Root.localRotation = Quaternion.identity;
        actor.Root.localScale = scale;
        actor.Root.gameObject.SetActive(true);
        actor.SetClip(model.animations.First(a => a.name.EndsWith("idle", StringComparison.Ordinal)).name, false);
        actor.Sample(0, -1);
        tint.Clear(); tint.SetVector("_TintColor", Color.white);
        foreach (var r in actor.Renderers) { r.enabled = true; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.SetPropertyBlock(tint); }
        foreach (var child in actor.Root.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = gameObject.layer;
    }
    /// <summary>
    /// Adds one material per distinct non-empty texture, animation frames included, for each
    /// particle id that ReferencedIds returns for the parts; textures already batched are skipped.
    /// </summary>
    private void EnsureBatches(IEnumerable<int> parts) {
        var ids = JakParticleSimulation.ReferencedIds(JakEffects.Data.particles, parts);
        foreach (var item in JakEffects.Data.particles.Where(p => ids.Contains(p.id))) {
            foreach (string texture in new[] { item.texture }.Concat(item.textureFrames))
                if (!string.IsNullOrEmpty(texture) && !batches.ContainsKey(texture)) AddBatch(texture);
        }
    }
    private string AddBatch(string texture) {
        // The shared white texture in scatter and wave modes gets its material with the second
        // argument false, and the flag sends every probe-less Quad of this effect down the
        // single-draw path.
        var alpha = texture == "jak3-vfx-common-white.png" && (Mode == "scatter" || Mode.StartsWith("wave-", StringComparison.Ordinal));
        batches[texture] = JakEffects.Material(texture, !alpha);
        alphaParticles |= alpha;
        return texture;
    }
    /// <summary>
    /// Runs before each camera culls. Cameras that do not render this layer are skipped, and a
    /// scatter visual draws itself instead of particles. Otherwise the camera's mesh is cleared,
    /// filled by one Draw per texture batch, and submitted.
    /// </summary>
    private void DrawParticles(Camera camera) {
        if (!camera || (camera.cullingMask & (1 << gameObject.layer)) == 0) return;
        if (isActiveAndEnabled && ScatterVisual != null) {
            ScatterVisual.Draw(camera, gameObject.layer, age);
            return;
        }
        if (!isActiveAndEnabled || batches.Count == 0) return;
        if (!cameraMeshes.TryGetValue(camera, out var meshes)) {
            // Dead cameras are pruned only when a new camera appears, not on every frame.
            PruneCameras(); cameraMeshes.Add(camera, meshes = new());
        }
        meshes.Clear();
        foreach (var material in batches) Draw(material.Key, camera, material.Value, meshes);
        meshes.Draw(camera, gameObject.layer);
    }
    /// <summary>
    /// Disables the lifetime timeout; for the charge and blast modes it also makes Update pass held
    /// to Advance.
    /// </summary>
    internal bool Driven;
    /// <summary>
    /// Charge level used by wave-charge: it scales particles from 0.2 to 0.65 and pulses alpha once
    /// it reaches 1.
    /// </summary>
    internal float Charge;
    internal float WaveElapsed;
    internal bool HasGround;
    internal Vector3 GroundPosition;
    private JakParticleSimulation.Particle ringStyle;
    /// <summary>
    /// The WaveElapsed already applied to the simulation, so the next sample advances only by the
    /// difference.
    /// </summary>
    private float sampledWaveTime;

    internal bool UseUnscaledTime;

    internal Vector3 ShotDirection;

    void Update()
    {
        // Ages the effect by scaled or unscaled frame time. Tracer and wave-ring are not stepped,
        // because their quads come from age and WaveElapsed, and a driven wave-burst is stepped in
        // SampleWave instead.
        EnsureStarted();
        if (!initialized || returning || simulation == null) return;
        var dt = UseUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        age += dt;
        bool held = Driven && (Mode is "arc-muzzle" or "wave-charge" or "blast-charge" or "blast-core");
        if (!Driven && age >= lifetime) { Release(); return; }
        if (Mode != "tracer" && Mode != "wave-ring" && !(Driven && Mode == "wave-burst")) simulation.Advance(dt, held);
        foreach (var actor in actors) {
            actor.Sample(0, age);
            // Bomb brightness stays at 1 until 10/30 s and reaches 0 at 15/30 s, so 0.4 s gives
            // (0.5-0.4)/(1/6) = 0.6. Its colour blends from white to purple from 5/30 s to 10/30
            // s. Other modes fade linearly over the lifetime.
            float brightness = Mode == "bomb" ? Mathf.Clamp01((1.0f / 30 * 15 - age) / (1.0f / 30 * 5)) : Mathf.Clamp01(1 - age / lifetime);
            var color = Mode == "bomb" ? Color.Lerp(Color.white, new(0.5f, 0, 1), Mathf.Clamp01((age - 1.0f / 30 * 5) * 6)) : Color.white;
            color = new(color.r * brightness, color.g * brightness, color.b * brightness, 1);
            tint.SetVector("_TintColor", color);
            foreach (var renderer in actor.Renderers) renderer.SetPropertyBlock(tint);
            // Each actor hides once its current clip has finished.
            actor.Root.gameObject.SetActive(age < actor.Duration(actor.ClipName));
        }
    }

    void LateUpdate()
    {
        // An explicit ShotDirection wins over the owner's aim; with neither, the rotation is left
        // unchanged.
        if (ShotDirection.sqrMagnitude > 0.0001f)
            transform.rotation = Util.QuaternionSafeLookRotation(ShotDirection);
        else if (owner && owner.inputBank && owner.inputBank.aimDirection.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.LookRotation(owner.inputBank.aimDirection);
    }
    /// <summary>
    /// Emits quads for the particles of one texture batch. Tracer and wave-ring each emit one
    /// computed quad and return early; other modes emit a quad for each matching particle.
    /// </summary>
    private void Draw(string texture, Camera camera, Material material, JakParticleMesh meshes) {
        if (simulation == null || !camera) return;
        var right = camera.transform.right; var up = camera.transform.up;
        if (Mode == "tracer" && texture == beam && beamStyle != null) {
            // visible grows from 0 to travel over the lifetime, and the quad covers
            // visible..travel, so the beam shrinks toward its end. With travel 20 at half the
            // lifetime it covers 10..20, with centre 15 and half-length 5. facing is perpendicular
            // to both the beam and the view, so the strip turns about its axis toward the camera.
            float visible = lifetime > 0 ? travel * Mathf.Clamp01(age / lifetime) : travel;
            float width = beamStyle.Get(JakParticleSimulation.Field.ScaleX, 0.5f) * 0.5f;
            if (travel > visible) {
                var center = beamStart + beamDirection * ((travel + visible) * 0.5f);
                var facing = Vector3.Cross(beamDirection, camera.transform.position - center).normalized;
                Quad(center, facing * width, beamDirection * ((travel - visible) * 0.5f),
                    new(beamStyle.Get(JakParticleSimulation.Field.R, 128) / 128f,
                        beamStyle.Get(JakParticleSimulation.Field.G, 128) / 128f,
                        beamStyle.Get(JakParticleSimulation.Field.B, 128) / 128f,
                        beamStyle.Get(JakParticleSimulation.Field.A, 128) / 128f), camera, material, meshes);
            }
            return;
        }
        if (Mode == "wave-ring" && ringStyle != null && texture == ringStyle.Texture) {
            /* A quad in the ground's normal plane. */
            if (!HasGround) return;
            var normal = GroundNormal.sqrMagnitude > 0.001f ? GroundNormal.normalized : Vector3.up;
            // A normal parallel to forward gives a zero cross product, so world right is used
            // instead.
            var side = Vector3.Cross(normal, Vector3.forward).normalized;
            if (side.sqrMagnitude < 0.001f) side = Vector3.right;
            var color = new Color(
                ringStyle.Get(JakParticleSimulation.Field.R, 128) / 128f,
                ringStyle.Get(JakParticleSimulation.Field.G, 128) / 128f,
                ringStyle.Get(JakParticleSimulation.Field.B, 128) / 128f,
                ringStyle.Get(JakParticleSimulation.Field.A, 128) / 128f
                    * Mathf.Clamp01(1 - WaveElapsed / WaveVisualDuration));
            // Raised 0.04 units along the normal, with half-extents of Radius on both axes.
            Quad(GroundPosition + normal * 0.04f, side * Radius,
                 Vector3.Cross(normal, side) * Radius, color, camera, material, meshes);
            return;
        }
        foreach (var particle in simulation.Particles) {
            if (particle.Texture != texture) continue;
            float scale = visualScale;
            // For example, Charge 0.5 multiplies the scale by 0.425.
            if (Mode == "wave-charge") scale *= Mathf.Lerp(0.2f, 0.65f, Mathf.Clamp01(Charge));
            if (particle.Definition.id == 627) continue;
            // hadouken-track particles sit at the effect's origin; the rest are local positions
            // times scale, moved into world space.
            var position = particle.Definition.behavior == "hadouken-track" ? transform.position
                : transform.TransformPoint(new Vector3(particle.Get(JakParticleSimulation.Field.X, 0), particle.Get(JakParticleSimulation.Field.Y, 0), particle.Get(JakParticleSimulation.Field.Z, 0)) * scale);
            var quadRight = right; var quadUp = up; float xScale = 1;
            bool muzzle = Mode == "muzzle";
            // Muzzle quads stand along transform.forward and turn toward the camera about it.
            // Align behaviours rotate in the view plane to match the projected velocity, plus RotZ
            // for lightning-align. Motion-blur quads stretch along world velocity by current speed
            // over launch speed, so speed 5 after a launch at 10 halves the width. All other quads
            // rotate by RotZ degrees in the view plane.
            if (muzzle) { quadUp = transform.forward; quadRight = Vector3.Cross(quadUp, camera.transform.position - position).normalized; }
            else if (particle.Definition.behavior == "lightning-align" || particle.Definition.behavior == "spline-align") {
                var localVelocity = transform.TransformDirection(new Vector3(particle.Get(JakParticleSimulation.Field.VelX, 0), particle.Get(JakParticleSimulation.Field.VelY, 0), particle.Get(JakParticleSimulation.Field.VelZ, 0)));
                float angle = Mathf.Atan2(Vector3.Dot(localVelocity, up), -Vector3.Dot(localVelocity, right));
                if (particle.Definition.behavior == "lightning-align") angle += particle.Get(JakParticleSimulation.Field.RotZ, 0) * Mathf.Deg2Rad;
                quadRight = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                quadUp = up * Mathf.Cos(angle) - right * Mathf.Sin(angle);
            }
            else if (particle.Definition.motionBlur) {
                var motion = transform.TransformDirection(new Vector3(
                    particle.Get(JakParticleSimulation.Field.VelX, 0),
                    particle.Get(JakParticleSimulation.Field.VelY, 0),
                    particle.Get(JakParticleSimulation.Field.VelZ, 0)));
                if (motion.sqrMagnitude > 1e-8f) {
                    quadRight = motion.normalized;
                    quadUp = Vector3.Cross(camera.transform.forward, quadRight).normalized;
                }
                float initialSpeed = particle.Get(JakParticleSimulation.Field.LaunchSpeed, 0);
                if (initialSpeed > 0) xScale = motion.magnitude / initialSpeed;
            }
            else {
                float angle = particle.Get(JakParticleSimulation.Field.RotZ, 0) * Mathf.Deg2Rad;
                quadRight = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                quadUp = up * Mathf.Cos(angle) - right * Mathf.Sin(angle);
            }
            float width = Mathf.Max(0, particle.Get(JakParticleSimulation.Field.ScaleX, 1)) * scale * xScale;
            float height = Mathf.Max(0, particle.Get(JakParticleSimulation.Field.ScaleY, 1)) * scale;
            // RotX equal to 4 shifts the quad half its width along its right axis, putting its
            // left edge on the particle; muzzle quads likewise rise half their height so their
            // base sits at the muzzle.
            if (particle.Get(JakParticleSimulation.Field.RotX, 0) == 4)
                position += quadRight * (width * 0.5f);
            if (muzzle) position += quadUp * (height * 0.5f);
            var color = new Color(
                particle.Get(JakParticleSimulation.Field.R, 128) / 128f,
                particle.Get(JakParticleSimulation.Field.G, 128) / 128f,
                particle.Get(JakParticleSimulation.Field.B, 128) / 128f,
                particle.Get(JakParticleSimulation.Field.A, 128) / 128f);
            // At full charge, alpha pulses between 0.7 and 1 twice per second.
            if (Mode == "wave-charge" && Charge >= 1) color.a *= 0.85f + 0.15f * Mathf.Sin(age * Mathf.PI * 4);
            if (Mode == "wave-burst") color.a *= Mathf.Clamp01(1 - WaveElapsed / WaveVisualDuration);
            var batchMaterial = material; Vector4? probe = null; float glowDepth = 0;
            // For glow particles, colour is multiplied by alpha and a visibility factor and alpha
            // becomes 1, with a zero glow timer meaning full visibility. The position is pulled
            // toward the camera by Userdata/4096, never past it. The glow material and a probe
            // vector are used, and the probe forces the mesh path in Quad.
            if (particle.Definition.glow) {
                var toward = camera.transform.position - position;
                float distance = toward.magnitude;
                float glowTimer = particle.Get(JakParticleSimulation.Field.Omega, 0) * 65536 / 360 / 4096;
                float whole = Mathf.Floor(glowTimer), fractional = glowTimer - whole;
                glowDepth = Vector3.Dot(position - camera.transform.position, camera.transform.forward);
                float visibility = glowTimer == 0 ? 1 : Mathf.Clamp01((fractional - glowDepth / whole) / (1 - fractional));
                color.r *= color.a * visibility; color.g *= color.a * visibility;
                color.b *= color.a * visibility; color.a = 1;
                if (distance > 0)
                    position += toward / distance * Mathf.Min(distance,
                        particle.Get(JakParticleSimulation.Field.Userdata, 0) / 4096);
                batchMaterial = JakEffects.GlowMaterial(texture);
                probe = new Vector4(position.x, position.y, position.z,
                    particle.Get(JakParticleSimulation.Field.RotX, 0) * 65536 / 360 / 4096);
            }
            Quad(position, quadRight * (width * 0.5f), quadUp * (height * 0.5f), color,
                 camera, batchMaterial, meshes, probe, glowDepth);
        }
    }
    /// <summary>
    /// right and up are half-extents. The quad goes into the camera's mesh unless the effect has
    /// alpha particles and no probe is given. In that case it is drawn alone, with matrix columns
    /// mapping the quad mesh's X and Y to right and up, Z to their unit normal, and the translation
    /// to center, tinted through particleTint.
    /// </summary>
    private void Quad(Vector3 center, Vector3 right, Vector3 up, Color color,
                      Camera camera, Material material, JakParticleMesh meshes,
                      Vector4? probe = null, float glowDepth = 0) {
        if (!alphaParticles || probe.HasValue) { meshes.Quad(material, center, right, up, color, probe.GetValueOrDefault(), glowDepth); return; }
        var matrix = Matrix4x4.identity;
        matrix.SetColumn(0, new Vector4(right.x, right.y, right.z));
        matrix.SetColumn(1, new Vector4(up.x, up.y, up.z));
        var normal = Vector3.Cross(right, up).normalized;
        matrix.SetColumn(2, new Vector4(normal.x, normal.y, normal.z));
        matrix.SetColumn(3, new Vector4(center.x, center.y, center.z, 1));
        particleTint.SetVector("_TintColor", color);
        Graphics.DrawMesh(JakEffects.Assets.quad, matrix, material, gameObject.layer,
            camera, 0, particleTint, UnityEngine.Rendering.ShadowCastingMode.Off, false);
    }
    /// <summary>
    /// age counts seconds since initialization, lifetime is when an undriven effect releases, and
    /// travel is the tracer beam's length.
    /// </summary>
    float age, lifetime, travel;
    Vector3 beamStart, beamDirection;
    string beam;
    JakParticleSimulation.Particle beamStyle;
    CharacterBody owner;
    JakAudio.Voice voice;
    bool alphaParticles;
    MaterialPropertyBlock particleTint;
    MaterialPropertyBlock tint;
    /// <summary>
    /// Ignores holders of an older lease, such as a previous user of an instance the pool has since
    /// handed out again.
    /// </summary>
    internal void Release(uint expectedLease) { if (IsLease(expectedLease)) Release(); }
    /// <summary>
    /// The returning flag makes repeated releases do nothing until BeginLease clears it.
    /// </summary>
    internal void Release() { if (returning) return; returning = true; ReturnToPool(); }
    private void ReturnToPool() {
        var helper = GetComponent<EffectManagerHelper>();
        if (helper) helper.ReturnToPool();
        else Destroy(gameObject);
    }
    /// <summary>
    /// Used when the object is disabled while activeSelf stays true, as when a parent is
    /// deactivated. The return waits for the next update and is skipped if the object was
    /// destroyed, leased again, or deactivated itself in the meantime.
    /// </summary>
    private void ReturnAfterHierarchyChange() {
        var lease = leaseId;
        RoR2Application.onNextUpdate += () => {
            if (this && leaseId == lease && returning && gameObject.activeSelf) ReturnToPool();
        };
    }
    /// <summary>
    /// Resets every runtime field to its declared default, hides actors, clears effect data and
    /// drops dead cameras, so a pooled instance starts clean. An activation that was leased or
    /// started, with no return under way, then returns itself: deferred when still activeSelf and
    /// pooled, immediately otherwise.
    /// </summary>
    private void OnDisable()
    {
        bool leasedOrStarted = leased || initialized;
        leased = false;
        ScatterVisual?.Dispose(); ScatterVisual = null;
        Camera.onPreCull -= DrawParticles;
        initialized = false;
        if (simulation != null) simulation.ClearParticles();
        JakAudio.Stop(voice); voice = null;
        age = lifetime = travel = sampledWaveTime = 0;
        visualScale = Size = 1;
        UseUnscaledTime = Driven = HasGround = false;
        Charge = WaveElapsed = 0; Radius = 3;
        GroundPosition = beamStart = beamDirection = Vector3.zero;
        GroundNormal = Vector3.up; ShotDirection = Vector3.zero;
        ringStyle = beamStyle = null;
        beam = null; owner = null; actorCursor = 0;
        foreach (var actor in actors) if (actor.Root) actor.Root.gameObject.SetActive(false);
        var effectComponent = GetComponent<EffectComponent>();
        if (effectComponent) effectComponent.effectData = null;
        PruneCameras();
        if (!leasedOrStarted || returning) return;
        returning = true;
        if (gameObject.activeSelf && GetComponent<EffectManagerHelper>())
            ReturnAfterHierarchyChange();
        else ReturnToPool();
    }
    /// <summary>
    /// Destroyed cameras compare equal to null in Unity; their meshes are disposed and their
    /// entries removed.
    /// </summary>
    private void PruneCameras() {
        deadCameras.Clear();
        foreach (var pair in cameraMeshes) if (!pair.Key) { pair.Value.Dispose(); deadCameras.Add(pair.Key); }
        foreach (var camera in deadCameras) cameraMeshes.Remove(camera);
        deadCameras.Clear();
    }
    /// <summary>
    /// Frees the scatter visual and every per-camera mesh, and detaches both event handlers.
    /// </summary>
    private void OnDestroy() {
        var component = GetComponent<EffectComponent>();
        if (component) component.OnEffectComponentReset -= EffectReset;
        ScatterVisual?.Dispose(); ScatterVisual = null;
        Camera.onPreCull -= DrawParticles;
        foreach (var meshes in cameraMeshes.Values) meshes.Dispose();
        cameraMeshes.Clear();
    }
}
}
