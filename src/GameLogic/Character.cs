/*
 * Holds one combatant's battle state and applies every change to it: damage, healing, MP use and
 * restore, level-ups, timed stat buffs and revival, clamping values to their ranges as it goes.
 * Each mutator writes its own log line through BattleMessage and forwards the matching visual cue
 * to UnityViewManager, so callers only need to call the method. Buffs accumulate apart from base
 * Power and Defence and are read through the Effective properties. UpdateBuffTurns must be called
 * once per turn for timed buffs to expire. Two status strings are built, one for the AI prompt and
 * one for display.
 */
using System;
using System.Linq;
using UnityEngine;
using GameForAILogic.GameLogic;
using Localization = LLMBattle.Localization;

namespace GameLogic
{
    public class Character
    {
        // 読み取り専用プロパティ
        public string Id { get; }
        public string Name { get; }
        public int Hp { get; private set; }
        public int MaxHp { get; private set; }
        public int Mp { get; private set; }
        public int MaxMp { get; private set; }
        public int Power { get; private set; }
        public int Defence { get; private set; }
        public int Level { get; private set; }

        // Unity UIとの連携（Unity環境でのみ使用）
        // プレハブはUnity空間に配置するためのゲームオブジェクトのテンプレート
        // このクラスではプレハブの参照のみを保持し、インスタンス化はBattleManagerで行う
        public GameObject Prefab { get; set; } = null;
        
        // インスタンス化されたキャラクターのゲームオブジェクト参照を保持
        public GameObject InstantiatedObject { get; set; } = null;
        
        public CharaUI CharaUI { get; set; } = null;

        // 生存状態
        public bool IsAlive => Hp > 0;

        #region バフ/デバフ
        
        /// <summary>現在の攻撃力バフ量</summary>
        public int PowerBuff { get; private set; }
        
        /// <summary>現在の防御力バフ量</summary>
        public int DefenceBuff { get; private set; }
        
        /// <summary>攻撃力バフの持続ターン数 (0=なし, -1=永続)</summary>
        public int PowerBuffTurns { get; private set; }
        
        /// <summary>防御力バフの持続ターン数 (0=なし, -1=永続)</summary>
        public int DefenceBuffTurns { get; private set; }
        
        /// <summary>実効攻撃力 (Power + PowerBuff)</summary>
        public int EffectivePower => Math.Max(1, Power + PowerBuff);
        
        /// <summary>実効防御力 (Defence + DefenceBuff)</summary>
        public int EffectiveDefence => Math.Max(0, Defence + DefenceBuff);
        
        #endregion

        /// <summary>
        /// Starts at level 1 with HP and MP full. Buffs start at zero, so the Effective values
        /// equal the base stats until a buff is applied.
        /// </summary>
        public Character(string id, string name, int maxHp, int maxMp, int power, int defence, GameObject prefab = null)
        {
            Id = id;
            Name = name;
            MaxHp = maxHp;
            Hp = MaxHp;        // 初期HPは最大HP
            MaxMp = maxMp;
            Mp = MaxMp;        // 初期MPは最大MP
            Power = power;
            Defence = defence;
            Level = 1;         // 初期レベルは1
            Prefab = prefab;
        }

        public void TakeDamage(int damage)
        {
            // Negative damage is treated as zero, so this method can never heal.
            if (damage < 0)
                damage = 0;

            // Unity Mode: 被ダメージ適用前の状態を記録
            bool wasAlive = IsAlive;

            Hp -= damage;
            // HP floors at 0, so 5 HP taking 8 damage ends at 0, not -3.
            if (Hp < 0)
                Hp = 0;
            
            // ダメージポップアップ表示
            if (damage > 0)
            {
                UnityViewManager.ShowDamagePopup(this, damage);
            }

            // Unity Mode: Viewの更新処理
            if (wasAlive && !IsAlive)
            {
                // Only the hit that crosses from alive to 0 HP reaches here, because wasAlive was
                // read before the subtraction. Later hits on a dead character still show the popup
                // but play no animation.
                UnityViewManager.PlayDeathAnimation(this);
            }
            else if (IsAlive && damage > 0)
            {
                UnityViewManager.PlayHitAnimation(this);
            }
        }

        public void Cure(int amount)
        {
            // A defeated character cannot be healed here; Revive is the way back.
            if (!IsAlive) return;
            // Healing is capped at the missing HP. At 18/20 HP, healing by 5 gains 2, and the log
            // and popup both report 2, not 5.
            int healAmount = Math.Min(amount, MaxHp - Hp);
            Hp += healAmount;

            if (Hp > MaxHp)
                Hp = MaxHp;
                
            // Logged even when the gain is 0 at full HP; the popup below appears only for a
            // positive gain.
            BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} はHPを {1} 回復した。現在HP: {2}", Name, healAmount, Hp));
            
