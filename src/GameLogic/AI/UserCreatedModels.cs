/*
 * Keeps a static map of user-created models keyed by name: InitializeAsync rebuilds it from
 * enabled UserAIModel rows, AddModel and RemoveModel change only the map and not the table, and
 * Get throws ArgumentException for unknown names.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GameLogic.Database;
using SQLite;

namespace GameLogic.AI
{
    // ユーザー作成モデルの一覧（UserAIModelテーブルの有効な行）
    public static class UserCreatedModels
    {
        private static readonly Dictionary<string, UserCreatedModel> _models =
            new Dictionary<string, UserCreatedModel>();

        /// <summary>
        /// 有効なUserAIModel行を読み込み、一覧を置き換える。テーブルは呼び出し側で作成済みであること
        /// </summary>
        public static async Task InitializeAsync(SQLiteAsyncConnection database)
        {
            // The rows are read before Clear, so if the query throws, the old map stays.
            var rows = await database.Table<UserAIModel>().Where(m => m.IsEnabled).ToListAsync();
            _models.Clear();
            foreach (var row in rows)
            {
                // With duplicate names, the later row replaces the earlier one.
                _models[row.Name] = new UserCreatedModel(row.Name, row.DisplayName, row.Host);
            }
        }

        public static AIModel Get(string modelName)
        {
            if (_models.TryGetValue(modelName, out var model))
            {
                return model;
            }
            throw new ArgumentException($"User model '{modelName}' not found");
        }

        public static void AddModel(string name, string displayName, string host)
        {
            // Adding an existing name replaces its entry.
            _models[name] = new UserCreatedModel(name, displayName, host);
        }

        public static void RemoveModel(string name)
        {
            // Removing an unknown name does nothing.
            _models.Remove(name);
        }
    }
}
