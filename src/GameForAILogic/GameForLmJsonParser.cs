/*
 * Pulls a JSON object out of free-form text that may surround it with other words, and
 * deserializes it into a strategy string plus an array of per-character actions, each naming a
 * character, an action and a target by id.
 */
using GameLogic;
using Newtonsoft.Json;
using UnityEngine;

namespace GameForAILogic
{
    public static class GameForLmJsonParser
    {
        /// <summary>
        /// 渡された文字列からJSON部分を抽出して返します。
        /// </summary>
        /// <param name="input">ゲーム入力</param>
        /// <returns>ゲームデータ</returns>
        public static JsonData Parse(string input)
        {
            // Takes the span from the first '{' to the last '}'. For the text abc {"actions":[]}
            // xyz, only {"actions":[]} is deserialized. With no such span, an error is logged and
            // null is returned. The input must not be null, since IndexOf is called on it.
            var firstBraceIndex = input.IndexOf('{');
            var lastBraceIndex = input.LastIndexOf('}');

            if (firstBraceIndex != -1 && lastBraceIndex != -1 && firstBraceIndex < lastBraceIndex)
            {
                var text = input.Substring(firstBraceIndex, lastBraceIndex - firstBraceIndex + 1);

                // JsonDataにデシリアライズして返す
                return JsonConvert.DeserializeObject<JsonData>(text);
            }

            CustomLogger.LogError("JSONがへんだょ");
            return default;
        }
    }

    public class ActionData
    {
        public string character_id { get; set; }
        public string action_id { get; set; }
        public string target_id { get; set; }
    }

    public class JsonData
    {
        public string strategy { get; set; }
        public ActionData[] actions { get; set; }
    }
}
