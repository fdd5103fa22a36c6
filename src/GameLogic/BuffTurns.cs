/*
 * Holds one holder's remaining turn counts and accumulated amounts for attack and defense buffs
 * and debuffs as eight independent integers; nothing here counts turns down or links a count to
 * its amount.
 */
namespace GameLogic {
    /// <summary>
    /// 　バフ・デバフの残りターン数を保持するクラス
    /// </summary>
    public class BuffTurns
    {
        /// <summary>攻撃バフの残りターン数</summary>
        public int AttackBuffTurns { get; set; }

        /// <summary>防御バフの残りターン数</summary>
        public int DefenseBuffTurns { get; set; }

        /// <summary>攻撃デバフの残りターン数</summary>
        public int AttackDebuffTurns { get; set; }

        /// <summary>防御デバフの残りターン数</summary>
        public int DefenseDebuffTurns { get; set; }

        /// <summary>攻撃バフの累積値</summary>
        public int AttackBuff { get; set; }
        /// <summary>防御バフの累積値</summary>
        public int DefenseBuff { get; set; }
        /// <summary>攻撃デバフの累積値</summary>
        public int AttackDebuff { get; set; }
        /// <summary>防御デバフの累積値</summary>
        public int DefenseDebuff { get; set; }

        /// <summary>
        /// Leaves all eight values at zero, meaning no active buff or debuff.
        /// </summary>
        public BuffTurns()
        {
        }
    }
}
