using RoR2;
using RoR2.Skills;

namespace JakSurvivor
{
    /// <summary>
    /// The dark secondary. Its charges are the base secondary's (JakController seeds and mirrors
    /// them), so it recharges and stocks on the base secondary's terms, not its own.
    /// </summary>
    public sealed class DarkBombSkillDef : SkillDef
    {
        public override int GetMaxStock(GenericSkill slot) => slot.baseSkill.GetMaxStock(slot);
        public override float GetRechargeInterval(GenericSkill slot) => slot.baseSkill.GetRechargeInterval(slot);
        public override int GetRechargeStock(GenericSkill slot) => slot.baseSkill.GetRechargeStock(slot);
    }
}
