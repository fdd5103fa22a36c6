/*
 * Area attack that hits every character on both sides. It announces the use and plays one area
 * effect and sound. Then, for each living target, it deals damage scaled from the user's effective
 * power minus that target's effective defence, reporting the hit and any knockout. CreateFromData
 * builds it from a card's id, name, damage percent and MP cost.
 */
using GameForAILogic;
using LLMBattle.Localization;
using System;
using System.Collections.Generic;

namespace GameLogic
{

    /// <summary>
    /// 敵味方全体攻撃アクション
    /// </summary>
    public class AllAllyEnemyAttackAction : BaseAction
    {
        /// <summary>
        /// Percent of the user's effective power used as raw damage; 100 means full power.
        /// </summary>
        private readonly int _damagePercentage;

        public AllAllyEnemyAttackAction(string id, string name, int damagePercentage, int mpCost)
            : base(id, name, mpCost)
        {
            _damagePercentage = damagePercentage;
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
        /// 攻撃アクションを実行
        /// </summary>
        public override void Execute(Character user, List<Character> targets)
        {
            GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("{0} は {1} を使用した！",user.Name, Name));

            UnityViewManager.PlayAreaAttackEffect(targets);
            UnityViewManager.PlayAttackSE("arrow_hit");

            foreach (var target in targets)
            {
                if (target.IsAlive)
                {
                    // Power is scaled and truncated before defence is subtracted, with a floor of
                    // 1. For example, power 30 at 150% gives 45, which minus defence 20 deals 25;
                    // against defence 60 the result is 1.
                    int damage = Math.Max(1, (int)(user.EffectivePower * (_damagePercentage / 100.0)) - target.EffectiveDefence);

                    UnityViewManager.PlayHitSE(false);

                    target.TakeDamage(damage);

                    GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("{0} に {1} のダメージ！",target.Name, damage));

                    if (!target.IsAlive)
                    {
                        GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("{0} は倒れた！",target.Name));
                    }
                }
            }
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new AllAllyEnemyAttackAction(data.id, data.name, data.damagePercent, data.mpCost);
        }
    }
}
