using RoR2.Skills;

namespace JakSurvivor
{
    /// <summary>The special that enters Dark Jak.</summary>
    public sealed class DarkJakSkillDef : SkillDef
    {
    }
}
