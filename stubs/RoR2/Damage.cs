// Stand-in for the host: the game's damage description (damage types, sources, proc chains,
// damage info and report) and the global hit/damage events.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1u << 0,
        BypassArmor = 1u << 1,
        Stun1s = 1u << 5,
        BypassOneShotProtection = 1u << 8,
        AOE = 1u << 17,
    }

    [Flags]
    public enum DamageTypeExtended : ulong { Generic = 0 }

    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0,
        Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, DOT = 32, Hazard = 64,
    }

    public enum DamageColorIndex : byte { Default, Poison, CritHeal, Item, Fragile, WeakPoint }

    /// <summary>Damage type, extended type and source carried together.</summary>
    [Serializable]
    public partial struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source)
        { damageType = type; damageTypeExtended = extended; damageSource = source; }

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) { a.damageType |= b; return a; }
        public bool Has(DamageType type) => (damageType & type) != 0;
        public bool Equals(DamageTypeCombo other) => damageType == other.damageType && damageTypeExtended == other.damageTypeExtended && damageSource == other.damageSource;
        public override bool Equals(object obj) => obj is DamageTypeCombo other && Equals(other);
        public override int GetHashCode() => ((int)damageType * 397) ^ (int)damageTypeExtended ^ ((int)damageSource << 24);
        public override string ToString() => damageType + "/" + damageSource;
    }

    /// <summary>Which proc effects already happened along a chain of hits.</summary>
    [Serializable]
    public partial struct ProcChainMask
    {
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    /// <summary>One hit's description, given to HealthComponent.TakeDamage.</summary>
    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public bool canRejectForce = true;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public HurtBox inflictedHurtbox;
        public bool rejected;

        /// <summary>Weak points take more damage (×1.5 here) and are shown in the weak-point colour.</summary>
        public void ModifyDamageInfo(HurtBox.DamageModifier modifier)
        {
            switch (modifier)
            {
                case HurtBox.DamageModifier.Weak:
                case HurtBox.DamageModifier.SniperTarget:
                    damageColorIndex = DamageColorIndex.WeakPoint;
                    damage *= 1.5f;
                    break;
            }
        }
    }

    /// <summary>What a hit did, reported after the damage was applied.</summary>
    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        }
    }

    /// <summary>Components on a body told (on the server) after it took damage, e.g. SetStateOnHurt.</summary>
    public interface IOnTakeDamageServerReceiver
    {
        void OnTakeDamageServer(DamageReport damageReport);
    }

    /// <summary>The game's global hit events (items and procs hang off these).</summary>
    public partial class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager _instance;
        public static GlobalEventManager instance
        {
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("GlobalEventManager");
                    _instance = go.AddComponent<GlobalEventManager>();
                }
                return _instance;
            }
        }

        public static event Action<DamageReport> onServerDamageDealt;

        /// <summary>On-hit procs for a victim (none are installed in the stand-in).</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        /// <summary>On-hit effects for any hit position (none are installed in the stand-in).</summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }
}
