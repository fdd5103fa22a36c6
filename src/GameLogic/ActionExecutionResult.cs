/*
 * Immutable value reporting whether an action ran. The factories pair true with no reason and
 * false with a given reason, while the public constructor accepts any pairing.
 */
namespace GameLogic
{
    /// <summary>
    /// アクション実行結果
    /// </summary>
    public struct ActionExecutionResult
    {
        public bool Success { get; }
        /// <summary>
        /// Null whenever the value was built by CreateSuccess.
        /// </summary>
        public NoActionReason? FailureReason { get; }

        public ActionExecutionResult(bool success, NoActionReason? failureReason = null)
        {
            Success = success;
            FailureReason = failureReason;
        }

        public static ActionExecutionResult CreateSuccess()
        {
            return new ActionExecutionResult(true, null);
        }

        public static ActionExecutionResult CreateFailure(NoActionReason reason)
        {
            return new ActionExecutionResult(false, reason);
        }
    }
}
