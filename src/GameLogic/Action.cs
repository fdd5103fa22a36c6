/*
 * Defines the battle actions. BaseAction holds id, name and MP cost and takes its text from
 * ActionCardCSVLoader. ExecuteWithMpCost checks MP, deducts it and then runs the subclass's
 * Execute. Attacks, heals, buffs and debuffs (through StatusEffectAction), revive and instant
 * death each decide success by comparing ReplayableRandom.NextDouble with a rate clamped to 0–1.
 * They then change the target's stats, play effects and sounds through UnityViewManager, and
 * report misses or refusals through BattleMessage. Static CreateFromData methods map a CSV card
 * row to an instance; the loader finds them by reflection.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GameForAILogic.GameLogic;
using LLMBattle.Localization;

namespace GameLogic
{
    /// <summary>
    /// すべてのアクションのベースクラス
    /// </summary>
    public abstract class BaseAction
    {
        /// <summary>
        /// アクションの名前（日本語）
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// アクションのID
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// MP消費量
        /// </summary>
        public int MpCost { get; }

        /// <summary>
        /// ローカライズされた名前を取得する。
        /// CSVにデータがある場合はCSVの名前を返す。
        /// CSVにない場合はNameを返す。
        /// </summary>
        public string LocalizedName
        {
            get
            {
                // Reads the loader's cached map, so before LoadActionCards runs, or for an id
                // missing from the CSV, the constructor name is returned. In English the cached
                // name is already the localized one.
                var cardData = ActionCardCSVLoader.GetActionCardData(Id);
                if (cardData != null && cardData.name != null)
                {
                    return cardData.name;
                }

                return Name;
            }
        }

        /// <summary>
        /// ターゲットの種類（性格からのみ参照）
        /// </summary>
        public TargetType TargetType { get; protected set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">アクション名</param>
        /// <param name="mpCost">MP消費量</param>
        protected BaseAction(string id, string name, int mpCost = 0)
        {
            Id = id;
            Name = name;
            MpCost = mpCost;
        }


        /// <summary>
        /// Both branches call GetOnlyDescription, which throws when the CSV has no usable
        /// description for this Id, so a description can be built only for cards present in the
        /// loaded data.
        /// </summary>
        protected string FormatActionDescription()
        {
           // アクションカードの名前も使うように
           if(GameSettings.CurrentLanguage == Language.English)
           {
                return $"Id:{Id} {LocalizedName}: MP Cost:{MpCost} {GetOnlyDescription()}";
            }
            else
            {
                return $"Id:{Id} {Name}: 消費MP{MpCost} {GetOnlyDescription()}";
            }
        }

        /// <summary>
        /// アクションの説明を取得
        /// </summary>
        public abstract string GetDescription();

        /// <summary>
        /// アクションの説明文を取得
        /// </summary>
        public virtual string GetOnlyDescription()
        {
            // CSVからアクションカードデータを検索
            var cardData = ActionCardCSVLoader.GetActionCardData(Id);
            // A missing card and an empty description raise the same exception. No fallback text
            // exists, so every action that is described must have a CSV row with a description.
            if (cardData != null)
            {
                if (string.IsNullOrEmpty(cardData.description))
                {
                    throw new InvalidOperationException($"アクション '{Id}' の説明文がCSVに存在しません");
                }
                else
                {
                    return ActionCardCSVLoader.FormatDescription(cardData);
                }
            }

            throw new InvalidOperationException($"アクション '{Id}' の説明文がCSVに存在しません");
        }

        /// <summary>
        /// アクションが実行可能かどうかを判定
        /// </summary>
        /// <param name="user">実行キャラクター</param>
        /// <returns>実行可能ならtrue</returns>
        public virtual bool CanExecute(Character user)
        {
            // The MP rule belongs to Character; actions only report their cost.
            return user.CanUseAction(MpCost);
        }

        /// <summary>
        /// アクションを実行（MP消費を含む）
        /// </summary>
        /// <param name="user">実行キャラクター</param>
        /// <param name="targets">対象キャラクター</param>
        public void ExecuteWithMpCost(Character user, List<Character> targets)
        {
            // When MP is short, a message is posted and nothing is consumed or executed.
            if (!CanExecute(user))
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} はMPが足りないため {1} を使用できない！", new object[] { user.Name, Name }));
                return;
            }

            // MP is spent before Execute rolls for success, so a missed attack, a failed heal or a
            // refused revive still costs MP.
            user.ConsumeMp(MpCost);
            Execute(user, targets);
        }

        /// <summary>
        /// 成功率テキスト
        /// </summary>
        /// <returns></returns>
        public virtual string GetSuccessRateText()
        {
            // Actions that never roll for success report 100 percent.
            return "100";
        }

        /// <summary>
        /// アクション実行時のメッセージを取得
        /// </summary>
        public virtual string GetExecutionMessage(Character user, List<Character> targets, bool success = true)
        {
            // One target gives a message that names it; zero or several targets name only the
            // user. The Japanese template and Name are used whatever the language setting.
            if (targets.Count == 1)
            {
                return $"{user.Name} は {targets[0].Name} に {Name} を使用した！";
            }
            else
            {
                return $"{user.Name} は {Name} を使用した！";
            }
        }

        /// <summary>
        /// アクションを実行する（抽象メソッド）
        /// </summary>
        /// <param name="user">実行キャラクター</param>
        /// <param name="targets">対象キャラクター</param>
        public abstract void Execute(Character user, List<Character> targets);
    }

    /// <summary>
    /// 通常攻撃アクション
    /// </summary>
    public class NormalAttackAction : BaseAction
    {
        /// <summary>
        /// Damage is a percentage of the user's effective power. For example, 150 means one and a
        /// half times power before defence.
        /// </summary>
        private readonly int _damagePercent;
        private readonly double _accuracy;

        public NormalAttackAction(string id, string name, int damagePercent, double accuracy, int mpCost = 0)
            : base(id, name, mpCost)
        {
            _damagePercent = damagePercent;
            _accuracy = Math.Max(0.0, Math.Min(1.0, accuracy)); // 0.0～1.0 の範囲に制限
        }

        public override string GetDescription()
        {
            return FormatActionDescription();
        }

        /// <summary>
        /// 成功率テキスト
        /// </summary>
        /// <returns></returns>
        public override string GetSuccessRateText()
        {
            // Returns the percentage without a sign, e.g. accuracy 0.75 gives "75".
            return $"{(_accuracy * 100)}";
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new NormalAttackAction(data.id, data.name, data.damagePercent, data.accuracy, data.mpCost);
        }

        public override void Execute(Character user, List<Character> targets)
        {
            // Needs at least one target; an empty list throws, and any targets after the first are
            // ignored.
            Character target = targets[0]; // 最初のターゲットを使用

            // The hit test uses a strict less-than, so an accuracy clamped to 0 never hits.
            if (ReplayableRandom.NextDouble() < _accuracy)
            {
                // Integer arithmetic: power 25 at 120% gives 25·120/100 = 30. Against defence 10
                // that leaves 20 damage. Defence of 30 or more yields 0 through the Max, never a
                // negative amount.
                int baseDamage = user.EffectivePower * _damagePercent / 100;
                int damage = Math.Max(0, baseDamage - target.EffectiveDefence);
                target.TakeDamage(damage);

                // エフェクト再生
                if (Id == "normal_attack" || Id == "absolute_hit_attack" || Id == "big_attack")
                {
                    UnityViewManager.PlaySlashEffect(target);
                }

                // SE再生: 与えたダメージ量によって異なる音を使用
                UnityViewManager.PlayHitSE(damage > user.EffectivePower);
                UnityViewManager.PlayAttackSE("arrow_hit");
            }
            else
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} の攻撃は外れた！", new object[] { user.Name }));

                // SE再生
                UnityViewManager.PlaySE("miss2");
            }
        }
    }

    /// <summary>
    /// 既定の通常攻撃アクション
    /// </summary>
    public class DefaultNormalAttackAction : BaseAction
    {
        /// <summary>
        /// Same fields, clamping and hit roll as NormalAttackAction.
        /// </summary>
        private readonly int _damagePercent;
        private readonly double _accuracy;

        public DefaultNormalAttackAction(string id, string name, int damagePercent, double accuracy, int mpCost = 0)
            : base(id, name, mpCost)
        {
            _damagePercent = damagePercent;
            _accuracy = Math.Max(0.0, Math.Min(1.0, accuracy)); // 0.0～1.0 の範囲に制限
        }

        public override string GetDescription()
        {
            return FormatActionDescription();
        }

        /// <summary>
        /// 成功率テキスト
        /// </summary>
        /// <returns></returns>
        public override string GetSuccessRateText()
        {
            return $"{(_accuracy * 100)}";
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new DefaultNormalAttackAction(data.id, data.name, data.damagePercent, data.accuracy, data.mpCost);
        }

        public override void Execute(Character user, List<Character> targets)
        {
            Character target = targets[0]; // 最初のターゲットを使用

            if (ReplayableRandom.NextDouble() < _accuracy)
            {
                // Multiplying before dividing gives the same integer as NormalAttackAction's
                // formula. For example, 120·25/100 = 30, then defence is subtracted and the result
                // is floored at 0.
                int damage = Math.Max(0, _damagePercent * user.EffectivePower / 100 - target.EffectiveDefence);
                target.TakeDamage(damage);

                // エフェクト再生
                if (Id == "normal_attack" || Id == "absolute_hit_attack" || Id == "big_attack")
                {
                    UnityViewManager.PlaySlashEffect(target);
                }

                // SE再生: 与えたダメージ量によって異なる音を使用
                UnityViewManager.PlayHitSE(damage > user.EffectivePower);
                UnityViewManager.PlayAttackSE("arrow_hit");
            }
            else
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} の攻撃は外れた！", new object[] { user.Name }));

                // SE再生
                UnityViewManager.PlaySE("miss2");
            }
        }
    }

    /// <summary>
    /// キャラの攻撃力依存だが相手の防御力を無視する攻撃アクション
    /// </summary>
    public class DefenseIgnoreSingleAttackAction : BaseAction
    {
        private readonly int _damagePercent;
        private readonly double _accuracy;

        public DefenseIgnoreSingleAttackAction(string id, string name, int damagePercent, double accuracy, int mpCost = 0)
            : base(id, name, mpCost)
        {
            _damagePercent = damagePercent;
            _accuracy = Math.Max(0.0, Math.Min(1.0, accuracy)); // 0.0～1.0 の範囲に制限
        }

        public override string GetDescription()
        {
            return FormatActionDescription();
        }

        /// <summary>
        /// 成功率テキスト
        /// </summary>
        /// <returns></returns>
        public override string GetSuccessRateText()
        {
            return $"{(_accuracy * 100)}";
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new DefenseIgnoreSingleAttackAction(data.id, data.name, data.damagePercent, data.accuracy, data.mpCost);
        }

        public override void Execute(Character user, List<Character> targets)
        {
            Character target = targets[0]; // 最初のターゲットを使用

            if (ReplayableRandom.NextDouble() < _accuracy)
            {
                // Defence is not subtracted, and a hit always deals at least 1. For example, power
                // 3 at 20% gives 60/100 = 0, raised to 1.
                int damage = Math.Max(1, user.EffectivePower * _damagePercent / 100);
                target.TakeDamage(damage);

                // エフェクト再生
                if (Id == "normal_attack" || Id == "absolute_hit_attack" || Id == "big_attack")
                {
                    UnityViewManager.PlaySlashEffect(target);
                }

                // SE再生: 与えたダメージ量によって異なる音を使用
                UnityViewManager.PlayHitSE(damage > user.EffectivePower);
                UnityViewManager.PlayAttackSE("arrow_hit");
            }
            else
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} の攻撃は外れた！", new object[] { user.Name }));

                // SE再生
                UnityViewManager.PlaySE("miss2");
            }
        }
    }


    /// <summary>
    /// 柔軟な回復アクション（性格によるターゲット指定で使用）
    /// </summary>
    public class FlexibleHealAction : BaseAction
    {
        /// <summary>
        /// One heal amount applies to each living target, whether there is one target or many.
        /// </summary>
        private readonly int _healAmount;
        private readonly double _successRate;

        public FlexibleHealAction(string id, string name, int healAmount, double successRate, int mpCost, TargetType targetType)
            : base(id, name, mpCost)
        {
            _healAmount = healAmount;
            _successRate = Math.Max(0.0, Math.Min(1.0, successRate)); // 0.0～1.0 の範囲に制限
            // This value picks the branch in Execute; any value other than Single takes the
            // all-targets path.
            TargetType = targetType; // コンストラクタで指定されたターゲットタイプを使用
        }

        public override string GetDescription()
        {
            return FormatActionDescription();
        }

        /// <summary>
        /// 成功率テキスト
        /// </summary>
        /// <returns></returns>
        public override string GetSuccessRateText()
        {
            return $"{(_successRate * 100)}";
        }

        public override void Execute(Character user, List<Character> targets)
        {
            if (TargetType == TargetType.Single)
            {
                // 単体の場合は最初のターゲットのみを処理
                Character target = targets[0];

                // The alive check comes before the roll, so no random number is drawn for a dead
                // target. The MP is already spent.
                if (!target.IsAlive)
                {
                    BattleMessage.Add( LocalizationDictionary.Get("{0} は既に倒れているため、回復できない！", new object[] { target.Name }));
                    return;
                }

                if (ReplayableRandom.NextDouble() < _successRate)
                {
                    // Only in the single-target branch do the heal sound and the per-target
                    // messages use Name; the group branch below uses LocalizedName.
                    target.Cure(_healAmount);
                    // 回復成功エフェクト再生
                    UnityViewManager.PlayHealEffect(target);

                    // SE再生
                    UnityViewManager.PlayHealSE();
                }
                else
                {
                    BattleMessage.Add(LocalizationDictionary.Get("{0} の {1} は失敗した！", new object[] { user.Name, Name }));

                    // SE再生
                    UnityViewManager.PlaySE("miss2");
                }
            }
            else
            {
                // 全体回復の場合、先に使用メッセージを表示
                BattleMessage.Add(LocalizationDictionary.Get("{0} は {1} を使用した！", new object[] { user.Name, LocalizedName }));

                // One roll decides the whole group, so either every living target is healed or
                // none is. Dead targets are skipped without a message.
                if (ReplayableRandom.NextDouble() < _successRate)
                {
                    foreach (var target in targets)
                    {
                        if (target.IsAlive)
                        {
                            target.Cure(_healAmount);
                            // 回復成功エフェクト再生
                            UnityViewManager.PlayHealEffect(target);
                        }
                    }
                }
                else
                {
                    BattleMessage.Add(LocalizationDictionary.Get("{0} の {1} は失敗した！", new object[] { user.Name, LocalizedName }));

                    // SE再生
                    UnityViewManager.PlaySE("miss2");
                }
            }
        }
    }

    /// <summary>
    /// 回復アクション
    /// </summary>
    public class HealAction : FlexibleHealAction
    {
        /// <summary>
        /// Always single-target. Defaults are a 100% success rate and an MP cost of 3.
        /// </summary>
        public HealAction(string id, string name, int healAmount, double successRate = 1.0, int mpCost = 3)
            : base(id, name, healAmount, successRate, mpCost, TargetType.Single)
        {
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            // The CSV accuracy column serves as the success rate, and healAmount as the amount
            // healed.
            return new HealAction(data.id, data.name, data.healAmount, data.accuracy, data.mpCost);
        }
    }

    /// <summary>
    /// バフ効果を付与するアクション
    /// </summary>
    public class BuffAction : StatusEffectAction
    {
        /// <summary>
        /// Buff and debuff differ only in the columns they read and the StatusEffectType passed on.
        /// </summary>
        public BuffAction(string id, string name, int powerBuff, int defenceBuff, int duration, double successRate = 1.0, int mpCost = 4)
            : base(id, name, powerBuff, defenceBuff, duration, StatusEffectType.Buff, successRate, mpCost)
        {
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new BuffAction(data.id, data.name, data.buffPower, data.buffDefence, data.buffDuration, data.accuracy, data.mpCost);
        }
    }

    /// <summary>
    /// デバフ効果を付与するアクション
    /// </summary>
    public class DebuffAction : StatusEffectAction
    {
        /// <summary>
        /// Defaults are an 80% success rate and an MP cost of 5, used only when callers omit them;
        /// CreateFromData always passes CSV values.
        /// </summary>
        public DebuffAction(string id, string name, int powerDebuff, int defenceDebuff, int duration, double successRate = 0.8, int mpCost = 5)
            : base(id, name, powerDebuff, defenceDebuff, duration, StatusEffectType.Debuff, successRate, mpCost)
        {
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new DebuffAction(data.id, data.name, data.debuffPower, data.debuffDefence, data.debuffDuration, data.accuracy, data.mpCost);
        }
    }

    /// <summary>
    /// 蘇生アクション
    /// </summary>
    public class ReviveAction : BaseAction
    {
        private readonly int _reviveHp;
        private readonly double _successRate;

        public ReviveAction(string id, string name, int reviveHp, double successRate = 0.7, int mpCost = 8)
            : base(id, name, mpCost)
        {
            // Revive HP is at least 1, so a successful revive never leaves the target at 0 HP.
            _reviveHp = Math.Max(1, reviveHp);
            _successRate = Math.Max(0.0, Math.Min(1.0, successRate));
        }

        public override string GetDescription()
        {
            return FormatActionDescription();
        }

        /// <summary>
        /// 成功率テキスト
        /// </summary>
        /// <returns></returns>
        public override string GetSuccessRateText()
        {
            return $"{(_successRate * 100)}";
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            // The healAmount column is reused as the HP restored on revive.
            return new ReviveAction(data.id, data.name, data.healAmount, data.accuracy, data.mpCost);
        }

        public override void Execute(Character user, List<Character> targets)
        {
            Character target = targets[0];

            // A living target is refused before the roll, so no random number is drawn and the MP
            // is still spent.
            if (target.IsAlive)
            {
                BattleMessage.Add( LocalizationDictionary.Get("{0} は既に生きているため、蘇生できない！", new object[] { target.Name }));
                return;
            }

            if (ReplayableRandom.NextDouble() < _successRate)
            {
                target.Revive(_reviveHp);

                // 蘇生成功エフェクト再生
                UnityViewManager.PlayOtherEffect(target);

                // SE再生
                UnityViewManager.PlaySE("button_press39");
            }
            else
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} の {1} は失敗した！", new object[] { user.Name, Name }));

                // SE再生
                UnityViewManager.PlaySE("miss2");
            }
        }
    }

    /// <summary>
    /// 即死アクション
    /// </summary>
    public class InstantDeathAction : BaseAction
    {
        /// <summary>
        /// The only tunable value; damage and defence play no part.
        /// </summary>
        private readonly double _successRate;

        public InstantDeathAction(string id, string name, double successRate, int mpCost)
            : base(id, name, mpCost)
        {
            _successRate = Math.Max(0.0, Math.Min(1.0, successRate)); // 0.0～1.0 の範囲に制限
            // Always single target, whatever the card's targetType column says.
            TargetType = TargetType.Single; // 即死は常に単体
        }

        public override string GetDescription()
        {
            return FormatActionDescription();
        }

        /// <summary>
        /// 成功率テキスト
        /// </summary>
        /// <returns></returns>
        public override string GetSuccessRateText()
        {
            return $"{_successRate * 100}";
        }

        public static BaseAction CreateFromData(ActionCardData data)
        {
            return new InstantDeathAction(data.id, data.name, data.accuracy, data.mpCost);
        }

        public override void Execute(Character user, List<Character> targets)
        {
            Character target = targets[0]; // 最初のターゲットを使用

            // Unlike revive and heal, the roll comes before the alive check, so a random number is
            // drawn even when the target is already down.
            if (ReplayableRandom.NextDouble() < _successRate)
            {
                if (target.IsAlive)
                {
                    // HP is set to 0 directly, bypassing TakeDamage and defence.
                    target.SetHp(0); // HPを0に設定して死亡させる
                    BattleMessage.Add(LocalizationDictionary.Get("{0} は即死した！", new object[] { target.Name }));

                    // 即死エフェクト再生
                    UnityViewManager.PlayOtherEffect(target);

                    // SE再生
                    UnityViewManager.PlaySE("gravity_magic2");
                }
                else
                {
                    BattleMessage.Add( LocalizationDictionary.Get("{0} は既に倒れている。", new object[] { target.Name }));
                }
            }
            else
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} の {1} は失敗した！", new object[] { user.Name, LocalizedName }));

                // SE再生
                UnityViewManager.PlaySE("miss2");
            }
        }
    }
}
