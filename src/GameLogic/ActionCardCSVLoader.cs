/*
 * Loads action card data from the Resources CSV "ActionCards". When the language is English it
 * overlays names and descriptions from "ActionCards_EN", then caches every card by id for the
 * lookups BaseAction makes. Rows are split on every comma, so no field may contain a comma.
 * CreateActionFromData turns a card into an action object by finding the class named in its
 * actionType column and calling its static CreateFromData. FormatDescription fills numeric
 * placeholders in a description.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using GameForAILogic.GameLogic;
using LLMBattle.Localization;

namespace GameLogic
{
    /// <summary>
    /// アクションカードのマスターデータクラス
    /// </summary>
    [Serializable]
    public class ActionCardData
    {
        public string id;
        public string name;
        public string description;
        public int mpCost;
        public int damagePercent;
        public int healAmount;
        public int buffPower;
        public int buffDefence;
        public int buffDuration;
        public int debuffPower;
        public int debuffDefence;
        public int debuffDuration;
        public double accuracy;
        /// <summary>
        /// The CSV stores iconPath in column 14 and targetType in column 15, not in the order these
        /// fields are declared.
        /// </summary>
        public string actionType;
        public string targetType;
        public string iconPath;

        /// <summary>
        /// CSVから読み込んだデータをコンソール出力用に文字列化
        /// </summary>
        public override string ToString()
        {
            return $"ActionCardData: {id} - {name} (MP: {mpCost}, Type: {actionType})";
        }
    }

    /// <summary>
    /// CSVファイル .csv からアクションカードデータを読み込むクラス
    /// </summary>
    public static class ActionCardCSVLoader
    {
        /// <summary>
        /// ActionCards.csv
        /// </summary>
        private static Dictionary<string, ActionCardData> _actionCardDataMap = new Dictionary<string, ActionCardData>();

        /// <summary>
        /// アクションカードデータを読み込む
        /// </summary>
        public static List<ActionCardData> LoadActionCards()
        {
            // The list is replaced by the master data below. The map is cleared first, so a reload
            // with a missing file leaves no stale cards.
            List<ActionCardData> actionCards = new List<ActionCardData>();

            // マップをクリア
            _actionCardDataMap.Clear();

            // 1. マスターデータを読み込み
            actionCards = LoadMasterActionCards();

            // 2. 言語設定に応じてローカライズデータを適用
            if (GameSettings.CurrentLanguage != Language.Japanese)
            {
                // Localization runs before the map is filled, so later lookups return the
                // translated text. Only English has a file; any other non-Japanese language keeps
                // the master text.
                ApplyLocalization(actionCards);
            }

            // 3. 読み込んだデータをマップに登録
            foreach (var card in actionCards)
            {
                // A later row with the same id replaces the earlier one in the map, but both stay
                // in the returned list.
                _actionCardDataMap[card.id] = card;
            }

            return actionCards;
        }

        /// <summary>
        /// マスターのアクションカードデータを読み込む
        /// </summary>
        private static List<ActionCardData> LoadMasterActionCards()
        {
            List<ActionCardData> actionCards = new List<ActionCardData>();

            // Resources経由でCSVファイルを読み込み
            UnityEngine.TextAsset csvFile = UnityEngine.Resources.Load<UnityEngine.TextAsset>("ActionCards");

            // A missing file is logged and gives an empty list, which leaves the cache empty and
            // makes every GetOnlyDescription throw.
            if (csvFile == null)
            {
                CustomLogger.LogError($"マスターCSVファイルが見つかりません: ActionCards");
                return actionCards;
            }

            // Splitting on '\n' leaves '\r' on CRLF files; the Trim below removes it. The loop
            // starts at 1 to skip the header row.
            string[] lines = csvFile.text.Split('\n');

            // ヘッダー行をスキップ
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (string.IsNullOrEmpty(line))
                    continue;

                ActionCardData card = ParseMasterCSVLine(line);
                if (card != null)
                {
                    actionCards.Add(card);
                }
            }

            return actionCards;
        }

        /// <summary>
        /// ローカライズデータを適用する
        /// </summary>
        private static void ApplyLocalization(List<ActionCardData> actionCards)
        {
            string localizationFileName = GetLocalizationFileName();
            if (string.IsNullOrEmpty(localizationFileName))
            {
                return;
            }

            // ローカライズデータを読み込み
            Dictionary<string, (string name, string description)> localizationData = LoadLocalizationData(localizationFileName);

            // 各カードにローカライズデータを適用
            foreach (var card in actionCards)
            {
                // Cards without a localized row keep their master name and description. A
                // localized description replaces the template whole, so it must carry the same
                // placeholders for FormatDescription.
                if (localizationData.TryGetValue(card.id, out var localized))
                {
                    card.name = localized.name;
                    card.description = localized.description;
                }
            }
        }

        /// <summary>
        /// 現在の言語設定に応じたローカライズファイル名を取得
        /// </summary>
        private static string GetLocalizationFileName()
        {
            if (GameSettings.CurrentLanguage == Language.English)
            {
                return "ActionCards_EN";
            }
            // Null makes ApplyLocalization return without loading anything.
            return null;
        }

        /// <summary>
        /// ローカライズデータを読み込む
        /// </summary>
        private static Dictionary<string, (string name, string description)> LoadLocalizationData(string fileName)
        {
            Dictionary<string, (string name, string description)> data = new Dictionary<string, (string, string)>();

            // Resources経由でCSVファイルを読み込み
            UnityEngine.TextAsset csvFile = UnityEngine.Resources.Load<UnityEngine.TextAsset>(fileName);

            // A missing file leaves every card untranslated rather than failing the load.
            if (csvFile == null)
            {
                CustomLogger.LogError($"ローカライズCSVファイルが見つかりません: {fileName}");
                return data;
            }

            string[] lines = csvFile.text.Split('\n');

            // ヘッダー行をスキップ
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (string.IsNullOrEmpty(line))
                    continue;

                // Only columns 0–2 are read. Rows with fewer than three columns are skipped
                // without a log, and a description is cut at its first comma.
                string[] values = line.Split(',');
                if (values.Length >= 3)
                {
                    string id = values[0].Trim();
                    string name = values[1].Trim();
                    string description = values[2].Trim();

                    // A duplicate id later in the file overwrites the earlier translation.
                    data[id] = (name, description);
                }
            }

            return data;
        }

        /// <summary>
        /// マスターCSVファイルの行をパースしてActionCardDataを作成
        /// </summary>
        private static ActionCardData ParseMasterCSVLine(string csvLine)
        {
            try
            {
                string[] values = csvLine.Split(',');

                // Short rows are logged and dropped. Rows with more than 16 columns are accepted,
                // and the extra columns are ignored.
                if (values.Length < 16)
                {
                    CustomLogger.LogError($"CSV行のカラム数が不足しています: {csvLine}");
                    return null;
                }

                // Accuracy is parsed with the invariant culture, so "0.8" reads the same under any
                // system locale. A blank or non-numeric cell in columns 3–12 throws inside the
                // initializer and is handled below.
                return new ActionCardData
                {
                    id = values[0].Trim(),
                    name = values[1].Trim(),
                    description = values[2].Trim(),
                    mpCost = int.Parse(values[3].Trim()),
                    damagePercent = int.Parse(values[4].Trim()),
                    healAmount = int.Parse(values[5].Trim()),
                    buffPower = int.Parse(values[6].Trim()),
                    buffDefence = int.Parse(values[7].Trim()),
                    buffDuration = int.Parse(values[8].Trim()),
                    debuffPower = int.Parse(values[9].Trim()),
                    debuffDefence = int.Parse(values[10].Trim()),
                    debuffDuration = int.Parse(values[11].Trim()),
                    accuracy = double.Parse(values[12].Trim(), CultureInfo.InvariantCulture),
                    actionType = values[13].Trim(),
                    iconPath = values[14].Trim(),
                    targetType = values[15].Trim()
                };
            }
            catch (Exception ex)
            {
                // The row is dropped, so a single bad cell removes the whole card from the list
                // and the cache.
                CustomLogger.LogError($"Error parsing CSV line: {csvLine}\n{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// アクションカードデータからアクション型インスタンスを生成
        /// </summary>
        public static BaseAction CreateActionFromData(ActionCardData data)
        {
            // For example, "NormalAttack" becomes "NormalAttackAction" and is looked up as
            // "GameLogic.NormalAttackAction"; a value already ending in "Action" is used as is. A
            // non-qualified name passed to Type.GetType is searched only in the calling assembly
            // and the core library.
            try
            {
                // 例: NormalAttack -> "NormalAttackAction" として探す
                string actionTypeName = data.actionType;
                if (!actionTypeName.EndsWith("Action"))
                {
                    actionTypeName += "Action";
                }

                // アクションクラスの型を取得
                Type actionType = Type.GetType($"GameLogic.{actionTypeName}");

                if (actionType == null)
                {
                    // The second lookup covers a class declared without the GameLogic namespace.
                    actionType = Type.GetType($"{actionTypeName}");
                }

                if (actionType == null)
                {
                    CustomLogger.LogError($"アクションクラスが見つかりません: {actionTypeName}");
                    return null;
                }

                // CreateFromDataメソッドを呼び出し
                MethodInfo method = actionType.GetMethod("CreateFromData", BindingFlags.Static | BindingFlags.Public);

                if (method == null)
                {
                    CustomLogger.LogError($"CreateFromDataメソッドが見つかりません: {actionTypeName}");
                    return null;
                }

                // An exception inside CreateFromData arrives wrapped by reflection and is caught
                // below. A result that is not a BaseAction turns into null through the as cast.
                return method.Invoke(null, new object[] { data }) as BaseAction;
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"アクション生成エラー: {data.actionType}\n{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// アクションの説明文テンプレートを実際の値で置換
        /// </summary>
        public static string FormatDescription(ActionCardData data)
        {
            // Each placeholder is replaced with its field's value; unknown placeholders stay as
            // written. Accuracy is shown as a rounded percentage, e.g. 0.8 becomes "80". A null
            // description throws, which GetOnlyDescription avoids by checking for empty text
            // first.
            return data.description
                .Replace("{damagePercent}", data.damagePercent.ToString())
                .Replace("{healAmount}", data.healAmount.ToString())
                .Replace("{buffPower}", data.buffPower.ToString())
                .Replace("{buffDefence}", data.buffDefence.ToString())
                .Replace("{buffDuration}", data.buffDuration.ToString())
                .Replace("{debuffPower}", data.debuffPower.ToString())
                .Replace("{debuffDefence}", data.debuffDefence.ToString())
                .Replace("{debuffDuration}", data.debuffDuration.ToString())
                .Replace("{accuracy}", (data.accuracy * 100).ToString("0"));
        }

        /// <summary>
        /// アクションカードデータを取得する
        /// </summary>
        /// <param name="actionId">アクションID</param>
        /// <returns>アクションカードデータ。CSVに存在しない場合はnull</returns>
        public static ActionCardData GetActionCardData(string actionId)
        {
            // Returns null for unknown ids and for every id before LoadActionCards runs. A null id
            // throws ArgumentNullException from the dictionary.
            if (_actionCardDataMap.TryGetValue(actionId, out ActionCardData data))
            {
                return data;
            }

            return null;
        }
    }
}
