// Stand-in for the host: the game's teams (team indices, team masks, the team components and
// the friendly-fire rule).
using System;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Count = 5 }

    [Serializable]
    public partial struct TeamMask
    {
        public byte a;
        public static readonly TeamMask all = new TeamMask { a = (1 << (int)TeamIndex.Count) - 1 };

        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void RemoveTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team); }

        /// <summary>Every team but the given one; neutral is an enemy of everybody.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var mask = all;
            mask.RemoveTeam(team);
            return mask;
        }
        public override string ToString() => "TeamMask(" + Convert.ToString(a, 2) + ")";
    }

    /// <summary>The team a body belongs to.</summary>
    public partial class TeamComponent : MonoBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
        public CharacterBody body { get; private set; }

        private void Awake() { body = GetComponent<CharacterBody>(); }

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (!gameObject) return TeamIndex.None;
            var component = gameObject.GetComponent<TeamComponent>();
            if (component) return component.teamIndex;
            var filter = gameObject.GetComponent<TeamFilter>();
            return filter ? filter.teamIndex : TeamIndex.None;
        }
    }

    /// <summary>The team of a non-body object such as a projectile.</summary>
    public partial class TeamFilter : MonoBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    /// <summary>Whether a hit may land on the attacker's own team (never here, as in a normal run).</summary>
    public static partial class FriendlyFireManager
    {
        public static bool friendlyFireEnabled;
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam)
        {
            if (!victim) return false;
            var victimTeam = victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamComponent.GetObjectTeam(victim.gameObject);
            return friendlyFireEnabled || attackerTeam == TeamIndex.None || victimTeam != attackerTeam;
        }
    }
}
