/*
 * Maps one row of a sqlite-net table that logs a single AI model call made for a player during a
 * battle turn, keyed by an auto-incremented Id.
 */
using SQLite;

namespace GameLogic.Database
{
    public class AIRequestResponse
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [NotNull] public string BattleId { get; set; }

        /// <summary>
        /// Decimal, so queries sort turns numerically; BattleHistoryManager orders calls with equal
        /// turn numbers by Id.
        /// </summary>
        public decimal TurnNumber { get; set; }

        [NotNull] public string PlayerName { get; set; }

        [NotNull] public string Provider { get; set; }

        [NotNull] public string ModelName { get; set; }

        [NotNull] public string RequestTimestamp { get; set; }

        public string ResponseTimestamp { get; set; } // nullable

        [NotNull] public string RequestPrompt { get; set; }

        public string RawResponse { get; set; } // nullable

        public string ParsedResponse { get; set; } // nullable

        public int InputTokens { get; set; }

        public int OutputTokens { get; set; }

        public string ErrorMessage { get; set; } // nullable

        public bool IsSuccess { get; set; }
    }
}
