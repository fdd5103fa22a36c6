/*
 * Groups a name, an AI model and a character list, and builds two status texts, one for the AI and
 * one for display, by joining each character's own status with CRLF.
 */
using System.Collections.Generic;
using System.Linq;

using GameLogic.AI;

namespace GameLogic
{
    public class Player
    {
        /// <summary>プレイヤー名</summary>
        public string Name { get; set; }

        /// <summary>プレイヤーに属するキャラクター</summary>
        public List<Character> Characters { get; set; }

        /// <summary>プレイヤーが使用するAIモデル</summary>
        public AIModel AIModel { get; set; }

        /// <summary>
        /// Starts with an empty list, so both status methods return an empty string until
        /// characters are added.
        /// </summary>
        public Player(string name, AIModel aiModel)
        {
            Name = name;
            AIModel = aiModel;
            Characters = new List<Character>();
        }

        /// <summary>
        /// Stores the given list itself rather than a copy, so the caller's later changes show
        /// here; a null list makes both status methods throw at Select.
        /// </summary>
        public Player(string name, AIModel aiModel, List<Character> characters)
        {
            Name = name;
            AIModel = aiModel;
            Characters = characters;
        }

        /// <summary>
        /// AIが読み取りやすい形式でプレイヤー状態を取得
        /// （各キャラクターの AI用ステータスを改行で連結）
        /// </summary>
        public string GetStatusForAI()
        {
            return string.Join("\r\n", Characters.Select(c => c.GetStatusForAI()));
        }

        /// <summary>
        /// プレイヤー状態の全体を文字列表示
        /// （各キャラクターのステータスを改行で連結）
        /// </summary>
        public string GetStatus()
        {
            return string.Join("\r\n", Characters.Select(c => c.GetStatus()));
        }
    }
}
