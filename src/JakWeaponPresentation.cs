/*
 * Holds the weapon timing and damage formulas, and a MonoBehaviour that turns JakWeaponCombat
 * state into effects and audio. Each LateUpdate reads the combat's current action kind and drives
 * either the arc tracker or a charge effect from the muzzle. It then hands every live wave to
 * SetWave, which spawns or refreshes one of 32 pooled visual slots. Slots not refreshed that frame
 * keep expanding by wall-clock time until they time out or lose their effect leases.
 * StopPresentation tears all of this down on death, disable or destroy.
 */
using System;
using RoR2;
using UnityEngine;

namespace JakSurvivor
{
    /// <summary>
    /// Stateless formulas and small value-type gates that both combat and presentation code can
    /// share.
    /// </summary>
    public static class JakWeaponRules
    {
        /// <summary>
        /// Rate-limits pulses. Next starts at 0, so the first call with a non-negative time
        /// succeeds.
        /// </summary>
        public struct PulseGate
        {
            public double Next { get; private set; }
            /// <summary>
            /// On success the next pulse is 0.4 / SampleRate(rate) later, for example 0.2 s at rate
            /// 2 and 0.4 s when the rate is NaN.
            /// </summary>
            public bool TryPulse(double now, float sampledRate)
            {
                if (now < Next) return false;
                Next = now + .4f / SampleRate(sampledRate); return true;
            }
        }
        /// <summary>
        /// Tracks action ids, where 0 means none. Latest only moves forward in the wraparound order
        /// defined by Newer.
        /// </summary>
        public struct ActionSequence
        {
            public uint Latest { get; private set; }
            public uint Active { get; private set; }
            public bool Begin(uint id)
            {
                // Stale, repeated or zero ids are refused. An accepted id becomes both the latest
                // and the active action.
                if (!Newer(id, Latest)) return false;
                Latest = Active = id; return true;
            }
            public bool End(uint id)
            {
                // Only the currently active id can end it, so a late End for an older action
                // leaves a newer one running.
                if (id == 0 || id != Active) return false;
                Active = 0; return true;
            }
            public bool ApplySnapshot(uint latest, uint active)
            {
                // A snapshot may only name its latest id, or none, as active.
                if (active != 0 && active != latest) return false;
                if (Newer(latest, Latest)) { Latest = latest; Active = active; return true; }
                // For the same latest id, a snapshot may clear the action or confirm it, but it
                // cannot revive an action that has already ended locally. An older latest id is
                // refused.
                if (latest != Latest || (active != 0 && Active == 0)) return false;
                Active = active; return true;
            }
        }

        public static float SampleRate(float rate)
        {
            // NaN and infinity become 1. Everything else is floored at 0.01, so negative or zero
            // rates never divide by zero.
            return float.IsNaN(rate) || float.IsInfinity(rate) ? 1f : Math.Max(.01f, rate);
        }
        public static float Charge(float elapsed, float rate)
        {
            // For example, 0.3 s at rate 2 gives 0.6. The result saturates at 1 once elapsed ×
            // rate reaches 1.
            return Clamp01(elapsed * SampleRate(rate) / 1f);
        }
        public static bool CanRelease(float elapsed, float rate)
        {
            // At rate 1 a release needs 0.1 s of charge. At rate 2 it needs 0.05 s.
            return elapsed * SampleRate(rate) >= .1f;
        }
        /// <summary>
        /// Ranges from 3 to 18. Strength 0.5 gives 10.5.
        /// </summary>
        public static float WaveRadius(float strength) { return 3f + 15f * Clamp01(strength); }
        public static float WaveLifetime(float strength) { return .7f * Clamp01(strength); }

        /// <summary>
        /// Grows from 3 at 15/0.7 units per second, capped at the strength's final radius. At 0.35
        /// s this gives 10.5, which full strength allows but strength 0.5 caps at 10.5.
        /// </summary>
        public static float ExpandingRadius(float strength, float elapsed)
        {
            return Math.Min(WaveRadius(strength), 3f + 15f * Math.Max(0f, elapsed) / .7f);
        }

