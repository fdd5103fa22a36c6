/*
 * Translates the game's Japanese format strings into English when English is the current language.
 * The Japanese text itself is the lookup key, so callers keep passing Japanese and need no
 * separate identifiers. Get picks the format, then fills the placeholders with string.Format. A
 * translation may reorder placeholders: "{0} が {1} に{2}！" becomes "{0} uses {2} on {1}!", so the
 * same argument order works for both languages.
 */
using System.Collections.Generic;

namespace LLMBattle.Localization
{
    /// <summary>
    /// 日本語の書式文字列をキーに、現在の言語の文を返す
    /// </summary>
    public static class LocalizationDictionary
    {
        /// <summary>
        /// Keys must match the caller's string exactly, including leading spaces and full-width
        /// punctuation; "{0} に {1} のダメージ！" and "{0} に {1} ダメージ！" are separate entries. A key added
        /// twice makes the initializer throw when the class is first used, which breaks every
        /// lookup. Some entries map a string to itself, such as "Game simulation finished.".
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "   HP +{0}, MP +{1}, 攻撃力 +{2}, 防御力 +{3}", "   HP +{0}, MP +{1}, Attack +{2}, Defense +{3}" },
            { "   戦略: {0}", "   Strategy: {0}" },
            { "Game simulation finished.", "Game simulation finished." },
            { "{0} が {1} に{2}！", "{0} uses {2} on {1}!" },
            { "{0} が {1} 回復！", "{0} recovered {1}!" },
            { "{0} がレベルアップ！", "{0} leveled up!" },
            { "{0} が倒れた...", "{0} fell..." },
            { "{0} が復活した！", "{0} came back to life!" },
            { "{0} が思考中...", "{0} is thinking..." },
            { "{0} が蘇生した！ HP: {1}", "{0} was revived! HP: {1}" },
            { "{0} に {1} のダメージ！", "{0} took {1} damage!" },
            { "{0} に {1} ダメージ！", "{0} took {1} damage!" },
            { "{0} にはちゃんとした指示がこなかった", "{0} did not get a proper order" },
            { "{0} の {1} は失敗した！", "{0}'s {1} failed!" },
            { "{0} のHPが1になった！", "{0}'s HP dropped to 1!" },
            { "{0} のHPは既に1以下だった。", "{0}'s HP was already 1 or less." },
            { "{0} の{1}が上がった！", "{0}'s {1} went up!" },
            { "{0} のアクションカード:", "{0}'s action cards:" },
            { "{0} の対象は既に倒れていた", "{0}'s target had already fallen" },
            { "{0} の思考完了", "{0} finished thinking" },
            { "{0} の攻撃は外れた！", "{0}'s attack missed!" },
            { "{0} の攻撃力が {1} {2}された！（{3}ターン）", "{0}'s attack was {2} by {1}! ({3} turns)" },
            { "{0} の攻撃力バフ/デバフが切れた。", "{0}'s attack buff/debuff wore off." },
            { "{0} の行動が無効だった", "{0}'s action was invalid" },
            { "{0} の防御力が {1} {2}された！（{3}ターン）", "{0}'s defense was {2} by {1}! ({3} turns)" },
            { "{0} の防御力バフ/デバフが切れた。", "{0}'s defense buff/debuff wore off." },
            { "{0} は {1} を使用した！", "{0} used {1}!" },
            { "{0} はHPを {1} 回復した。現在HP: {2}", "{0} recovered {1} HP. Current HP: {2}" },
            { "{0} はMP {1} を回復した。現在MP: {2}", "{0} recovered {1} MP. Current MP: {2}" },
            { "{0} はMP {1} を消費した。残りMP: {2}", "{0} spent {1} MP. Remaining MP: {2}" },
            { "{0} はMPが足りないため {1} を使用できない！", "{0} does not have enough MP to use {1}!" },
            { "{0} は倒れた！", "{0} fell!" },
            { "{0} は即死した！", "{0} was killed instantly!" },
            { "{0} は既にこのターンで行動しています。", "{0} has already acted this turn." },
            { "{0} は既に倒されています。", "{0} has already been defeated." },
            { "{0} は既に倒れている。", "{0} has already fallen." },
            { "{0} は既に倒れているため、{1}をかけられない！", "{0} has already fallen, so {1} cannot be applied!" },
            { "{0} は既に倒れているため、回復できない！", "{0} has already fallen and cannot be healed!" },
            { "{0} は既に生きているため、蘇生できない！", "{0} is still alive and cannot be revived!" },
            { "{0} は行動できません。", "{0} cannot act." },
            { "{0} を倒した！", "{0} was defeated!" },
            { "{0} 勝利！", "{0} wins!" },
            { "ゲームは引き分け、または予期せぬ形で終了しました。", "The game ended in a draw or unexpectedly." },
            { "ターン {0} {1}のターン", "Turn {0}: {1}'s turn" },
            { "再現モード: {0} ({1}/{2})", "Replay mode: {0} ({1}/{2})" },
            { "勝利プレイヤー: 「{0}」", "Winning player: \"{0}\"" },
            { "勝者: {0}", "Winner: {0}" },
            { "対象となる味方がいません。", "There are no allies to target." },
            { "引き分け、または予期せぬ終了です。", "Draw, or an unexpected end." },
            { "弱体化", "weakened" },
            { "強力な呪いが戦場を覆った！", "A powerful curse covered the battlefield!" },
            { "強化", "boosted" },
            { "後攻ボーナス: {0} がレベル2でスタート！", "Second-player bonus: {0} starts at level 2!" },
            { "思考中... {0}秒", "Thinking... {0}s" },
            { "思考完了", "Thinking completed" },
            { "思考完了: {0}秒", "Thinking completed: {0}s" },
            { "戦闘終了！", "Battle over!" },
            { "戦闘開始！", "Battle start!" },
            { "指定されたアクション ID '{0}' が見つかりません。", "Action ID '{0}' was not found." },
            { "指定されたキャラクター ID '{0}' が見つかりません。", "Character ID '{0}' was not found." },
            { "指定されたターゲット ID '{0}' が見つかりません。", "Target ID '{0}' was not found." },
            { "攻撃力", "Attack" },
            { "攻撃可能な敵がいません。", "There are no enemies to attack." },
            { "通常モード", "Normal mode" },
            { "防御力", "Defense" },
            { "😵 {0} にはちゃんとした指示がこなかった", "😵 {0} did not get a proper order" },
        };

        /// <summary>
        /// 英語が選ばれていれば英訳を、そうでなければ（または英訳がなければ）キーそのものを書式化して返す
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            // The key doubles as the Japanese format. Any literal brace in a key must therefore be
            // written as {{ or }}, or string.Format throws.
            string format = key;
            // Japanese mode, and any key with no entry, falls through to the Japanese text. In
            // English mode, an untranslated message still appears, only in Japanese.
            if (GameSettings.CurrentLanguage == Language.English && English.TryGetValue(key, out var english))
            {
                format = english;
            }
            // For example, Get("{0} が {1} 回復！", "Hero", 30) gives "Hero recovered 30!" in English
            // and "Hero が 30 回復！" otherwise. Passing fewer arguments than the highest placeholder
            // needs makes string.Format throw a FormatException.
            return string.Format(format, args);
        }
    }
}