            // HP回復ポップアップ表示
            if (healAmount > 0)
            {
                UnityViewManager.ShowHealPopup(this, healAmount);
            }
        }

        /// <summary>アクション使用可否 (MP判定)</summary>
        public bool CanUseAction(int mpCost)
        {
            // A defeated character can never act, whatever its MP.
            return IsAlive && Mp >= mpCost;
        }

        /// <summary>MPを消費する（不足する場合は0で止める）</summary>
        public void ConsumeMp(int mpCost)
        {
            // A cost larger than current MP empties MP to 0 rather than failing, so callers check
            // CanUseAction first when a shortfall must block the action.
            Mp = Math.Max(0, Mp - mpCost); // MPがマイナスにならないように
            // Zero-cost actions produce no log line or popup.
            if (mpCost > 0)
            {
                BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} はMP {1} を消費した。残りMP: {2}", Name, mpCost, Mp));
                UnityViewManager.ShowMpConsumePopup(this, mpCost);
            }
        }

        /// <summary>MP回復</summary>
        public void RestoreMp(int amount)
        {
            // Capped at the missing MP, so 8/10 MP restored by 5 gains 2. Unlike Cure, there is no
            // alive check and no popup.
            int restoreAmount = Math.Min(amount, MaxMp - Mp);
            Mp += restoreAmount;
            BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} はMP {1} を回復した。現在MP: {2}", Name, restoreAmount, Mp));
        }

        /// <summary>レベルを+1し、最大HPとMP、攻撃力、防御力を上昇させる</summary>
        public void LevelUp()
        {
            // Defeated characters do not level.
            if (!IsAlive) return;
            Level++;
            const int LevelUpHp = 5;
            const int LevelUpPower = 2;
            const int LevelUpMp = 3;
            const int LevelUpDefence = 1;
            // Current HP and MP rise by the same amounts as their maxima below, so they stay
            // within range: 12/20 HP becomes 17/25.
            MaxHp += LevelUpHp;
            MaxMp += LevelUpMp;
            Power += LevelUpPower; // 攻撃力は固定バフ
            Defence += LevelUpDefence;

            // 回復込みで強化
            Hp += LevelUpHp;
            Mp += LevelUpMp;

            // Unity ViewにLevel UP表示を委譲
            UnityViewManager.ShowLevelUpPopups(this, LevelUpHp, LevelUpMp, LevelUpPower, LevelUpDefence);
            UnityViewManager.PlayLevelUpSE();
        }

        #region バフ/デバフ メソッド
        
        /// <summary>攻撃力バフを適用 (ターン経過で解除)</summary>
        /// <param name="buffAmount">バフ量 (正=強化, 負=弱体)</param>
        /// <param name="turns">持続ターン数</param>
        public void ApplyPowerBuff(int buffAmount, int turns)
        {
            // Repeated buffs stack in amount while the duration takes the longer of old and new:
            // +3 for 2 turns then +2 for 4 gives +5 for 4 turns.
            PowerBuff += buffAmount;
            PowerBuffTurns = Math.Max(PowerBuffTurns, turns);
            
            string buffType = buffAmount > 0 ? Localization.LocalizationDictionary.Get("強化") : Localization.LocalizationDictionary.Get("弱体化");
            BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} の攻撃力が {1} {2}された！（{3}ターン）", Name, Math.Abs(buffAmount), buffType, turns));
            
            // 新形式ビルド用ビジュアルエフェクト呼び出し
            if (buffAmount > 0)
            {
                UnityViewManager.PlayBuffAnimation(this, true);
            }
            else
            {
                UnityViewManager.PlayDebuffAnimation(this);
            }
        }
        
        /// <summary>防御力バフを適用 (ターン経過で解除)</summary>
        /// <param name="buffAmount">バフ量 (正=強化, 負=弱体)</param>
        /// <param name="turns">持続ターン数</param>
        public void ApplyDefenceBuff(int buffAmount, int turns)
        {
            // Same stacking rule as ApplyPowerBuff: amounts add and the longer duration wins.
            DefenceBuff += buffAmount;
            DefenceBuffTurns = Math.Max(DefenceBuffTurns, turns);
            
            string buffType = buffAmount > 0 ? Localization.LocalizationDictionary.Get("強化") : Localization.LocalizationDictionary.Get("弱体化");
            BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} の防御力が {1} {2}された！（{3}ターン）", Name, Math.Abs(buffAmount), buffType, turns));
            
            // 新形式ビルド用ビジュアルエフェクト呼び出し
            if (buffAmount > 0)
            {
                UnityViewManager.PlayBuffAnimation(this, false);
            }
            else
            {
                UnityViewManager.PlayDebuffAnimation(this);
            }
        }
        
        /// <summary>バフのターンを経過させる</summary>
        public void UpdateBuffTurns()
        {
            // Only positive counts tick down, so a count of -1 never reaches 0 and that buff is
            // never cleared here. When a count hits 0, the whole accumulated buff is reset, not
            // just the last one applied.
            if (PowerBuffTurns > 0)
            {
                PowerBuffTurns--;
                if (PowerBuffTurns == 0)
                {
                    BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} の攻撃力バフ/デバフが切れた。", Name));
                    PowerBuff = 0;
                }
            }
            // Defence is ticked independently of Power, so both can expire on the same call.
            if (DefenceBuffTurns > 0)
            {
                DefenceBuffTurns--;
                if (DefenceBuffTurns == 0)
                {
                    BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} の防御力バフ/デバフが切れた。", Name));
                    DefenceBuff = 0;
                }
            }
        }
        #endregion

        #region アニメーション制御

        /// <summary>死亡状態を復活させる（リバイブ用）</summary>
        public void Revive(int reviveHp)
        {
            // Has no effect on a living character.
            if (IsAlive) return;
            // Revived HP is capped at MaxHp; buffs and MP are left as they were.
            Hp = Math.Min(reviveHp, MaxHp);

            // ログ記録
            BattleMessage.Add(Localization.LocalizationDictionary.Get("{0} が蘇生した！ HP: {1}", Name, Hp));

            // Unity Mode: 待機アニメーションに戻す
            UnityViewManager.ResetToIdleAnimation(this);
        }

        /// <summary>
        /// 外部インターフェース連携用: HPを直接設定
        /// TakeDamageが被ダメージ計算を伴うため、直接的なHP設定が必要な場合に使用
        /// </summary>
        public void SetHp(int newHp)
        {
            // Clamps to 0..MaxHp. Unlike TakeDamage it shows no popup or hit animation, and
            // raising HP from 0 does not reset the idle animation as Revive does.
            if (newHp < 0) newHp = 0;
            if (newHp > MaxHp) newHp = MaxHp;

            bool wasAlive = IsAlive;
            Hp = newHp;

            // Unity Mode: Viewの更新処理
            if (wasAlive && !IsAlive)
            {
                UnityViewManager.PlayDeathAnimation(this);
            }
        }

        /// <summary>
        /// 汎用アクションアニメーション再生
        /// </summary>
        /// <param name="isAttackAction">攻撃系アクションの場合true</param>
        public void PlayActionAnimation(bool isAttackAction = true)
        {
            UnityViewManager.PlayActionAnimation(this, isAttackAction);
        }

        /// <summary>移動→攻撃演出を再生</summary>
        /// <param name="target">攻撃対象</param>
        /// <param name="actionName">アクション名</param>
        /// <param name="isAttackAction">攻撃系アクションならtrue</param>
        public void PlayMoveAttackAnimation(Character target, string actionName, bool isAttackAction = true)
        {   
            UnityViewManager.PlayMoveAttackAnimation(this, target, actionName, isAttackAction);
        }

        /// <summary>行動不能時のアニメーション再生</summary>
        public void PlayNoActionAnimation()
        {
            // The parameterless overload reports NoActionReason.NoInstructions.
            UnityViewManager.PlayNoActionAnimation(this, NoActionReason.NoInstructions);
        }
        
        /// <summary>行動不能時のアニメーション再生（理由指定版）</summary>
        public void PlayNoActionAnimation(NoActionReason reason)
        {
            UnityViewManager.PlayNoActionAnimation(this, reason);
        }

        #endregion

        /// <summary>
        /// Shows base Power and Defence, not the buffed Effective values. English labels are used
        /// only when the language is English; every other language gets the Japanese labels.
        /// </summary>
        public string GetStatusForAI()
        {
            string statusString;
            if (GameSettings.CurrentLanguage == Language.English)
            {
                statusString = $"{Name} Id:{Id} (Lv.{Level}) HP:{Hp}/{MaxHp} MP:{Mp} Attack:{Power} Defense:{Defence}";
                if (!IsAlive)
                {
                    statusString += " (Incapacitated)";
                }
            }
            else
            {
                statusString =
                    $"{Name} Id:{Id} (Lv.{Level}) HP:{Hp}/{MaxHp} MP:{Mp} 攻撃力:{Power} 防御力:{Defence}";
                if (!IsAlive)
                {
                    statusString += " (行動不能)";
                }
            }

            return statusString;
        }

        public string GetStatus()
        {
            string buffStr = "";
            // The bracketed effective values appear only while some buff is non-zero, and the
            // labels here are Japanese whatever the language.
            if (PowerBuff != 0 || DefenceBuff != 0)
            {
                buffStr = $" [攻撃:{EffectivePower} 防御:{EffectiveDefence}]";
            }
            return $"{Name} Id:{Id} (Lv.{Level}) HP:{Hp}/{MaxHp} MP:{Mp} 攻撃力:{Power} 防御力:{Defence}{buffStr}";
        }
    }
}
