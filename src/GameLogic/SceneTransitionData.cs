/*
 * Static properties that outlive a scene change. They carry the choice between a new and a
 * replayed battle, both players' AI models and model names, and the player names for replay from
 * one scene to the next. Values stay until they are overwritten or Clear runs.
 */
using GameLogic.AI;

namespace GameLogic {
    /// <summary>
    /// シーン遷移時にデータを受け渡すための静的クラス
    /// </summary>
    public static class SceneTransitionData
    {
        public static bool IsReplayMode { get; set; } = false;
        public static string ReplayBattleId { get; set; } = null;
        
        // 対戦で使用するAIモデル情報
        public static AIModel PlayerAModel { get; set; } = null;
        public static AIModel PlayerBModel { get; set; } = null;
        public static string PlayerAModelName { get; set; } = null;
        public static string PlayerBModelName { get; set; } = null;
        
        // リプレイモードで使用するプレイヤー名
        public static string ReplayPlayerAName { get; set; } = null;
        public static string ReplayPlayerBName { get; set; } = null;
        
        /// <summary>
        /// 新規対戦モードに設定
        /// </summary>
        public static void SetNewGameMode()
        {
            // Only mode and battle ID change here; model and name fields keep whatever was set
            // before.
            IsReplayMode = false;
            ReplayBattleId = null;
        }
        
        /// <summary>
        /// リプレイモードに設定
        /// </summary>
        /// <param name="battleId">再現対象のバトルID</param>
        public static void SetReplayMode(string battleId)
        {
            // Like SetNewGameMode, leaves model and player-name fields untouched, so replay names
            // must be set separately.
            IsReplayMode = true;
            ReplayBattleId = battleId;
        }
        
        /// <summary>
        /// データをクリア
        /// </summary>
        public static void Clear()
        {
            // Returns every property to its initial default.
            IsReplayMode = false;
            ReplayBattleId = null;
            PlayerAModel = null;
            PlayerBModel = null;
            PlayerAModelName = null;
            PlayerBModelName = null;
            ReplayPlayerAName = null;
            ReplayPlayerBName = null;
        }
    }
}
