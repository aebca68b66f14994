/*
 * Draws the dark lightning aura on this character and on each victim that JakDarkCombat lists,
 * except in batch mode or without a graphics device. Each LateUpdate first stops everything if the
 * owner is dead. It then lazily builds the tint, particle launcher and shock specs and reconciles
 * local Victim records with the combat snapshots. Finally it advances the aura, passing AuraEvent
 * and Frame as callbacks. Frame steps each victim's JakDarkVictimEffect with currentVictim set, so
 * the events it emits reach VictimEvent for that victim. JakDarkVictimEffect turns elapsed aura
 * ticks into sparkle, tint and bolt events over a life of at most 15 seconds.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JakSurvivor
{
    /// <summary>
    /// The positive execution order makes this LateUpdate run after default-order components in the
    /// same frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(201)]
    public sealed class JakDarkPresentation : MonoBehaviour
    {
        /// <summary>
        /// Frame passes this joint count to each victim effect, which uses it to pick the Jak end
        /// of a Between arc in Nodes.
        /// </summary>
        internal const int JakJointCount = 62;

        /// <summary>
        /// Jak's joints, indexed by the SourceJoint of aura and Between events; its length is the
        /// node count handed to the aura.
        /// </summary>
        public Transform[] Nodes;

        private readonly List<Victim> victims = new List<Victim>();
        /// <summary>
        /// One generator shared by the aura, every victim effect and VictimJoint.
        /// </summary>
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Reused buffer that collects a new victim's distinct bones before they are copied to an
        /// array.
        /// </summary>
        private readonly List<Transform> boneScratch = new List<Transform>();

        private JakDarkAura aura;
        private JakFace face;
        private CharacterModel model;
        private JakDarkCombat combat;
        private JakEffectPlayer particles;
        private JakColorEffect tint;
        private JakShockSpec transformSpec;
        private JakShockSpec attackSpec;
        /// <summary>
        /// These delegates are built once in Awake and reused on every Advance and AdvanceFrame
        /// call, instead of converting the method groups each frame.
        /// </summary>
        private Action<JakDarkEvent> auraEvent;
        private Action<long> frame;
        private Action<JakDarkEvent> victimEvent;
        /// <summary>
        /// Set only while Frame steps one victim, so VictimEvent knows which victim emitted the
        /// event.
        /// </summary>
        private Victim currentVictim;

        /// <summary>
        /// Counters of launched sparkles and requested bolts; nothing here ever decreases them.
        /// </summary>
        internal long Sparkles { get; private set; }
        internal long VictimSparkles { get; private set; }
        internal long VictimProbeRequests { get; private set; }
        internal long BetweenRequests { get; private set; }
        internal int ActiveVictimCount => victims.Count;
        internal bool AuraDrawn { get; private set; }

        private void Awake()
        {
            face = GetComponent<JakFace>();
            model = GetComponent<CharacterModel>();
            auraEvent = AuraEvent;
            victimEvent = VictimEvent;
            frame = Frame;
        }

        private void OnEnable()
        {
            // Each enable creates a fresh aura, which restarts its tick count; victim effects
            // created afterwards take their baseline tick from it.
            aura = new JakDarkAura(random);
        }

        private bool CanRender =>
            !Application.isBatchMode &&
            SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null &&
            JakEffects.Assets != null &&
            JakEffects.Data != null;

        private void LateUpdate()
        {
            if (!CanRender || face == null || model == null)
            {
                return;
            }
            CharacterBody body = model.body;
            // A missing body does not stop the effect; only a present body whose health component
            // is missing or dead does.
            if (body)
            {
                if (body.healthComponent == null || !body.healthComponent.alive)
                {
                    Stop();
                    return;
                }
            }
            if (tint == null)
            {
                tint = JakColorEffect.For(model);
            }
            if (particles == null)
            {
                particles = JakEffectPlayer.CreateLauncher(gameObject.layer);
            }
            if (transformSpec == null)
            {
                transformSpec = JakEffects.ShockSpec("lightning-darkjak-transform");
            }
            if (attackSpec == null)
            {
                attackSpec = JakEffects.ShockSpec("lightning-darkjak-attack");
            }
            // Looked up every frame; when it is absent, Reconcile retires every victim.
            combat = body == null ? null : body.GetComponent<JakDarkCombat>();
            Reconcile();
            // The aura counts as drawn only when the model is fully visible and has no
            // invisibility sources.
            AuraDrawn = model.visibility == VisibilityLevel.Visible &&
                model.invisibilityCount == 0;
            aura.Advance(Time.deltaTime, face.DarkInterp, AuraDrawn, Nodes.Length,
                auraEvent, frame);
        }

        /// <summary>
        /// Matches each snapshot to a Victim by NetId and StartedAt. An unmatched snapshot gets a
        /// new Victim, and any Victim not marked Seen in this pass is retired. Because StartedAt is
        /// part of the key, a body hit again after its entry expires becomes a separate Victim.
        /// </summary>
        private void Reconcile()
        {
            foreach (Victim victim in victims)
            {
                victim.Seen = false;
            }
            if (combat != null)
            {
                for (int index = 0; index < combat.Victims.Count; index++)
                {
                    JakDarkCombat.VictimSnapshot snapshot = combat.Victims[index];
                    Victim existing = null;
                    for (int candidate = 0; candidate < victims.Count; candidate++)
                    {
                        if (victims[candidate].Id == snapshot.NetId &&
                            victims[candidate].StartedAt == snapshot.StartedAt)
                        {
                            existing = victims[candidate];
                            break;
                        }
                    }
                    // A record whose body or model was destroyed is left unseen, so the loop below
                    // retires it.
                    if (existing != null && !(existing.Body && existing.Model))
                    {
                        continue;
                    }
                    if (existing == null)
                    {
                        CharacterBody body = snapshot.Body;
                        Transform modelTransform = body == null || body.modelLocator == null
                            ? null
                            : body.modelLocator.modelTransform;
                        CharacterModel victimModel = modelTransform == null
                            ? null
                            : modelTransform.GetComponent<CharacterModel>();
                        // When no model is found, nothing is recorded and the snapshot is tried
                        // again next frame.
                        if (!victimModel)
                        {
                            continue;
                        }
                        boneScratch.Clear();
                        // Collects every distinct non-null bone of every skinned mesh, inactive
                        // ones included; a model with no bones falls back to its own transform.
                        SkinnedMeshRenderer[] renderers = modelTransform
                            .GetComponentsInChildren<SkinnedMeshRenderer>(true);
                        for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                        {
                            Transform[] bones = renderers[rendererIndex].bones;
                            for (int bone = 0; bone < bones.Length; bone++)
                            {
                                if (bones[bone] && !boneScratch.Contains(bones[bone]))
                                {
                                    boneScratch.Add(bones[bone]);
                                }
                            }
                        }
                        if (boneScratch.Count == 0)
                        {
                            boneScratch.Add(modelTransform);
                        }
                        // Owner object for this victim's bolt requests; because it is parented to
                        // the victim model, it is destroyed along with that model.
                        GameObject owner = new GameObject("JakDarkVictimLightning");
                        owner.transform.SetParent(modelTransform, false);
                        // The effect starts at the snapshot age minus this frame's delta and
                        // counts from the aura's current tick. For example, a snapshot 2.0 seconds
                        // old at a 0.016 second delta gives 1.984 seconds, which floors to 595
                        // ticks.
                        existing = new Victim
                        {
                            Id = snapshot.NetId,
                            StartedAt = snapshot.StartedAt,
                            Body = body,
                            Model = victimModel,
                            Bones = boneScratch.ToArray(),
                            Owner = owner,
                            Tint = JakColorEffect.For(victimModel),
                            State = new JakDarkVictimEffect(
                                random,
                                Mathf.Max(0f, snapshot.Age - Time.deltaTime),
                                aura.AgeTicks)
                        };
                        victims.Add(existing);
                    }
                    existing.Seen = true;
                }
            }
            // Walks the list backwards so that RemoveAt does not skip entries.
            for (int index = victims.Count - 1; index >= 0; index--)
            {
                if (!victims[index].Seen)
                {
                    // Not immediate: the owner is handed to JakShock.Retire rather than destroyed
                    // here.
                    Retire(victims[index], false);
                    victims.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Steps each victim that still has a model and an owner. Both flags are passed as true, so
        /// an effect ends on its own only at the 15-second cap; Reconcile removes victims the
        /// server drops. The victim node count is 0 because victim endpoints come from
        /// VictimJoint's random bone, not from event joint indices.
        /// </summary>
        private void Frame(long tick)
        {
            for (int index = 0; index < victims.Count; index++)
            {
                Victim victim = victims[index];
                if (!victim.Model || !victim.Owner)
                {
                    continue;
                }
                currentVictim = victim;
                victim.State.AdvanceFrame(
                    aura, true, true, JakJointCount, 0, victimEvent);
            }
            currentVictim = null;
        }

        private Transform Joint(int node)
        {
            return Nodes[node];
        }

        /// <summary>
        /// Picks a random collected bone; Reconcile always gives Bones at least one entry.
        /// </summary>
        private Transform VictimJoint(Victim victim)
        {
            return victim.Bones[random.Next(victim.Bones.Length)];
        }

        /// <summary>
        /// Launches a sparkle at a Jak joint, or probes from a Jak joint with the transform spec;
        /// other kinds are ignored.
        /// </summary>
        private void AuraEvent(JakDarkEvent effect)
        {
            switch (effect.Kind)
            {
                case JakDarkEventKind.Sparkle:
                    particles.Launch(
                        173,
                        Joint(effect.SourceJoint).position,
                        Quaternion.identity,
                        0f);
                    Sparkles++;
                    break;
                case JakDarkEventKind.Probe:
                    JakShock.Probe(
                        gameObject,
                        transformSpec,
                        187,
                        Joint(effect.SourceJoint),
                        model.body == null ? gameObject : model.body.gameObject,
                        gameObject.layer,
                        10f);
                    break;
            }
        }

        /// <summary>
        /// Handles events for currentVictim, which Frame sets before stepping that victim's effect.
        /// </summary>
        private void VictimEvent(JakDarkEvent effect)
        {
            Victim victim = currentVictim;
            bool victimDrawn = victim.Model.visibility != VisibilityLevel.Invisible &&
                victim.Model.invisibilityCount == 0;
            // End clears the victim's tint whether or not the victim is drawn, so a hidden victim
            // is not left tinted.
            if (effect.Kind == JakDarkEventKind.End)
            {
                if (victim.Tint)
                {
                    victim.Tint.Clear();
                }
                return;
            }
            // All other events are dropped while the victim is invisible or has invisibility
            // sources.
            if (!victimDrawn)
            {
                return;
            }

            switch (effect.Kind)
            {
                case JakDarkEventKind.Sparkle:
                    particles.Launch(
                        173,
                        VictimJoint(victim).position,
                        Quaternion.identity,
                        0f);
                    Sparkles++;
                    VictimSparkles++;
                    break;
                case JakDarkEventKind.DarkTint:
                    victim.Tint.Dark(0.2f);
                    break;
                case JakDarkEventKind.ShockTint:
                    // ShockTint flashes Jak's own tint, not the victim's.
                    tint.Shock(0.2f);
                    break;
                case JakDarkEventKind.Between:
                    // Arcs from the Jak joint chosen by the effect to a random victim bone, using
                    // the attack spec.
                    JakShock.Between(
                        victim.Owner,
                        attackSpec,
                        187,
                        Joint(effect.SourceJoint),
                        VictimJoint(victim),
                        victim.Model.gameObject.layer);
                    BetweenRequests++;
                    break;
                case JakDarkEventKind.Probe:
                    // Probes from a random victim bone with the attack spec, passing the victim's
                    // body object.
                    JakShock.Probe(
                        victim.Owner,
                        attackSpec,
                        187,
                        VictimJoint(victim),
                        victim.Body.gameObject,
                        victim.Model.gameObject.layer,
                        10f);
                    VictimProbeRequests++;
                    break;
            }
        }

        /// <summary>
        /// With immediate set, the owner is destroyed at once, as Stop does; otherwise
        /// JakShock.Retire takes it.
        /// </summary>
        private static void Retire(Victim victim, bool immediate)
        {
            if (victim.Tint)
            {
                victim.Tint.Clear();
            }
            if (immediate)
            {
                if (victim.Owner)
                {
                    Destroy(victim.Owner);
                }
            }
            else
            {
                JakShock.Retire(victim.Owner);
            }
        }

        /// <summary>
        /// Tears down everything for this character: victims are retired immediately, tints are
        /// cleared, JakShock.Clear runs on this object and the launcher is released. particles is
        /// nulled so the next LateUpdate that can render creates a new launcher.
        /// </summary>
        private void Stop()
        {
            AuraDrawn = false;
            foreach (Victim victim in victims)
            {
                Retire(victim, true);
            }
            victims.Clear();
            if (tint)
            {
                tint.Clear();
            }
            JakShock.Clear(gameObject);
            if (particles)
            {
                particles.Release();
            }
            particles = null;
        }

        private void OnDisable()
        {
            Stop();
        }

        private void OnDestroy()
        {
            Stop();
        }

        private sealed class Victim
        {
            internal UnityEngine.Networking.NetworkInstanceId Id;
            internal float StartedAt;
            internal CharacterBody Body;
            internal CharacterModel Model;
            internal Transform[] Bones;
            internal GameObject Owner;
            internal JakColorEffect Tint;
            internal JakDarkVictimEffect State;
            internal bool Seen;
        }
    }

    /// <summary>
    /// Per-victim timeline counted in aura ticks, at 300 per second and capped at 4500 ticks (15
    /// seconds). It advances by how far the aura's tick has moved since the previous call.
    /// </summary>
    public sealed class JakDarkVictimEffect
    {
        private readonly System.Random random;
        private long boltTick;
        private long previousAuraTick;

        public long AgeTicks { get; private set; }
        public bool Active { get; private set; } = true;

        public JakDarkVictimEffect(
            System.Random random,
            double initialAgeSeconds = 0.0,
            long initialAuraTick = 0L)
        {
            this.random = random ?? throw new ArgumentNullException(nameof(random));
            if (double.IsNaN(initialAgeSeconds) || double.IsInfinity(initialAgeSeconds) ||
                initialAgeSeconds < 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(initialAgeSeconds));
            }
            if (initialAuraTick < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(initialAuraTick));
            }

            // The 1e-06 stops a product that lands just under a whole number, such as 29.9999999
            // meant as 30, from flooring down a tick.
            AgeTicks = (long)Math.Min(
                4500.0,
                Math.Floor(
                    initialAgeSeconds * 300.0 +
                    1e-06));
            previousAuraTick = initialAuraTick;
            // Starting 15 ticks back lets the first advancing frame fire a bolt at once.
            boltTick = AgeTicks -
                15L;
        }

        public void AdvanceFrame(
            JakDarkAura aura,
            bool reactingOrDead,
            bool visible,
            int jakNodeCount,
            int victimNodeCount,
            Action<JakDarkEvent> emit)
        {
            if (aura == null)
            {
                throw new ArgumentNullException(nameof(aura));
            }
            if (emit == null)
            {
                throw new ArgumentNullException(nameof(emit));
            }
            if (!Active)
            {
                return;
            }
            // Nothing advances and no events fire unless the aura tick has moved forward since the
            // previous call.
            long delta = aura.AgeTicks - previousAuraTick;
            if (delta <= 0L)
            {
                return;
            }
            previousAuraTick = aura.AgeTicks;
            // Adds the delta without going past 4500.
            AgeTicks += Math.Min(4500L - AgeTicks, delta);
            // Ends once: it emits End and goes inactive when the victim stops reacting, is hidden
            // or reaches the cap.
            if (!reactingOrDead || !visible ||
                AgeTicks >= 4500L)
            {
                Active = false;
                emit(new JakDarkEvent(
                    JakDarkEventKind.End,
                    aura.AgeTicks,
                    -1,
                    -1));
                return;
            }

            // Every advancing frame emits one sparkle and one dark tint.
            emit(new JakDarkEvent(
                JakDarkEventKind.Sparkle,
                aura.AgeTicks,
                JakDarkAura.RandomPointJoint(random, victimNodeCount),
                -1));
            emit(new JakDarkEvent(
                JakDarkEventKind.DarkTint,
                aura.AgeTicks,
                -1,
                -1));
            // Bolts are tried at most every 15 ticks (0.05 seconds). Example: the aura moves from
            // 100 to 110 with AgeTicks 0 and boltTick -15, so AgeTicks becomes 10, which is 25
            // past boltTick, and a bolt is tried. At 115, 15 minus 10 is 5, so none is tried.
            if (AgeTicks - boltTick < 15L)
            {
                return;
            }
            // boltTick advances before the aura is asked, so a refused bolt also waits another 15
            // ticks.
            boltTick = AgeTicks;
            if (!aura.TrySpendVictimBolt())
            {
                return;
            }
            // For the first 150 ticks (0.5 seconds), bolts arc between Jak and the victim; after
            // that each bolt emits a shock tint and a probe from a victim joint.
            if (AgeTicks <
                150L)
            {
                emit(new JakDarkEvent(
                    JakDarkEventKind.Between,
                    aura.AgeTicks,
                    JakDarkAura.BetweenJoint(random, jakNodeCount),
                    JakDarkAura.BetweenJoint(random, victimNodeCount)));
            }
            else
            {
                emit(new JakDarkEvent(
                    JakDarkEventKind.ShockTint,
                    aura.AgeTicks,
                    -1,
                    -1));
                emit(new JakDarkEvent(
                    JakDarkEventKind.Probe,
                    aura.AgeTicks,
                    JakDarkAura.ProbeJoint(random, victimNodeCount),
                    -1));
            }
        }
    }
}
