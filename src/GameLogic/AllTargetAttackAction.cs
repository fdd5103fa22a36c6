/*
 * Shared area attack whose target group is the TargetType given to the constructor; the ally-only
 * and enemy-only subclasses build on it. Execute announces the action and plays one area effect
 * and sound for the whole group. It then damages each living target in list order, reporting hits
 * and knockouts. Dead targets are skipped without a message.
 */
using GameForAILogic;
using LLMBattle.Localization;
using System;
using System.Collections.Generic;

namespace GameLogic
{

    /// <summary>
    /// 全体攻撃アクション
    /// </summary>
    public class AllTargetAttackAction : BaseAction
    {
        private readonly int _damagePercentage;

        public AllTargetAttackAction(string id, string name, int damagePercentage, int mpCost, TargetType targetType)
            : base(id, name, mpCost)
        {
            _damagePercentage = damagePercentage;
            // Set after the base constructor runs, so the caller's choice replaces any value
            // assigned there.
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
                    // Damage is max(1, truncate(effective power × percent / 100) − target's
                    // effective defence). For example, power 25 at 80% gives 20, which deals 15
                    // against defence 5.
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
    }
}
