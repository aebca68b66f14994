/*
 * Runs Jak's two weapon actions, a continuous arc and a charged wave, and replicates them. Begin
 * and End track the active action by id through a sequence, and CommitWave turns a matching charge
 * into a Wave held in a fixed pool of 32. FixedUpdate advances the clock and the action age, runs
 * the arc on the server, ages each wave and, on the server, damages targets each wave newly
 * reaches. Server-side changes call Dirty, which bumps a revision and marks the behaviour for
 * sending. Clients apply only newer revisions, and a client with authority keeps its own action
 * and waves unless the snapshot matches them.
 */
using System.Collections.Generic;
using JakSurvivor.States;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Physics = UnityEngine.Physics;

namespace JakSurvivor
{
    /// <summary>Authoritative weapon action state and network replication for Jak's primary and secondary weapons.</summary>
    [DisallowMultipleComponent]
    public sealed class JakWeaponCombat : NetworkBehaviour
    {
        /// <summary>
        /// Wave count is serialized as a byte, and OnDeserialize rejects snapshots with more waves
        /// than this.
        /// </summary>
        public const int MaxWaves = 32;
        private readonly JakWeaponTargets targets = new JakWeaponTargets();
        /// <summary>
        /// Instance ids of the health components hit during the current arc pulse; it is cleared at
        /// each new pulse.
        /// </summary>
        private readonly HashSet<int> arcVictims = new HashSet<int>();
        /// <summary>
        /// Pre-created pool where only the first waveCount entries are live. Removal keeps their
        /// order.
        /// </summary>
        private readonly Wave[] waves = new Wave[MaxWaves];
        private HurtBox arcFocus;
        private CharacterBody body;
        private EntityStateMachine bodyMachine;
        private SkillLocator skills;
        private ChildLocator children;
        private JakArcRope serverRope;
        private JakArcWorld arcWorld;
        private bool arcCrit;
        private bool arcWindow;
        private float rate = 1f;
        private JakWeaponRules.PulseGate pulseGate;
        private JakWeaponRules.ActionSequence sequence;
        private uint nextId;
        /// <summary>
        /// revision counts server changes, and receivedRevision is the last one a client applied.
        /// committedId stops the same charge id from committing a wave twice.
        /// </summary>
        private uint revision, receivedRevision, committedId;
        /// <summary>
        /// Fixed-step time that drives the arc pulse gate.
        /// </summary>
        private double clock;
        /// <summary>
        /// Time since the last forced snapshot while an action or wave is live.
        /// </summary>
        private float snapshotClock;
        private int waveCount;

        internal JakArcRope ServerRope => serverRope;
        internal HurtBox ArcFocus => arcFocus;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            skills = GetComponent<SkillLocator>();
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            arcWorld = new JakArcWorld(body);
            // Fills the pool up front so committing a wave allocates nothing.
            for (int index = 0; index < waves.Length; index++) waves[index] = new Wave();
        }
        private void Start()
        {
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            // Without a ChildLocator, MuzzleOrigin falls back to the body's aim origin.
            if (model) children = model.GetComponent<ChildLocator>();
        }

        public static bool CanUseWeapons(CharacterBody owner)
        {
            // A missing, disabled or dead body, or one carrying the Dark buff, cannot use weapons.
            if (!owner || !owner.isActiveAndEnabled || !owner.healthComponent || !owner.healthComponent.alive
                || (JakContent.DarkBuff && owner.HasBuff(JakContent.DarkBuff)))
                return false;
            var model = owner.modelLocator ? owner.modelLocator.modelTransform : null;
            var rig = model ? model.GetComponent<JakBoardRig>() : null;
            // Only the Riding board phase blocks weapons; other phases and a missing rig allow
            // them.
            return !rig || rig.Phase != JakBoardPhase.Riding;
        }
        public uint AllocateActionId()
        {
            // Moves the counter up to sequence.Latest when that is newer, so new ids never fall
            // behind ones already seen. Zero is skipped because it means no action; for example
            // uint.MaxValue wraps to 0 and then becomes 1.
            if (JakWeaponRules.Newer(sequence.Latest, nextId)) nextId = sequence.Latest;
            do { nextId++; } while (nextId == 0);
            return nextId;
        }
        internal bool Begin(Kind value, uint id, float sampledRate, float age)
        {
            // A client with neither server nor authority reports success and changes nothing,
            // leaving its state to snapshots.
            if (!NetworkServer.active && !Util.HasEffectiveAuthority(gameObject)) return true;
            if (!sequence.Begin(id)) return false;
            kind = value;
            // Clearing the rope makes the next arc update build a fresh one, and the focus is
            // picked anew.
            rate = JakWeaponRules.SampleRate(sampledRate);
            actionAge = Mathf.Max(0f, age);
            serverRope = null;
            arcFocus = null;
            Dirty();
            return true;
        }
        internal void End(uint id)
        {
            // Ids the sequence does not accept as active are ignored, so a stale End cannot stop a
            // newer action.
            if (!sequence.End(id)) return;
            kind = Kind.None;
            serverRope = null;
            arcFocus = null;
            Dirty();
        }
        public void CancelUncommitted()
        {
            // Ends the active action, then, with authority, sends the primary state machine from
            // ArcWielder or WaveConcussor to Idle.
            if (sequence.Active != 0) End(sequence.Active);
            var machine = skills && skills.primary ? skills.primary.stateMachine : null;
            if (machine && !machine.destroying && (machine.state is ArcWielder || machine.state is WaveConcussor)
                && Util.HasEffectiveAuthority(gameObject)) machine.SetState(new EntityStates.Idle());
        }
        internal void SetChargeAge(uint id, float age)
        {
            // Age updates apply only to the active id while charging.
            if (sequence.Active == id && kind == Kind.Charge) actionAge = Mathf.Max(0f, age);
        }

