/*
 * Area attack fixed to target all enemies, with damage and messages inherited from
 * AllTargetAttackAction; CreateFromData builds one from a card's id, name, damagePercent and
 * mpCost.
 */
using GameForAILogic;
using LLMBattle.Localization;

namespace GameLogic
{
    /// <summary>
    /// 敵全体攻撃アクション
    /// </summary>
    public class AllEnemyAttackAction : AllTargetAttackAction
    {
        public AllEnemyAttackAction(string id, string name, int damagePercentage, int mpCost)
            : base(id, name, damagePercentage, mpCost, TargetType.AllEnemies)
        {
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new AllEnemyAttackAction(data.id, data.name, data.damagePercent, data.mpCost);
        }
    }
}
