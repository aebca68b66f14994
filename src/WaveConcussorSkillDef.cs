/*
 * Blocks this skill while its slot's state machine is in WaveConcussor or WaveRecovery, or while
 * weapons are unusable. Otherwise the base skill rules decide.
 */
using EntityStates;
using JakSurvivor.States;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using States = JakSurvivor.States;
namespace JakSurvivor
{
    public sealed class WaveConcussorSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill slot) => (!slot.stateMachine || !(slot.stateMachine.state is States.WaveConcussor || slot.stateMachine.state is States.WaveRecovery)) && JakWeaponCombat.CanUseWeapons(slot.characterBody) && base.CanExecute(slot);
    }
}
