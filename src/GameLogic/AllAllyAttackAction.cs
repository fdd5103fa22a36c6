/*
 * Area attack fixed to target all allies; damage and messages come from AllTargetAttackAction, and
 * CreateFromData builds one from a card's id, name, damagePercent and mpCost.
 */
using GameForAILogic;
using LLMBattle.Localization;

namespace GameLogic
{
    /// <summary>
    /// 味方全体攻撃アクション
    /// </summary>
    public class AllAllyAttackAction : AllTargetAttackAction
    {
        public AllAllyAttackAction(string id, string name, int damagePercentage, int mpCost)
            : base(id, name, damagePercentage, mpCost, TargetType.AllAllies)
        {
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new AllAllyAttackAction(data.id, data.name, data.damagePercent, data.mpCost);
        }
    }
}
