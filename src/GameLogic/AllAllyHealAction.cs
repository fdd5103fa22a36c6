/*
 * Ally-wide heal whose behaviour comes from FlexibleHealAction; CreateFromData passes the card's
 * accuracy as success rate and its MP cost, replacing the default of 5.
 */
namespace GameLogic
{
    /// <summary>
    /// 味方全体回復アクション
    /// </summary>
    public class AllAllyHealAction : FlexibleHealAction
    {
        public AllAllyHealAction(string id, string name, int healAmount, double successRate = 1.0, int mpCost = 5) 
            : base(id, name, healAmount, successRate, mpCost, TargetType.AllAllies)
        {
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new AllAllyHealAction(data.id, data.name, data.healAmount, data.accuracy, data.mpCost);
        }
    }
}