        /// <summary>
        /// Damage is max(2, 10 × strength), falling linearly to half at the wave's edge. At
        /// strength 1 and distance 10.5: spread 15, edgeFraction 0.5, damage 7.5. At strength 0 the
        /// spread is 0, so damage is a flat 2.
        /// </summary>
        public static float WaveDamage(float strength, float distance)
        {
            float spread = WaveRadius(strength) - 3f;
            float edgeFraction = spread > 0f ? Clamp01((distance - 3f) / spread) : 0f;
            return Math.Max(2f, 10f * Clamp01(strength)) * (1f - .5f * edgeFraction);
        }
        /// <summary>
        /// Each successive index deals three quarters of the previous: 1.6, 1.2, 0.9 and so on.
        /// </summary>
        public static float ArcDamage(int index) { return 1.6f * (float)Math.Pow(.75, index); }
        /// <summary>
        /// Serial-number comparison on the signed difference, so ids survive wraparound. For
        /// example, 1 is newer than 0xFFFFFFFF because 1 − 0xFFFFFFFF wraps to 2. Zero is never
        /// newer.
        /// </summary>
        public static bool Newer(uint value, uint previous) { return value != 0 && unchecked((int)(value - previous)) > 0; }
        private static float Clamp01(float value) { return Math.Max(0f, Math.Min(1f, value)); }
    }

    /// <summary>
    /// The high execution order makes Update and LateUpdate run after components with lower order
    /// values.
    /// </summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(10005)]
    public sealed class JakWeaponPresentation : MonoBehaviour
    {
        /// <summary>
        /// One pooled wave slot. Id 0 marks it free, and the stored leases identify the effect
        /// players this slot spawned.
        /// </summary>
        private sealed class WaveVisual
        {
            internal uint Id; internal float Elapsed, Radius, Strength, StartedAt;
            internal JakEffectPlayer Burst, Ring; internal uint BurstLease, RingLease;
            internal JakAudio.Voice Shot; internal bool Seen, Grounded; internal Vector3 Ground, Normal;
        }
        private const int WaveLimit = 32;
        private JakWeaponCombat combat;
        private CharacterBody body;
        private Transform model, muzzle;
        private readonly WaveVisual[] waves = new WaveVisual[WaveLimit];
        private uint actionId;
        private bool charging;
        private JakEffectPlayer action;
        private uint actionLease;
        private JakArcTracker arc;
        private JakAudio.Voice loop, whine;
        private JakGunBarrel barrel;
        private readonly JakGunSpin gunSpin = new JakGunSpin();

        /// <summary>
        /// Current spin speed of the shared gun-spin state stepped in Update.
        /// </summary>
        internal float GunSpinSpeed { get { return gunSpin.Speed; } }

