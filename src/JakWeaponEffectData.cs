/*
 * Checks the serialized Jak weapon effect data before it is used. Validate first hands particles
 * and groups to JakParticleSimulation.Validate, then checks the shock specs, and then checks that
 * group, model and lightning names match the required lists exactly. After that it requires every
 * listed weapon particle id and every id those particles reference, checks the per-particle
 * behaviors and flags, and bounds each lightning appearance. ValidateBlast compares one blast
 * appearance field by field against fixed values. Each failed check throws ArgumentException.
 */
using System;
using System.Linq;

namespace JakSurvivor
{
    /// <summary>
    /// Serialized lightning shock parameters. ValidateShocks matches each one by name and checks
    /// its ranges.
    /// </summary>
    [Serializable] internal sealed class JakShockSpec
    {
        public string name = "";
        public string texture = "", sound = "";
        public float fadeStartFactor, fadeTime, reduction, boxSize, mergeFactor, radius, duration, durationRand, adjustDistance;
        public int numPoints, mergeCount;
        public int[] startColor = Array.Empty<int>(), endColor = Array.Empty<int>(), fadeToColor = Array.Empty<int>();
        public bool distanceScaling;
    }
    /// <summary>
    /// Blast lightning appearance. ValidateBlast accepts only one exact set of values.
    /// </summary>
    [Serializable] internal sealed class JakBlastAppearance
    {
        public string texture = "";
        public int spans, innerPoints;
        public float travel, reduction, endpointOffset, innerOffset, width, uvRepeat, regenerateMin, regenerateMax, fade, uvSpeed;
        public int[] colors = Array.Empty<int>();
    }
    internal static class JakWeaponEffectContract
    {
        /// <summary>
        /// Names must match this list exactly, as a sorted sequence. A missing, extra or duplicated
        /// group name fails validation.
        /// </summary>
        internal static readonly string[] RequiredGroups =
        {
            "group-darkjak-smack-charge","group-darkjak-smack-hit","group-darkjak-smack-wall-explode","group-darkjak-hadouken","group-darkjak-hadouken-trail","group-spin-hit","group-darkjak-bomb","group-darkjak-transform","group-punch-hit","group-gun-red-shot-fired","group-gun-yellow-shot-hit","group-gun-yellow-shot-hit-object","group-gun-blue-2-muzzle-flare","group-red-2-charge","group-gun-red-3-scorched-earth"
        };
        /// <summary>
        /// Every id here must exist in the particle array, and so must every id it references.
        /// </summary>
        internal static readonly int[] WeaponParticles = { 624,625,626,627,628,629,226,227,228,229,353,354,355,360,361,362,363,369,370,371,372,373,374,168,664,173,187,188 };
        internal static readonly string[] RequiredModels = { "vfx-collectables-bomb-blast", "vfx-collectables-generic-blast", "vfx-gun-red-cone" };
        internal static readonly string[] RequiredLightning = { "blue-light-test", "blue-light-test-big" };
        internal static readonly string[] RequiredShockSpecs = { "lightning-darkjak-transform", "lightning-darkjak-attack", "lightning-blue-shot-attack-explode", "lightning-blue-shot-terminal" };
        /// <summary>
        /// Upper bound for JakShockSpec.numPoints.
        /// </summary>
        internal const int MaxShockPoints = 32;
        internal static void Validate(JakParticleDefinition[] particles, JakParticleGroup[] groups, JakLightningAppearance[] lightning, JakShockSpec[] shocks, string[] models)
        {
            JakParticleSimulation.Validate(particles, groups);
            ValidateShocks(shocks);
            // Sorting both sides before SequenceEqual makes this a multiset comparison, so order
            // does not matter but counts do. A null lightning array also fails here, so the Sum
            // and foreach further down never see null.
            if (!RequiredGroups.OrderBy(n => n).SequenceEqual(groups.Select(g => g.name).OrderBy(n => n)) ||
                !RequiredModels.OrderBy(n => n).SequenceEqual(models.OrderBy(n => n)) ||
                lightning == null || !RequiredLightning.OrderBy(n => n).SequenceEqual(lightning.Select(a => a.name).OrderBy(n => n)))
                throw new ArgumentException("Incomplete source-derived Jak effect groups, models or lightning appearances.");
            foreach (int id in WeaponParticles) if (!particles.Any(p => p.id == id)) throw new ArgumentException("Missing required Arc/Wave particle stage " + id);
            // Dependencies come from JakParticleSimulation.ReferencedIds, seeded with one weapon
            // particle id at a time, so each required stage's references are checked separately.
            foreach (var p in particles.Where(p => WeaponParticles.Contains(p.id)))
                foreach (int dependency in JakParticleSimulation.ReferencedIds(particles, new[] { p.id }))
                    if (!particles.Any(q => q.id == dependency)) throw new ArgumentException("Missing required Arc/Wave particle dependency " + dependency);
            if (particles.Where(p => p.id >= 624 && p.id <= 627).Any(p => p.behavior != "hadouken-track"))
                throw new ArgumentException("Missing hadouken endpoint callbacks.");
            // Single throws InvalidOperationException rather than ArgumentException if an id
            // appears more than once. The earlier loop has already proved each of these ids
            // exists.
            if (particles.Single(p => p.id == 369).behavior != "wave-converge" || particles.Single(p => p.id == 370).behavior != "wave-converge" ||
                particles.Single(p => p.id == 353).behavior != "wave-trail" || particles.Single(p => p.id == 362).textureFrames.Length != 3 ||
                particles.Single(p => p.id == 664).textureFrames.Length != 3 || !particles.Single(p => p.id == 360).glow ||
                !particles.Single(p => p.id == 187).glow || !particles.Single(p => p.id == 173).motionBlur)
                throw new ArgumentException("Missing source callback/texture-group adaptations.");
            // The strand total across all appearances is capped at six, as well as each
            // appearance's own count.
            if (lightning.Sum(a => a.strands) > 6) throw new ArgumentException("Arc appearances exceed the six-strand renderer bound.");
            foreach (var a in lightning)
                if (string.IsNullOrEmpty(a.texture) || a.strands < 1 || a.strands > 6 || a.innerPoints < 1 || a.innerPoints > 14 ||
                    !Positive(a.widthMin) || !Positive(a.widthMax) || a.widthMax < a.widthMin || !Positive(a.regenerateMin) ||
                    !Positive(a.regenerateMax) || a.regenerateMax < a.regenerateMin || !Positive(a.uvRepeat) || !Positive(a.fade) ||
                    !Positive(a.jitter) || float.IsNaN(a.uvSpeed) || float.IsInfinity(a.uvSpeed))
                    throw new ArgumentException("Invalid or unbounded source lightning appearance: " + a.name);
        }
        internal static void ValidateBlast(JakBlastAppearance b)
        {
            // Floats are compared with != against literals, so a value only passes if it
            // deserializes to the same single-precision float as the literal.
            if (b == null || b.texture != "jak3-vfx-pal-lightning.png" || b.spans != 2 || b.innerPoints != 14 || b.travel != .085f ||
                b.reduction != .7f || b.endpointOffset != .5f || b.innerOffset != 2 || b.width != 3 || b.uvRepeat != 7 ||
                b.regenerateMin != .017f || b.regenerateMax != .05f || b.fade != .3f || b.uvSpeed != -.5f ||
                b.colors == null || !b.colors.SequenceEqual(new[] { 255, 32, 128, 128, 32, 32, 255, 128, 255, 255, 255, 128 }))
                throw new ArgumentException("Incomplete native Dark Blast lightning appearance.");
        }
        private static void ValidateShocks(JakShockSpec[] shocks)
        {
            // Names must match RequiredShockSpecs exactly, ignoring order, before any field ranges
            // are checked.
            if (shocks == null || !RequiredShockSpecs.OrderBy(n => n).SequenceEqual(shocks.Select(s => s.name).OrderBy(n => n)))
                throw new ArgumentException("Incomplete source-derived lightning specs.");
            foreach (var s in shocks)
                if (
                    string.IsNullOrEmpty(s.texture) || s.sound == null || !Colour(s.startColor) || !Colour(s.endColor) ||
                    !Colour(s.fadeToColor) || !Within(s.fadeStartFactor, 0f, 1f) || !Within(s.fadeTime, 0f, 300f) ||
                    !Positive(s.reduction) || s.reduction >= 1f || s.numPoints < 2 || s.numPoints > MaxShockPoints || !Positive(s.boxSize) || s.boxSize > 10f ||
                    !Positive(s.mergeFactor) || s.mergeFactor > 1f || s.mergeCount < 1 || s.mergeCount > 60 ||
                    !Positive(s.radius) || s.radius > 2f || !Positive(s.duration) || s.duration > 600f ||
                    !Within(s.durationRand, 0f, 600f) || (s.distanceScaling ? !Positive(s.adjustDistance) || s.adjustDistance > 100f : s.adjustDistance != 0f))
                    throw new ArgumentException("Invalid or unbounded source lightning spec: " + s.name);
        }
        /// <summary>
        /// Accepts exactly four channels, each in 0..255. A null array fails.
        /// </summary>
        private static bool Colour(int[] rgba)
        {
            return rgba != null && rgba.Length == 4 && rgba.All(c => c >= 0 && c <= 255);
        }
        /// <summary>
        /// Inclusive on both ends. NaN fails because every comparison with it is false.
        /// </summary>
        private static bool Within(float value, float min, float max)
        {
            return value >= min && value <= max;
        }
        /// <summary>
        /// Rejects zero, negatives, NaN and both infinities.
        /// </summary>
        private static bool Positive(float value)
        {
            return value > 0f && !float.IsInfinity(value) && !float.IsNaN(value);
        }
    }
}
