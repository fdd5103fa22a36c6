/*
 * Base for actions that raise or lower one target's Power and Defence for a set number of turns,
 * with a chance of failure. The constructor fixes the sign of each change from the effect type and
 * clamps the success rate. Execute checks that the target is alive and rolls ReplayableRandom
 * against the rate. It then applies the changes through Character's buff methods and plays the
 * matching effect and sound.
 */
using System;
using System.Collections.Generic;
using GameForAILogic.GameLogic;
using Localization = LLMBattle.Localization;

namespace GameLogic
{
    /// <summary>バフ/デバフ効果のあるアクションの基底クラス</summary>
    public abstract class StatusEffectAction : BaseAction
    {
        protected readonly int _powerChange;
        protected readonly int _defenceChange;
        protected readonly int _duration;
        protected readonly double _successRate;
        protected readonly StatusEffectType _effectType;
        
        protected StatusEffectAction(string id, string name, int powerChange, int defenceChange, int duration, StatusEffectType effectType, double successRate, int mpCost)
            : base(id, name, mpCost)
        {
            // The sign follows the effect type, not the argument: a Debuff given powerChange 3 or
            // -3 stores -3.
            _powerChange = (effectType == StatusEffectType.Buff) ? Math.Abs(powerChange) : -Math.Abs(powerChange);
            _defenceChange = (effectType == StatusEffectType.Buff) ? Math.Abs(defenceChange) : -Math.Abs(defenceChange);
            _duration = duration;
            _effectType = effectType;
            // Clamped to 0..1, so 1.5 becomes 1.0 and -0.2 becomes 0.
            _successRate = Math.Max(0.0, Math.Min(1.0, successRate));
        }

        public override string GetDescription()
        {
            return FormatActionDescription();
        }

        public override string GetSuccessRateText()
        {
            // A percentage without a sign, so 0.75 gives 75.
            return $"{_successRate * 100}";
        }

        public override void Execute(Character user, List<Character> targets)
        {
            // Only the first target is used; an empty list throws.
            var target = targets[0];
            
            // Unable to target (killed): Effect cancellation + message + skip animation
            if (!target.IsAlive)
            {
                string effectTypeDisplayName = _effectType == StatusEffectType.Buff ? "バフ" : "デバフ";
                BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} は既に倒れているため、{1}をかけられない！", target.Name, effectTypeDisplayName));
                return;
            }
            
            // 成功率判定
            if (ReplayableRandom.NextDouble() < _successRate)
            {
                // A zero change is skipped, so a pure Power buff produces no Defence message. Both
                // changes share the same duration.
                if (_powerChange != 0)
                {
                    target.ApplyPowerBuff(_powerChange, _duration);
                }
                if (_defenceChange != 0)
                {
                    target.ApplyDefenceBuff(_defenceChange, _duration);
                }
                
                // バフ/デバフ効果に応じて適切なエフェクトを再生
                if (_effectType == StatusEffectType.Buff)
                {
                    UnityViewManager.PlayBuffEffect(target);
                    UnityViewManager.PlaySE("magic_reflect"); // バフ成功SE
                }
                else
                {
                    UnityViewManager.PlayDebuffEffect(target);
                    UnityViewManager.PlaySE("debuff"); // デバフ成功SE
                }
            }
            else
            {
                // 失敗時
                BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} の {1} は失敗した！", user.Name, Name));
                UnityViewManager.PlaySE("miss2"); // 失敗SE
            }
        }
    }
}
