using System;
using RoR2;
using UnityEngine;

namespace JakSurvivor
{
    /// <summary>
    /// Gathers the hurt boxes the Arc, Wave and Dark Blast may hit. The buffers are reused, and
    /// each gather is followed by its release so no hurt box is held between ticks.
    /// </summary>
    internal sealed class JakWeaponTargets : IArcWorld
    {
        private ArcCandidate[] arc = new ArcCandidate[16];
        private HurtBox[] arcBoxes = new HurtBox[16];
        private HurtBox[] boxes = new HurtBox[16];
        private Vector3[] points = new Vector3[16];
        private int queried;
        /// <summary>
        /// Where the Arc's line of sight starts: the muzzle, not the origin Select scores from.
        /// </summary>
        internal Vector3 ArcVisibilityOrigin;

        /// <summary>
        /// A live hurt box of an enemy team, with the health component and collider callers use.
        /// </summary>
        internal static bool Eligible(HurtBox box, TeamMask enemies) =>
            box && box.healthComponent && box.healthComponent.alive && box.collider && enemies.HasTeam(box.teamIndex);

        /// <summary>
        /// Line of sight through world geometry only.
        /// </summary>
        internal static bool Visible(Vector3 from, Vector3 to) =>
            !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// One candidate per enemy body, as in JakArcWorld.BeginUpdate: its main hurt box, or the
        /// locked focus in its place. Bodies out of reach are left out, except the focus, which
        /// Select may keep when nothing else is visible.
        /// </summary>
        internal ArcCandidate[] CollectArc(Vector3 origin, TeamIndex team, HurtBox focus, out int count)
        {
            count = 0;
            TeamMask enemies = TeamMask.GetEnemyTeams(team);
            bool focusable = Eligible(focus, enemies);
            var bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                HurtBox box = body ? body.mainHurtBox : null;
                if (box && focusable && focus.healthComponent == box.healthComponent) box = focus;
                if (!Eligible(box, enemies)) continue;
                Bounds bounds = box.collider.bounds;
                float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
                if (box != focus && Vector3.Distance(origin, bounds.center) - radius >= JakArcTargeting.Reach) continue;
                if (count == arc.Length) { Array.Resize(ref arc, count * 2); Array.Resize(ref arcBoxes, count * 2); }
                arcBoxes[count] = box;
                arc[count++] = new ArcCandidate(box.healthComponent.GetInstanceID(), box.GetInstanceID(),
                    new System.Numerics.Vector3(bounds.center.x, bounds.center.y, bounds.center.z), radius);
            }
            return arc;
        }
        internal HurtBox ArcBox(int index) => arcBoxes[index];
        internal void ReleaseArc() => Array.Clear(arcBoxes, 0, arcBoxes.Length);
        bool IArcWorld.Visible(System.Numerics.Vector3 from, int candidate) =>
            Visible(ArcVisibilityOrigin, arcBoxes[candidate].collider.bounds.center);

        /// <summary>
        /// The enemy hurt boxes overlapping the sphere, each with its point nearest the origin.
        /// </summary>
        internal int Query(Vector3 origin, float radius, TeamIndex team, bool triggers)
        {
            Clear();
            TeamMask enemies = TeamMask.GetEnemyTeams(team);
            foreach (Collider collider in Physics.OverlapSphere(origin, radius, LayerIndex.entityPrecise.mask,
                         triggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore))
            {
                HurtBox box = collider.GetComponent<HurtBox>();
                if (!Eligible(box, enemies)) continue;
                if (queried == boxes.Length) { Array.Resize(ref boxes, queried * 2); Array.Resize(ref points, queried * 2); }
                boxes[queried] = box;
                points[queried++] = collider.ClosestPoint(origin);
            }
            return queried;
        }
        internal HurtBox Box(int index) => boxes[index];
        internal Vector3 Point(int index) => points[index];
        internal void Clear() { Array.Clear(boxes, 0, queried); queried = 0; }
    }
}
