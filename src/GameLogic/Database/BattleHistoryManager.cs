/*
 * Reads stored battle history through a caller-supplied sqlite-net async connection: recent
 * battles, successful AI call logs for one battle, and a single battle by BattleId. Each query
 * method catches any exception, logs it through CustomLogger, and returns an empty list, false or
 * null, so callers cannot tell a failed query from missing data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using UnityEngine;
using LLMBattle.Localization;

namespace GameLogic.Database
{
    public static class BattleHistoryManager
    {
        /// <summary>
        /// Newest first by auto-increment Id; with count 5 and Ids 1 to 8 stored, this returns Ids
        /// 8 down to 4.
        /// </summary>
        public static async Task<List<BattleResult>> GetRecentBattlesAsync(SQLiteAsyncConnection database, int count = 5)
        {
            try
            {
                return await database.Table<BattleResult>()
                    .OrderByDescending(b => b.Id)
                    .Take(count)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"バトル履歴の取得に失敗: {ex.Message}");
                return new List<BattleResult>();
            }
        }

        public static async Task<List<AIRequestResponse>> GetBattleAIResponsesAsync(SQLiteAsyncConnection database, string battleId)
        {
            try
            {
                // Failed calls are left out; sorting by turn and then Id returns two calls from
                // the same turn in the order they were saved.
                return await database.Table<AIRequestResponse>()
                    .Where(r => r.BattleId == battleId && r.IsSuccess == true)
                    .OrderBy(r => r.TurnNumber)
                    .ThenBy(r => r.Id)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"AI応答の取得に失敗 (BattleID: {battleId}): {ex.Message}");
                return new List<AIRequestResponse>();
            }
        }

        public static async Task<bool> BattleExistsAsync(SQLiteAsyncConnection database, string battleId)
        {
            try
            {
                // Loads the first matching row only to test that it exists; a query error also
                // yields false, the same as a missing battle.
                var battle = await database.Table<BattleResult>()
                    .Where(b => b.BattleId == battleId)
                    .FirstOrDefaultAsync();
                return battle != null;
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"バトル存在確認に失敗 (BattleID: {battleId}): {ex.Message}");
                return false;
            }
        }

        public static string GetBattleDisplayText(BattleResult battle)
        {
            // Builds three lines: the timestamp, the winner-versus-loser pairing, then the
            // localized winner line built from WinnerName.
            return $"{battle.Timestamp}\n{battle.WinnerName} vs {battle.LoserName}\n" +
                   LocalizationDictionary.Get("勝者: {0}", battle.WinnerName);
        }

        public static async Task<BattleResult> GetBattleDetailsAsync(SQLiteAsyncConnection database, string battleId)
        {
            try
            {
                // Returns null both when no row has this BattleId and when the query fails.
                return await database.Table<BattleResult>()
                    .Where(b => b.BattleId == battleId)
                    .FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"バトル詳細の取得に失敗 (BattleID: {battleId}): {ex.Message}");
                return null;
            }
        }
    }
}
