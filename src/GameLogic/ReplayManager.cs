/*
 * Keeps process-wide replay state: once a battle's stored AI responses are loaded, callers fetch
 * them through GetStoredAIResponse instead of getting fresh ones, and the shared random generator
 * is reseeded from the same battle ID so random draws repeat too. InitializeReplayModeAsync or
 * InitializeNormalMode runs before a battle. Lookups then advance one forward-only cursor through
 * the stored list, so responses must be requested in the order they were recorded. Reset clears
 * the state without reseeding.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using GameLogic.Database;
using LLMBattle.Localization;

namespace GameLogic {
    /// <summary>
    /// リプレイモード管理クラス
    /// 過去のバトル記録を使用して同じ結果を再現する機能を提供
    /// </summary>
    public static class ReplayManager
    {
        // 再現モード状態
        private static bool _isReplayMode = false;
        private static string _replayBattleId = null;
        private static List<AIRequestResponse> _storedResponses = new List<AIRequestResponse>();
        /// <summary>
        /// Cursor into _storedResponses. It only moves forward and never exceeds the list count,
        /// because it is only ever set to one past a matched index.
        /// </summary>
        private static int _currentResponseIndex = 0;
        
        /// <summary>
        /// 再現モードかどうか
        /// </summary>
        public static bool IsReplayMode => _isReplayMode;
        
        /// <summary>
        /// 再現対象のバトルID
        /// </summary>
        public static string ReplayBattleId => _replayBattleId;
        
        /// <summary>
        /// 再現モードを初期化
        /// </summary>
        /// <param name="battleId">再現対象のバトルID</param>
        /// <param name="database">データベース接続</param>
        public static async Task<bool> InitializeReplayModeAsync(string battleId, SQLiteAsyncConnection database)
        {
            // Any exception, including from the database calls, is logged and reported as false
            // instead of propagating.
            try
            {
                CustomLogger.Log($"[ReplayManager] 再現モード初期化開始: BattleId={battleId}");
                
                // バトルが存在するか確認
                bool battleExists = await BattleHistoryManager.BattleExistsAsync(database, battleId);
                if (!battleExists)
                {
                    CustomLogger.LogError($"指定されたバトルID {battleId} が見つかりません");
                    return false;
                }
                CustomLogger.Log($"[ReplayManager] バトル存在確認OK");
                
                // AI応答を全て取得
                var storedResponses = await BattleHistoryManager.GetBattleAIResponsesAsync(database, battleId);
                CustomLogger.Log($"[ReplayManager] AI応答取得: {storedResponses.Count}件");
                
                // A battle with no stored responses is refused, because replay would have nothing
                // to return. The previous responses stay in place with the previous mode.
                if (storedResponses.Count == 0)
                {
                    CustomLogger.LogError($"バトル {battleId} のAI応答が見つかりません");
                    return false;
                }
                
                // 再現モードを有効化
                _storedResponses = storedResponses;
                _isReplayMode = true;
                _replayBattleId = battleId;
                _currentResponseIndex = 0;
                
                // バトルIDからシードを初期化
                ReplayableRandom.InitializeFromBattleId(battleId);
                
                CustomLogger.Log($"[ReplayManager] 再現モード初期化完了");
                return true;
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"再現モード初期化に失敗: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 通常モードで初期化（新規バトル用）
        /// </summary>
        public static void InitializeNormalMode(string battleId)
        {
            // Turns replay off, empties the response list and seeds from the new battle ID. A
            // battle started here can later be replayed with the same draws by passing the same ID
            // to InitializeReplayModeAsync.
            _isReplayMode = false;
            _replayBattleId = null;
            _storedResponses.Clear();
            _currentResponseIndex = 0;
            
            // 通常モードでシード初期化
            ReplayableRandom.InitializeFromBattleId(battleId);
        }
               
        /// <summary>
        /// 再現モードで次の保存済みレスポンスを取得
        /// </summary>
        /// <param name="turnNumber">ターン番号</param>
        /// <param name="playerName">プレイヤー名</param>
        /// <returns>保存されたAI応答、見つからない場合はnull</returns>
        public static string GetStoredAIResponse(int turnNumber, string playerName)
        {
            if (!_isReplayMode)
            {
                CustomLogger.LogWarning($"再現モードではないのにGetStoredAIResponseが呼び出されました");
                return null;
            }
            
            // 現在のインデックス以降で該当するレスポンスを探す
            for (int i = _currentResponseIndex; i < _storedResponses.Count; i++)
            {
                var response = _storedResponses[i];
                if (response.TurnNumber == turnNumber && response.PlayerName == playerName)
                {
                    _currentResponseIndex = i + 1; // 次回は次のインデックスから探す
                    // The parsed form is preferred; the raw text is returned only when it is null.
                    return response.ParsedResponse ?? response.RawResponse;
                }
            }
            
            // On a miss the cursor stays where it was, so later requests can still reach the
            // remaining entries.
            CustomLogger.LogError($"再現モード: ターン{turnNumber} {playerName}の応答が見つかりません");
            return null;
        }
        
        /// <summary>
        /// 再現モードで次の保存済みレスポンスを取得（decimal対応版）
        /// </summary>
        public static string GetStoredAIResponse(decimal turnNumber, string playerName)
        {
            if (!_isReplayMode)
            {
                CustomLogger.LogWarning($"再現モードではないのにGetStoredAIResponseが呼び出されました");
                return null;
            }
            
            // 現在のインデックス以降で該当するレスポンスを探す
            for (int i = _currentResponseIndex; i < _storedResponses.Count; i++)
            {
                var response = _storedResponses[i];
                if (response.TurnNumber == turnNumber && response.PlayerName == playerName)
                {
                    _currentResponseIndex = i + 1; // 次回は次のインデックスから探す
                    CustomLogger.Log($"[ReplayManager] 応答発見: ターン{turnNumber} {playerName}");
                    return response.ParsedResponse ?? response.RawResponse;
                }
            }
            
            // ターン番号が一致しない場合は、要求ターン以降で最初の応答を使用
            for (int i = _currentResponseIndex; i < _storedResponses.Count; i++)
            {
                var response = _storedResponses[i];
                // Reached only when no exact turn matched: takes the first entry of the same
                // player whose turn is at or after the requested one. Asking for turn 2 when that
                // player's remaining entries are at turns 3 and 4 returns the turn-3 response and
                // moves the cursor past it.
                if (response.PlayerName == playerName && response.TurnNumber >= turnNumber)
                {
                    _currentResponseIndex = i + 1; // 次回は次のインデックスから探す
                    CustomLogger.LogWarning($"[ReplayManager] ターン調整: 要求{turnNumber} → 実際{response.TurnNumber} {playerName}");
                    return response.ParsedResponse ?? response.RawResponse;
                }
            }
            
            CustomLogger.LogError($"再現モード: ターン{turnNumber} {playerName}の応答が見つかりません");
            return null;
        }
        
        /// <summary>
        /// 再現モードをリセット（新しいバトル開始時）
        /// </summary>
        public static void Reset()
        {
            // Unlike InitializeNormalMode, leaves the random generator and its seed as they are.
            _isReplayMode = false;
            _replayBattleId = null;
            _storedResponses.Clear();
            _currentResponseIndex = 0;
        }
        
        /// <summary>
        /// 再現統計情報
        /// </summary>
        public struct ReplayStatistics
        {
            /// <summary>
            /// Plain value fields filled once by GetReplayStatistics; the snapshot does not follow
            /// later changes to the manager.
            /// </summary>
            public bool IsReplayMode;
            public string BattleId;
            public int TotalResponses;
            public int CurrentResponseIndex;
            public int RemainingResponses;
            
            public override string ToString()
            {
                if (!IsReplayMode)
                    return LocalizationDictionary.Get("通常モード");
                    
                // Passes battle ID, consumed count and total as the format arguments; with 3 of 10
                // responses used they are the ID, 3 and 10.
                return LocalizationDictionary.Get("再現モード: {0} ({1}/{2})", BattleId, CurrentResponseIndex, TotalResponses);
            }
        }
        
        /// <summary>
        /// 再現状態の統計情報を取得
        /// </summary>
        public static ReplayStatistics GetReplayStatistics()
        {
            // RemainingResponses cannot go negative because the cursor never passes the count;
            // with 10 stored and 3 used it is 7.
            return new ReplayStatistics
            {
                IsReplayMode = _isReplayMode,
                BattleId = _replayBattleId,
                TotalResponses = _storedResponses.Count,
                CurrentResponseIndex = _currentResponseIndex,
                RemainingResponses = _storedResponses.Count - _currentResponseIndex
            };
        }
        
        /// <summary>
        /// 保存されているレスポンスを走査（ログ出力はしない）
        /// </summary>
        public static void DebugLogStoredResponses()
        {
            if (!_isReplayMode)
            {
                return;
            }
            
            for (int i = 0; i < _storedResponses.Count; i++)
            {
                var response = _storedResponses[i];
            }
        }

    }
}