        public Vector3 MuzzleOrigin()
        {
            Vector3 origin = body.corePosition;
            var nub = children ? children.FindChild("MuzzleRight") : null;
            Vector3 anchor = nub ? nub.position : body.aimOrigin;
            Vector3 offset = anchor - origin;
            float distance = offset.magnitude;
            // Never let the muzzle sit inside a nearby wall.
            if (distance > 0f && Physics.Raycast(origin, offset / distance, out RaycastHit hit, distance,
                                                 LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point - offset / distance * 0.05f;
            return anchor;
        }
        internal JakShot ArcShot() { return JakAim.Shot(bodyMachine, body.inputBank.GetAimRay()); }
        internal void SelectArcFocus(Vector3 muzzle, in JakShot shot)
        {
            HurtBox nextFocus = null;
            var direction = shot.Ray.direction.normalized;
            // A spinning shot or a zero aim direction leaves nextFocus null and clears the focus.
            if (!shot.Spinning && direction.sqrMagnitude > 0f)
            {
                var bodyOrigin = body.transform.position;
                bool airborne = body.characterMotor && !body.characterMotor.isGrounded;
                // Candidate buffer is handed back in the finally block below, even if selection
                // throws.
                var candidates = targets.CollectArc(bodyOrigin, body.teamComponent.teamIndex,
                                                    arcFocus, out int count);
                try
                {
                    // The current focus goes to selection as its health and box instance ids, or
                    // as default when there is none.
                    var previous = arcFocus ? new ArcFocus { Health = arcFocus.healthComponent.GetInstanceID(),
                                                             Box = arcFocus.GetInstanceID() } : default;
                    // Visibility for arc candidates is measured from the muzzle, not the body.
                    targets.ArcVisibilityOrigin = muzzle;
                    int selected = JakArcTargeting.Select(new System.Numerics.Vector3(bodyOrigin.x, bodyOrigin.y, bodyOrigin.z),
                                                          new System.Numerics.Vector3(direction.x, direction.y, direction.z),
                                                          candidates, count, targets, previous, airborne);
                    if (selected >= 0) nextFocus = targets.ArcBox(selected);
                }
                finally { targets.ReleaseArc(); }
            }
            // Dirty is only called when the focus really changes.
            if (nextFocus == arcFocus) return;
            arcFocus = nextFocus;
            Dirty();
        }
        private void UpdateArc()
        {
            // Arc logic runs only on the server, during an Arc action, while weapons are usable
            // and the primary skill is still ArcWielder.
            if (!NetworkServer.active || kind != Kind.Arc || !CanUseWeapons(body)
                || !skills.primary || skills.primary.skillDef != JakContent.ArcWielder) return;
            var muzzle = MuzzleOrigin();
            var shot = ArcShot();
            SelectArcFocus(muzzle, in shot);
            arcWorld.Focus = arcFocus;
            arcWorld.BeginUpdate();
            var direction = arcWorld.Direction(muzzle, in shot);
            // After Begin or End cleared the rope, the first update enters a new one at the muzzle
            // before stepping it in the same tick.
            if (serverRope == null) { serverRope = new JakArcRope(); serverRope.Enter(JakArcWorld.ToV(muzzle), JakArcWorld.ToV(direction), JakArcWorld.ToV(body.transform.position)); }
            serverRope.Update(JakArcWorld.ToV(muzzle), JakArcWorld.ToV(direction), JakArcWorld.ToV(body.transform.position), Time.fixedDeltaTime, true, arcWorld, actionAge);
            // Each pulse opens a damage window with an empty victim set and one crit roll shared
            // by every hit in that pulse.
            if (pulseGate.TryPulse(clock, rate))
            {
                ArcPulseCount++;
                arcWindow = true;
                arcVictims.Clear();
                arcCrit = Util.CheckRoll(body.crit, body.master);
            }
            // Before the first pulse there is no window, so the rope deals no damage.
            if (!arcWindow) return;
            // Every rope span is swept, skipping health components already hit in this pulse.
            // Damage depends on the earlier hit count, so the third victim gets ArcDamage(2) times
            // body damage.
            for (int span = 0; span < serverRope.Path.SpanCount; span++)
            {
                var target = arcWorld.Sweep(serverRope.Path.Spans[span], arcVictims, out Vector3 point);
                if (!target) continue;
                int previousHits = arcVictims.Count;
                arcVictims.Add(target.healthComponent.GetInstanceID());
                ArcHitCount++;
                // Arc hits use a proc coefficient of 0.5 and apply no force.
                Hit(target, point, JakWeaponRules.ArcDamage(previousHits) * body.damage, arcCrit, 0.5f, DamageSource.Primary, Vector3.zero);
            }
        }

        internal bool CommitWave(uint id, float strength, Vector3 origin, bool crit)
        {
            if (!NetworkServer.active && !Util.HasEffectiveAuthority(gameObject)) return false;
            // Only the active, not yet committed Charge can commit, and only with a free wave
            // slot, usable weapons and WaveConcussor as the secondary skill.
            if (kind != Kind.Charge || sequence.Active != id || committedId == id || !HasWaveCapacity
                || !CanUseWeapons(body) || !skills.secondary || skills.secondary.skillDef != JakContent.WaveConcussor)
                return false;
            committedId = id;
            // HasWaveCapacity was checked above, so waveCount is below 32 here. The slot is
            // cleared before use because pooled waves keep old data.
            var wave = waves[waveCount++]; wave.Clear(); wave.Id = id;
            // Strength is held between 0.1 and 1.
            wave.Strength = Mathf.Clamp(strength, 0.1f, 1f);
            var offset = origin - body.corePosition;
            // Origin is pulled within 3 m of the body core; an origin 5 m ahead ends up 3 m ahead
            // on the same line.
            origin = body.corePosition + Vector3.ClampMagnitude(offset, 3f);
            offset = origin - body.corePosition;
            // Keep the wave's origin on Jak's side of any wall between the body and the muzzle.
            if (offset.sqrMagnitude > 0f && Physics.Raycast(body.corePosition, offset.normalized, out RaycastHit wallHit,
                                                offset.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                origin = wallHit.point - offset.normalized * 0.05f;
            wave.Origin = origin; wave.Damage = body.damage; wave.Crit = crit; WaveCommitCount++;
            // Committing ends the charge action. The server then hits targets in the wave's
            // starting radius at once.
            End(id);
            if (NetworkServer.active) AcquireWaveTargets(wave);
            Dirty(); return true;
        }

        private void FixedUpdate()
        {
            clock += Time.fixedDeltaTime;
            // A dead or missing body cancels its action and drops every wave.
            if (!body || !body.healthComponent || !body.healthComponent.alive) { CancelUncommitted(); ClearWaves(); return; }
            if (kind != Kind.None) actionAge += Time.fixedDeltaTime;
            UpdateArc();
            // Walks backward because RemoveWave shifts later entries down.
            for (int index = waveCount - 1; index >= 0; index--)
            {
                var wave = waves[index];
                float lifetime = JakWeaponRules.WaveLifetime(wave.Strength);
                // Elapsed is capped at the lifetime, so a wave that reaches it is removed on the
                // following step.
                if (wave.Elapsed >= lifetime) RemoveWave(index);
                else
                {
                    wave.Elapsed = Mathf.Min(lifetime, wave.Elapsed + Time.fixedDeltaTime);
                    if (NetworkServer.active) AcquireWaveTargets(wave);
                }
            }
            // While anything is live, the server marks itself dirty every 0.05 s so clients keep
            // receiving action age and wave elapsed time.
            if (NetworkServer.active && (kind != Kind.None || waveCount > 0))
            {
                snapshotClock += Time.fixedDeltaTime; if (snapshotClock >= 0.05f) { snapshotClock = 0f; Dirty(); }
            }
        }
        private void AcquireWaveTargets(Wave wave)
        {
            // Once a wave's victim set is full, it hits nothing more.
            if (wave.VictimsFull) return;
            float radius = JakWeaponRules.ExpandingRadius(wave.Strength, wave.Elapsed);
            int candidates = targets.Query(wave.Origin, radius, body.teamComponent.teamIndex, true);
            for (int index = 0; index < candidates; index++)
            {
                var box = targets.Box(index); Vector3 point = targets.Point(index);
                float distance = Vector3.Distance(wave.Origin, point);
                // A candidate is hit only if it is an enemy, lies inside the current radius, was
                // not hit before, is visible from the origin and is added to the set.
                if (!JakWeaponTargets.Eligible(box, TeamMask.GetEnemyTeams(body.teamComponent.teamIndex))
                    || distance > radius || wave.HasVictim(box.healthComponent.GetInstanceID())
                    || !JakWeaponTargets.Visible(wave.Origin, point)
                    || !wave.AddVictim(box.healthComponent.GetInstanceID())) continue;
                WaveHitCount++;
                float damage = JakWeaponRules.WaveDamage(wave.Strength, distance) * wave.Damage;
                // Pushes the target away from the wave origin with a magnitude of 500.
                Vector3 force = (point - wave.Origin).normalized * 500f;
                Hit(box, point, damage, wave.Crit, 1f, DamageSource.Secondary, force);
            }
            // Releases the query results so the next query starts empty.
            targets.Clear();
        }
        private void Hit(HurtBox target, Vector3 point, float damage, bool crit, float proc, DamageSource source, Vector3 force)
        {
            // Damage is dealt only on the server.
            if (!NetworkServer.active) return;
            var info = new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = damage, crit = crit,
                position = point, force = force, canRejectForce = true, procCoefficient = proc,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source),
                inflictedHurtbox = target };
            // The hurtbox's damage modifier is applied before TakeDamage, then the global on-hit
            // events run with the same info.
            info.ModifyDamageInfo(target.damageModifier);
            var health = target.healthComponent; health.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
            GlobalEventManager.instance.OnHitAll(info, health.gameObject);
        }
        private void RemoveWave(int index)
        {
            var removed = waves[index];
            // Shifts later waves down one slot and parks the removed object in the freed last
            // slot, so the pool keeps all of its instances. With three waves, removing index 0
            // gives [1, 2, removed].
            for (int move = index; move + 1 < waveCount; move++) waves[move] = waves[move + 1];
            waves[--waveCount] = removed; removed.Clear();
            Dirty();
        }
        private void ClearWaves() { while (waveCount > 0) RemoveWave(waveCount - 1); }
        private void OnDisable() { CancelUncommitted(); ClearWaves(); targets.Clear(); }
        private void Dirty()
        {
            if (!NetworkServer.active) return;
            // The revision skips 0 when it wraps.
            do revision++; while (revision == 0);
            SetDirtyBit(1);
        }
        public override int GetNetworkChannel() => 0;
        /// <summary>
        /// Matches the 0.05 s forced-snapshot interval in FixedUpdate.
        /// </summary>
        public override float GetNetworkSendInterval() => 0.05f;
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // Field order must match OnDeserialize exactly: revision, latest, kind, active, rate,
            // age, wave count, each wave, then focus. Wave damage is never sent.
            writer.Write(revision); writer.Write(sequence.Latest); writer.Write((byte)kind); writer.Write(sequence.Active);
            writer.Write(rate); writer.Write(actionAge); writer.Write((byte)waveCount);
            for (int index = 0; index < waveCount; index++)
            {
                var wave = waves[index];
                writer.Write(wave.Id); writer.Write(wave.Origin); writer.Write(wave.Strength);
                writer.Write(wave.Elapsed); writer.Write(wave.Crit);
            }
            HurtBoxReference.FromHurtBox(arcFocus).Write(writer);
            return true;
        }
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            uint version = reader.ReadUInt32(), latest = reader.ReadUInt32();
            var stateKind = (Kind)reader.ReadByte(); uint actionId = reader.ReadUInt32();
            float sampledRate = reader.ReadSingle(), sampledAge = reader.ReadSingle();
            // The initial state always counts as newer.
            bool newer = initialState || JakWeaponRules.Newer(version, receivedRevision);
            // A snapshot never restarts an action that the local authority has already moved past.
            bool localAuthority = Util.HasEffectiveAuthority(gameObject);
            // Clients without authority apply any newer snapshot. An authority applies it only if
            // Latest matches and the snapshot is None or describes its own active action and kind.
            bool applyState = newer && (!localAuthority || latest == sequence.Latest
                && (stateKind == Kind.None || (sequence.Active == actionId && kind == stateKind)));
            int count = reader.ReadByte();
            // More than MaxWaves would overrun the pool, so the snapshot is rejected.
            if (count > MaxWaves) throw new System.InvalidOperationException("Invalid Wave snapshot count.");
            bool replaceWaves = newer && !localAuthority; if (replaceWaves) ClearWaves();
            // Every wave entry is read, even when it is ignored, to keep the reader aligned with
            // the focus that follows.
            for (int index = 0; index < count; index++)
            {
                uint id = reader.ReadUInt32(); Vector3 origin = reader.ReadVector3();
                float strength = reader.ReadSingle(), elapsed = reader.ReadSingle(); bool crit = reader.ReadBoolean();
                if (replaceWaves)
                {
                    // Replicated waves come from cleared slots, so their damage and victims stay
                    // empty; damage is only dealt on the server.
                    var wave = waves[waveCount++];
                    wave.Id = id; wave.Origin = origin; wave.Strength = strength; wave.Elapsed = elapsed; wave.Crit = crit;
                }
                else if (newer && localAuthority)
                {
                    // The local authority keeps its own waves and takes only the server's origin, strength and crit.
                    for (int local = 0; local < waveCount; local++) if (waves[local].Id == id)
                    { waves[local].Origin = origin; waves[local].Strength = strength; waves[local].Crit = crit; break; }
                }
            }
            var focus = default(HurtBoxReference);
            // The focus is read before the early return so the stream is fully consumed.
            focus.Read(reader);
            if (!newer) return;
            // The focus follows any newer snapshot, even one whose action state is not applied.
            receivedRevision = version; arcFocus = focus.ResolveHurtBox();
            if (!applyState) return;
            if (!sequence.ApplySnapshot(latest, actionId)) return;
            kind = stateKind;
            // An authority keeps its own rate and age.
            if (!localAuthority) { rate = JakWeaponRules.SampleRate(sampledRate); actionAge = Mathf.Max(0, sampledAge); }
            // When the server reports no action, an authority also ends its local action and
            // leaves its weapon states.
            if (localAuthority && stateKind == Kind.None) CancelUncommitted();
        }

