/*
 * Tracks, on the server, the bodies this character hits while it carries JakContent.DarkBuff, and
 * copies that list to clients. A victim qualifies only while its model is visible and it is dead
 * or in, or about to enter, a hurt, stun, shock or frozen state. OnServerDamageDealt admits
 * victims through ShouldKeep. Update runs ShouldKeep again every frame and drops entries that now
 * fail. Every change bumps version and sets the dirty bit, so OnSerialize sends the whole list.
 * The static flaggedVictims set is shared by all instances, so a body held by one caster is
 * refused by every other until released.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor
{
    [DisallowMultipleComponent]
    public sealed class JakDarkCombat : NetworkBehaviour
    {
        /// <summary>
        /// Shared by every instance, so RemoveVictim and ClearVictims must remove exactly the
        /// bodies this instance added, or those bodies stay blocked for every caster.
        /// </summary>
        private static readonly HashSet<CharacterBody> flaggedVictims =
            new HashSet<CharacterBody>();
        private readonly List<VictimSnapshot> victims =
            new List<VictimSnapshot>();
        /// <summary>
        /// HasPendingReaction reads the state queued on a machine through this field, before that
        /// state becomes current; Awake throws when the field cannot be found.
        /// </summary>
        private static readonly FieldInfo NextStateField =
            typeof(EntityStateMachine).GetField(
                "nextState",
                BindingFlags.Instance | BindingFlags.NonPublic);

        private CharacterBody body;
        /// <summary>
        /// Dirty bumps this on each server-side change and OnSerialize sends it first; clients
        /// compare it to reject out-of-order snapshots.
        /// </summary>
        private uint version;

        public IReadOnlyList<VictimSnapshot> Victims => victims;
        public uint Version => version;

        private void Awake()
        {
            if (NextStateField == null)
            {
                throw new MissingFieldException(
                    typeof(EntityStateMachine).FullName,
                    "nextState");
            }

            body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        private void OnDisable()
        {
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
            ClearVictims();
        }

        private void OnServerDamageDealt(DamageReport report)
        {
            // Only hits dealt by this body while it is alive and Dark are considered, and only
            // when they did damage to a victim that still had health.
            if (!NetworkServer.active || body == null ||
                report.attackerBody != body || body.healthComponent == null ||
                !body.healthComponent.alive || JakContent.DarkBuff == null ||
                !body.HasBuff(JakContent.DarkBuff) || report.damageDealt <= 0f ||
                report.combinedHealthBeforeDamage <= 0f)
            {
                return;
            }

            CharacterBody victim = report.victimBody;
            // A victim already tracked, here or by another caster, is not added twice.
            if (victim == null || flaggedVictims.Contains(victim))
            {
                return;
            }

            SetStateOnHurt hurt = victim.GetComponent<SetStateOnHurt>();
            EntityStateMachine machine = hurt == null
                ? null
                : hurt.targetStateMachine;
            // A victim already in a reaction state before this hit is skipped. An entry therefore
            // starts from a hit that queues a new reaction, or from a kill.
            if (machine != null && IsReaction(machine.state, hurt))
            {
                return;
            }

            // The server keeps the body reference here. StartedAt is run time, which ShouldKeep
            // and clients use to age the entry.
            VictimSnapshot entry = new VictimSnapshot(
                victim,
                victim.netId,
                Run.FixedTimeStamp.now.t);
            if (!ShouldKeep(entry, hurt, body))
            {
                return;
            }

            flaggedVictims.Add(victim);
            victims.Add(entry);
            Dirty();
        }

        /// <summary>
        /// Counts the built-in hurt, stun, shock and frozen states, plus whatever state type the
        /// victim's SetStateOnHurt uses as its hurt state.
        /// </summary>
        internal static bool IsReaction(EntityState state, SetStateOnHurt hurt)
        {
            return state != null && (state is HurtState || state is StunState ||
                state is ShockState || state is FrozenState || (hurt != null &&
                state.GetType() == hurt.hurtState.stateType));
        }

        /// <summary>
        /// Uses reflection to read the private queued state; returns false when nothing is queued.
        /// </summary>
        internal static bool HasPendingReaction(
            EntityStateMachine machine,
            SetStateOnHurt hurt)
        {
            return machine != null && machine.HasPendingState() &&
                IsReaction((EntityState)NextStateField.GetValue(machine), hurt);
        }

        /// <summary>
        /// Decides both admission and retention. An entry fails after 15 seconds, when the victim
        /// or its health component is gone, or when its model is missing, disabled or invisible to
        /// the caster's team. A dead but visible victim is kept; a living one is kept only while
        /// its target machine is in, or about to enter, a reaction state.
        /// </summary>
        private static bool ShouldKeep(
            VictimSnapshot entry,
            SetStateOnHurt hurt,
            CharacterBody caster)
        {
            CharacterBody victim = entry.ServerBody;
            if (victim == null || victim.healthComponent == null || entry.Age >= 15f)
            {
                return false;
            }

            Transform modelTransform = victim.modelLocator == null
                ? null
                : victim.modelLocator.modelTransform;
            CharacterModel model = modelTransform == null
                ? null
                : modelTransform.GetComponent<CharacterModel>();
            TeamIndex source = caster.teamComponent == null
                ? TeamIndex.None
                : caster.teamComponent.teamIndex;
            if (model == null || !model.isActiveAndEnabled ||
                model.invisibilityCount > 0 ||
                victim.GetVisibilityLevel(source) == VisibilityLevel.Invisible)
            {
                return false;
            }

            if (!victim.healthComponent.alive)
            {
                return true;
            }

            EntityStateMachine activeMachine = hurt == null
                ? null
                : hurt.targetStateMachine;
            return activeMachine != null && (IsReaction(activeMachine.state, hurt) ||
                HasPendingReaction(activeMachine, hurt));
        }

        /// <summary>
        /// Runs only on the server; clients receive the list through OnDeserialize instead.
        /// </summary>
        private void Update()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (body == null || body.healthComponent == null ||
                !body.healthComponent.alive)
            {
                // A dead or missing caster releases all its victims, so other casters can take
                // them.
                ClearVictims();
                return;
            }

            // Walks the list backwards so that RemoveAt does not shift entries still to be
            // visited.
            for (int index = victims.Count - 1; index >= 0; index--)
            {
                CharacterBody victim = victims[index].ServerBody;
                SetStateOnHurt hurt = victim == null
                    ? null
                    : victim.GetComponent<SetStateOnHurt>();
                if (!ShouldKeep(victims[index], hurt, body))
                {
                    RemoveVictim(index);
                }
            }
        }

        private void RemoveVictim(int index)
        {
            flaggedVictims.Remove(victims[index].ServerBody);
            victims.RemoveAt(index);
            Dirty();
        }

        private void ClearVictims()
        {
            if (victims.Count == 0)
            {
                return;
            }

            for (int index = 0; index < victims.Count; index++)
            {
                flaggedVictims.Remove(victims[index].ServerBody);
            }
            victims.Clear();
            if (NetworkServer.active)
            {
                Dirty();
            }
        }

        /// <summary>
        /// The loop skips zero when version wraps, for example from 4294967295 straight to 1, so a
        /// bumped version is never zero.
        /// </summary>
        private void Dirty()
        {
            do
            {
                version++;
            }
            while (version == 0);
            SetDirtyBit(1u);
        }

        public override int GetNetworkChannel()
        {
            return QosChannelIndex.defaultReliable.intVal;
        }

        /// <summary>
        /// Dirty changes go out at most every 0.05 seconds on the reliable channel.
        /// </summary>
        public override float GetNetworkSendInterval()
        {
            return 0.05f;
        }

        /// <summary>
        /// Always writes the full list: version, then count, then each NetId and start time.
        /// OnDeserialize reads them in the same order.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            writer.Write(version);
            writer.Write(victims.Count);
            for (int index = 0; index < victims.Count; index++)
            {
                writer.Write(victims[index].NetId);
                writer.Write(victims[index].StartedAt);
            }
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            uint incomingVersion = reader.ReadUInt32();
            int count = reader.ReadInt32();
            if (count < 0)
            {
                throw new InvalidOperationException("Invalid Dark victim snapshot count.");
            }

            // A snapshot is accepted only when it is newer by wrapping difference. With version
            // 4294967295 and incoming 1, the difference cast to int is 2, so it is accepted; an
            // equal or older version is read and discarded.
            bool accept = initialState ||
                unchecked((int)(incomingVersion - version)) > 0;
            if (accept)
            {
                victims.Clear();
            }
            // Entries are read even when rejected, so the reader stays aligned with the stream.
            for (int index = 0; index < count; index++)
            {
                NetworkInstanceId netId = reader.ReadNetworkId();
                float startedAt = reader.ReadSingle();
                if (accept)
                {
                    // Clients have no body reference; VictimSnapshot.Body resolves the body from
                    // NetId when it is needed.
                    victims.Add(new VictimSnapshot(null, netId, startedAt));
                }
            }
            if (accept)
            {
                version = incomingVersion;
            }
        }

        /// <summary>
        /// Identifies one tracked hit by network id and start time. The direct body reference
        /// exists only on the server.
        /// </summary>
        public readonly struct VictimSnapshot
        {
            public readonly NetworkInstanceId NetId;
            public readonly float StartedAt;
            private readonly CharacterBody victim;

            internal VictimSnapshot(
                CharacterBody victim,
                NetworkInstanceId netId,
                float startedAt)
            {
                this.victim = victim;
                NetId = netId;
                StartedAt = startedAt;
            }

            public CharacterBody Body
            {
                get
                {
                    if (victim != null)
                    {
                        return victim;
                    }

                    // Looks the id up in the server's or the client's object table and returns
                    // null if the object is not spawned locally.
                    GameObject found = NetworkServer.active
                        ? NetworkServer.FindLocalObject(NetId)
                        : ClientScene.FindLocalObject(NetId);
                    return found == null ? null : found.GetComponent<CharacterBody>();
                }
            }

            /// <summary>
            /// Seconds since the hit in run time, clamped at zero.
            /// </summary>
            public float Age => Mathf.Max(0f, Run.FixedTimeStamp.now.t - StartedAt);

            internal CharacterBody ServerBody => victim;
        }
    }
}