        private void Awake()
        {
            combat = GetComponent<JakWeaponCombat>();
            body = GetComponent<CharacterBody>();
            // All slots are allocated once, so later code never sees a null slot.
            for (int i = 0; i < waves.Length; i++) waves[i] = new WaveVisual();
        }
        private bool CanRender
        {
            get
            {
                return !Application.isBatchMode && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && JakEffects.Assets && JakEffects.Data != null;
            }
        }
        private void Update()
        {
            if (!CanRender || !body || !combat) return;
            // The whine plays only while the muzzle is active and the primary skill is ArcWielder.
            // The barrel spins up only while that is true and an arc action is running.
            bool whining = muzzle && muzzle.gameObject.activeInHierarchy && body.skillLocator && body.skillLocator.primary && body.skillLocator.primary.skillDef == JakContent.ArcWielder;
            gunSpin.Step(whining && combat.ActionKind == JakWeaponCombat.Kind.Arc, Time.deltaTime);
            // The barrel component is looked up again, or added, whenever the model transform
            // changes.
            if (model) { if (!barrel || barrel.transform != model) barrel = model.GetComponent<JakGunBarrel>() ?? model.gameObject.AddComponent<JakGunBarrel>(); }
            if (barrel) barrel.SetSpin(gunSpin.Spin);
            if (!whining) { JakAudio.Stop(whine); whine = null; }
            else { float amount = gunSpin.Normalized; whine = JakAudio.Play("blue-gun-whine", muzzle.gameObject, null, true, .8f, false, 1524f * Mathf.Lerp(-.9f, .5f, amount), 1024f * Mathf.Min(1f, 2f * amount)); }
        }
        private void LateUpdate()
        {
            if (!CanRender) return;
            if (body)
            {
                // A disabled or dead body drops every effect at once instead of letting them
                // finish.
                if (!body.isActiveAndEnabled || !body.healthComponent || !body.healthComponent.alive) { StopPresentation(); return; }
            }
            if (combat)
            {
                var currentModel = body && body.modelLocator ? body.modelLocator.modelTransform : null;
                if (model != currentModel || !muzzle)
                {
                    // A model swap kills the arc outright rather than releasing it, because the
                    // old muzzle transform is no longer valid.
                    if (model != currentModel) ClearActionImmediate();
                    model = currentModel; var locator = model ? model.GetComponent<ChildLocator>() : null;
                    muzzle = locator ? locator.FindChild("MuzzleRight") : null;
                }
                if (!muzzle || !muzzle.gameObject.activeInHierarchy) ClearActionImmediate();
                var kind = muzzle && muzzle.gameObject.activeInHierarchy ? combat.ActionKind : JakWeaponCombat.Kind.None;
                switch (kind)
                {
                    case JakWeaponCombat.Kind.Arc: SetArc(combat.ActionId, muzzle); break;
                    case JakWeaponCombat.Kind.Charge: SetCharge(combat.ActionId, muzzle, combat.WaveCharge); break;
                    default: ClearAction(); break;
                }
                // Clear every Seen flag first. SetWave marks the waves combat still reports, and
                // the loop below extrapolates the rest.
                foreach (var visual in waves) visual.Seen = false;
                for (int i = 0; i < combat.WaveCount; i++)
                {
                    var wave = combat.GetWave(i);
                    SetWave(wave.Id, wave.Origin, wave.Strength, wave.Radius, wave.Elapsed);
                }
            }
            foreach (var visual in waves)
            {
                if (visual.Id == 0) continue;
                if (!combat) visual.Seen = false;
                if (!visual.Seen)
                {
                    // Unseen waves advance by wall-clock time from their backdated start. Max
                    // keeps elapsed from ever moving backwards.
                    visual.Elapsed = Mathf.Max(visual.Elapsed, Time.time - visual.StartedAt);
                    visual.Radius = JakWeaponRules.ExpandingRadius(visual.Strength, visual.Elapsed);
                }
                // A lease mismatch means the effect player no longer holds the lease this slot was
                // given, so the slot must not keep driving it.
                bool leaseLost = visual.Burst && (!visual.Burst.IsLease(visual.BurstLease) || !visual.Ring || !visual.Ring.IsLease(visual.RingLease));
                // A slot is retired when it times out, its burst player is gone, or either lease
                // has been lost.
                if (visual.Elapsed >= JakEffectPlayer.WaveVisualDuration || !visual.Burst || leaseLost) Retire(visual);
                else
                {
                    visual.Burst.SampleWave(visual.Radius, visual.Elapsed, visual.Grounded, visual.Ground, visual.Normal);
                    visual.Ring.SampleWave(visual.Radius, visual.Elapsed, visual.Grounded, visual.Ground, visual.Normal);
                }
            }
        }
        public void SetArc(uint id, Transform followMuzzle)
        {
            if (!CanRender || id == 0 || !followMuzzle) return;
            // Switching from charge to arc releases the charge effect and its loop audio first.
            if (charging) ClearAction();
            if (!arc) arc = GetComponent<JakArcTracker>() ?? gameObject.AddComponent<JakArcTracker>();
            arc.Drive(id, followMuzzle); actionId = id;
        }
        public void SetCharge(uint id, Transform followMuzzle, float normalizedCharge)
        {
            if (!CanRender || id == 0 || !followMuzzle) return;
            // A new charge effect is spawned only when the id changes, no charge is running, or
            // the old effect was destroyed or lost its lease. Otherwise only its charge value is
            // updated.
            if (actionId != id || !charging || !action || !action.IsLease(actionLease))
            {
                ClearAction();
                actionId = id; charging = true; action = Spawn("wave-charge", followMuzzle.position, followMuzzle); actionLease = action.LeaseId;
                action.Driven = true; loop = JakAudio.Play("wave-charge", followMuzzle.gameObject, null, false, .8f, false, 0f, 1024f);
            }
            action.Charge = Mathf.Clamp01(normalizedCharge);
        }
        public void ClearAction()
        {
            JakAudio.Stop(loop); loop = null;
            // Release lets the effects end gracefully, unlike Kill. The arc tracker reference is
            // kept for reuse.
            if (action) action.Release(actionLease); if (arc) arc.Release(); action = null; actionId = 0; charging = false;
        }
        private void ClearActionImmediate() { ClearAction(); if (arc) arc.Kill(); }
        public void SetWave(uint id, Vector3 origin, float normalizedStrength, float radius, float elapsed)
        {
            if (!CanRender || id == 0 || elapsed >= JakEffectPlayer.WaveVisualDuration) return;
            WaveVisual visual = null, free = null;
            foreach (var candidate in waves)
                if (candidate.Id == id) { visual = candidate; break; }
                else if (candidate.Id == 0) free = candidate;
            if (visual == null)
            {
                visual = free; if (visual == null) return;
                // StartedAt is backdated by elapsed so that later wall-clock extrapolation
                // continues from the reported age.
                visual.Id = id; visual.Strength = Mathf.Clamp01(normalizedStrength); visual.StartedAt = Time.time - Mathf.Max(0f, elapsed);
                visual.Burst = Spawn("wave-burst", origin, null); visual.Ring = Spawn("wave-ring", origin, null);
                visual.BurstLease = visual.Burst.LeaseId; visual.RingLease = visual.Ring.LeaseId; visual.Burst.Driven = visual.Ring.Driven = true;
                // The ray starts 0.1 above the origin and runs 18.1, so it reaches 18 below the
                // origin. A miss falls back to the origin and an upward normal.
                visual.Grounded = Physics.Raycast(origin + Vector3.up * .1f, Vector3.down, out var hit, 18.1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                visual.Ground = visual.Grounded ? hit.point : origin; visual.Normal = visual.Grounded ? hit.normal : Vector3.up;
                visual.Burst.Charge = visual.Ring.Charge = Mathf.Clamp01(normalizedStrength);
                // Only a wave reported at 0.05 s or younger plays the shot sound, so waves first
                // seen mid-flight stay silent.
                if (elapsed <= .05f) visual.Shot = JakAudio.Play("wave-shot", gameObject, null, false, .8f, false, 0f, 1024f);
            }
            // Elapsed never decreases. The radius is clamped to 0..18, matching WaveRadius's
            // range.
            visual.Seen = true; visual.Elapsed = Mathf.Max(visual.Elapsed, Mathf.Max(0f, elapsed)); visual.Radius = Mathf.Clamp(radius, 0f, 18f);
        }
        private JakEffectPlayer Spawn(string name, Vector3 position, Transform parent)
        {
            var player = JakEffectPlayer.Spawn(name, position, Quaternion.identity, parent);
            // Wave effects go on the default layer. Other effects take this object's layer.
            player.gameObject.layer = name.StartsWith("wave-", StringComparison.Ordinal) ? LayerIndex.defaultLayer.intVal : gameObject.layer;
            return player;
        }
        private static void Retire(WaveVisual visual)
        {
            if (visual.Burst) visual.Burst.Release(visual.BurstLease);
            if (visual.Ring) visual.Ring.Release(visual.RingLease);
            visual.Id = visual.BurstLease = visual.RingLease = 0; visual.Burst = visual.Ring = null;
            // The shot reference is dropped without stopping the sound. Only StopPresentation
            // stops it first.
            visual.Shot = null;
            visual.Elapsed = visual.Radius = visual.Strength = visual.StartedAt = 0; visual.Seen = false;
        }
        public void StopPresentation()
        {
            JakAudio.Stop(whine); whine = null;
            ClearActionImmediate();
            foreach (var visual in waves) if (visual != null) { JakAudio.Stop(visual.Shot); Retire(visual); }
        }
        private void OnDisable() { StopPresentation(); }
        private void OnDestroy() { StopPresentation(); }
    }
}
