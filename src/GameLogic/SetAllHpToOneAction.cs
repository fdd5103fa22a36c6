/*
 * Curse that drops every living target's HP to 1 without knocking anyone out. It announces itself
 * with the localized name. Then, for each living target, it either sets HP to 1 with an effect and
 * sound, or reports that HP was already 1 or below. Dead targets get no message.
 */
using GameForAILogic;
using LLMBattle.Localization;
using System.Collections.Generic;

namespace GameLogic
{
    /// <summary>
    /// 全キャラクターのHPを1にするアクション
    /// </summary>
    public class SetAllHpToOneAction : BaseAction
    {
        public SetAllHpToOneAction(string id, string name, int mpCost)
            : base(id, name, mpCost)
        {
            // Always covers everyone; unlike DefenseIgnoreAllAttackAction, card data cannot narrow
            // the target group.
            TargetType = TargetType.AllCharacters;
        }

        /// <summary>
        /// MP消費量を含めたフォーマットされたアクション説明文を取得
        /// </summary>
        public override string GetDescription()
        {
            return FormatActionDescription();
        }

        /// <summary>
        /// 呪いアクションを実行
        /// </summary>
        public override void Execute(Character user, List<Character> targets)
        {
            GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("{0} は {1} を使用した！",user.Name, LocalizedName));
            GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("強力な呪いが戦場を覆った！"));

            foreach (var target in targets)
            {
                if (target.IsAlive)
                {
                    // Only targets above 1 HP are changed and get the effect and sound, so a
                    // target already at 1 is not shown as hit again.
                    if (target.Hp > 1)
                    {
                        target.SetHp(1);

                        GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("{0} のHPが1になった！",target.Name));

                        UnityViewManager.PlayOtherEffect(target);
                        UnityViewManager.PlaySE("button_press25");
                    }
                    else
                    {
                        GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("{0} のHPは既に1以下だった。",target.Name));
                    }
                }
            }
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new SetAllHpToOneAction(data.id, data.name, data.mpCost);
        }
    }
}