        /// <summary>
        /// Read-only copy of a wave for code outside this class; Radius is derived from strength
        /// and elapsed time.
        /// </summary>
        public readonly struct WaveSnapshot
        {
            public readonly uint Id; public readonly Vector3 Origin;
            public readonly float Strength, Elapsed; public readonly bool Crit;
            public WaveSnapshot(uint id, Vector3 origin, float strength, float elapsed, bool crit)
            { Id = id; Origin = origin; Strength = strength; Elapsed = elapsed; Crit = crit; }
            public float Radius => JakWeaponRules.ExpandingRadius(Strength, Elapsed);
        }
        private sealed class Wave
        {
            internal uint Id; internal Vector3 Origin;
            internal float Strength, Elapsed, Damage; internal bool Crit;
            internal bool AddVictim(int value) { return victims.Add(value); }
            internal bool HasVictim(int value) { return victims.Contains(value); }
            internal bool VictimsFull => victims.Full;
            /// <summary>
            /// Also empties the victim set, so a reused slot starts with no recorded hits.
            /// </summary>
            internal void Clear() { Id = 0; Origin = default; Strength = Elapsed = Damage = 0; Crit = false; victims.Clear(); }
            internal WaveSnapshot Snapshot => new WaveSnapshot(Id, Origin, Strength, Elapsed, Crit);
            private readonly JakWaveVictims victims = new JakWaveVictims();
        }
        public enum Kind : byte { None, Arc, Charge }
        public int WaveCount => waveCount;
        public WaveSnapshot GetWave(int index) { return waves[index].Snapshot; }
        public JakWeaponCombat.Kind ActionKind => kind;
        private Kind kind;
        public uint ActionId => sequence.Active;
        private float actionAge;
        public float SampledAttackSpeed => rate;
        internal float ActionAge => actionAge;
        public bool IsCharging => kind == Kind.Charge;
        /// <summary>
        /// Reads 0 unless a charge is active.
        /// </summary>
        public float WaveCharge => IsCharging ? JakWeaponRules.Charge(actionAge, rate) : 0f;
        /// <summary>
        /// Local counters that are never serialized; ArcPulseCount only rises on the server.
        /// </summary>
        public int ArcPulseCount { get; private set; }
        public int ArcHitCount { get; private set; }
        public int WaveCommitCount { get; private set; }
        public int WaveHitCount { get; private set; }
        public bool HasWaveCapacity => waveCount < MaxWaves;
    }
}
