/*
 * Row type for a SQLite table of finished battles. The library fills Id by auto-increment on
 * insert, and every other column, including the end time, is a plain string set by the caller.
 */
namespace GameLogic
{
    /// <summary>
    /// バトル結果のデータモデル
    /// </summary>
    public class BattleResult
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        
        /// <summary>バトルの一意なID（リプレイなどで使用）</summary>
        public string BattleId { get; set; }
        
        /// <summary>勝者キャラクター名</summary>
        public string WinnerName { get; set; }
        
        /// <summary>敗者キャラクター名</summary>
        public string LoserName { get; set; }
        
        /// <summary>バトル終了日時</summary>
        public string Timestamp { get; set; }

        /// <summary>ログや生成用のGitコミットID</summary>
        public string CommitId { get; set; }
        
        /// <summary>先攻プレイヤー名</summary>
        public string FirstPlayerName { get; set; }
    }
}
