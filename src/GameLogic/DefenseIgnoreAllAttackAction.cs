/*
 * Area attack whose damage ignores the target's defence. Apart from that, Execute follows the same
 * steps as the other area attacks: announce, area effect and sound, per-target damage, and
 * knockout messages. The card's targetType text decides whether it hits every character or only
 * enemies.
 */
using GameForAILogic;
using LLMBattle.Localization;
using System;
using System.Collections.Generic;

namespace GameLogic
{

    /// <summary>
    /// 防御無視の全体攻撃アクション
    /// </summary>
    public class DefenseIgnoreAllAttackAction : BaseAction
    {
        /// <summary>
        /// Percent of the user's effective power dealt to each target.
        /// </summary>
        private readonly int _damagePercentage;

        public DefenseIgnoreAllAttackAction(string id, string name, int damagePercentage, int mpCost, TargetType targetType)
            : base(id, name, mpCost)
        {
            _damagePercentage = damagePercentage;
            TargetType = targetType;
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
                    // There is no defence term: power 30 at 150% deals 45 to every living target.
                    // The floor of 1 matters only when scaled power truncates below 1, e.g. power
                    // 1 at 50%.
                    int damage = Math.Max(1, (int)(user.EffectivePower * (_damagePercentage / 100.0)));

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
            // Only the exact, case-sensitive string "All" selects AllCharacters; any other value,
            // including null, falls back to AllEnemies.
            var parsedTargetType = (data.targetType == "All") ? TargetType.AllCharacters : TargetType.AllEnemies;
            return new DefenseIgnoreAllAttackAction(data.id, data.name, data.damagePercent, data.mpCost, parsedTargetType);
        }
    }
}
