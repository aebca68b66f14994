/*
 * OnAssigned caches the slot's "Weapon" state machine, and CanExecute adds to the base checks that
 * this cached machine exists and can be interrupted at Skill priority, so a body without it never
 * fires the skill.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;

namespace JakSurvivor
{
    // Usable only while the Weapon state machine can be interrupted at skill priority.
    public sealed class JakMovementSkillDef : SkillDef
    {
        private sealed class Instance : BaseSkillInstanceData
        {
            public EntityStateMachine Weapon;
        }

        public override BaseSkillInstanceData OnAssigned(GenericSkill slot) =>
            new Instance { Weapon = EntityStateMachine.FindByCustomName(slot.gameObject, "Weapon") };

        public override bool CanExecute(GenericSkill slot) =>
            base.CanExecute(slot) && slot.skillInstanceData is Instance data &&
            data.Weapon && data.Weapon.CanInterruptState(InterruptPriority.Skill);
    }
}
