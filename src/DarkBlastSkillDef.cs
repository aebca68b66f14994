using RoR2;
using RoR2.Skills;

namespace JakSurvivor
{
    public sealed class DarkBlastSkillDef : SkillDef
    {
        /// <summary>
        /// Dark Blast runs only in dark form, as States.DarkBlast checks on every tick.
        /// </summary>
        public override bool CanExecute(GenericSkill slot) => slot.characterBody && slot.characterBody.HasBuff(JakContent.DarkBuff) && base.CanExecute(slot);
    }
}
