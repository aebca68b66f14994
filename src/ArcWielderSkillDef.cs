using RoR2;
using RoR2.Skills;

namespace JakSurvivor
{
    public sealed class ArcWielderSkillDef : SkillDef
    {
        /// <summary>
        /// The beam only starts while the body may use its weapons.
        /// </summary>
        public override bool CanExecute(GenericSkill slot) => JakWeaponCombat.CanUseWeapons(slot.characterBody) && base.CanExecute(slot);
    }
}
