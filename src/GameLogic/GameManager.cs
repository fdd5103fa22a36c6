/*
 * Runs a two-player battle: it holds both players, a half-turn counter and which side is acting,
 * and loads the pool of actions when it is built. Callers await ExecutePlayerActionAsync or
 * ExecuteAllTargetsActionAsync. In CLI mode these return a result at once from synchronous
 * methods. In Unity mode they start a coroutine that checks the input, plays animations with
 * waits, applies the action, and completes a TaskCompletionSource the caller is awaiting. In both
 * modes, an enemy that the action knocks out levels up the actor. EndTurn ticks buffs, clears the
 * per-turn used-action set, passes the turn to the other side and announces it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GameForAILogic.GameLogic;
using LLMBattle.Localization;
using UnityEngine;

namespace GameLogic
{
    public class GameManager
    {
        /// <summary>
        /// Filled once by LoadActionsFromCSV. Because both failure paths add a default attack, the
        /// list holds at least one entry after construction. GetAvailableActions hands out this
        /// same list, not a copy.
        /// </summary>
        private readonly List<BaseAction> _availableActions;

        // ターンごとの使用済みアクションを追跡
        private readonly HashSet<string> _usedActionsThisTurn;

        public GameManager(Player playerA, Player playerB)
        {
            PlayerA = playerA;
            PlayerB = playerB;
            // ShowTurnInfo halves this counter, so 2 shows as turn 1, 3 as 1.5 and 4 as 2; each
            // side's move counts as half a turn.
            CurrentTurn = 2;  // 初期のCurrentTurnを2に設定
            // Next(2) yields 0 or 1, and 0 gives PlayerA the first move. FirstAttacker is fixed
            // here and never changes afterwards.
            IsTeamATurn = ReplayableRandom.Next(2) == 0;
            FirstAttacker = IsTeamATurn ? PlayerA : PlayerB;

            // 戦闘フェーズの初期化
            CurrentBattlePhase = BattlePhase.PreBattle; // デフォルトの状態を明示的に設定
            _availableActions = new List<BaseAction>();
            _usedActionsThisTurn = new HashSet<string>();

            // CSVからのアクション読み込み
            LoadActionsFromCSV();
        }

        public Player PlayerA { get; }
        public Player PlayerB { get; }

        public int CurrentTurn { get; private set; }
        public bool IsTeamATurn { get; private set; }
        public Player FirstAttacker { get; }

        public BattlePhase CurrentBattlePhase { get; private set; }

        /// <summary>
        /// Data entries for which CreateActionFromData returns null are skipped. The default
        /// normal_attack (75 damage percent, 0.8 accuracy, 0 MP) is added if no entries survive or
        /// if anything throws. If the exception comes partway through the loop, the actions already
        /// added stay in the list, and the default is added alongside them.
        /// </summary>
        private void LoadActionsFromCSV()
        {
            try
            {
                // CSVからアクションデータを読み込み
                var actionCards = ActionCardCSVLoader.LoadActionCards();

                // 各アクションデータからBaseActionインスタンスを作成
                foreach (var actionData in actionCards)
                {
                    var action = ActionCardCSVLoader.CreateActionFromData(actionData);
                    if (action != null)
                    {
                        _availableActions.Add(action);
                    }
                }

                // アクションがまったく読み込まれなかった場合
                if (_availableActions.Count == 0)
                {
                    CustomLogger.LogError("CSVからアクションが読み込まれませんでした。デフォルトアクションを追加します。");
                    _availableActions.Add(new NormalAttackAction("normal_attack", "通常攻撃", damagePercent: 75, accuracy: 0.8, mpCost: 0));
                }
            }
            catch (Exception ex)
            {
                CustomLogger.LogError("CSVからのアクション読み込みエラー: " + ex.Message);

                // エラーが発生した場合はデフォルトアクションを設定
                _availableActions.Add(new NormalAttackAction("normal_attack", "通常攻撃", damagePercent: 75, accuracy: 0.8, mpCost: 0));
            }
        }

        // アクションリストのゲッターメソッド
        public List<BaseAction> GetAvailableActions()
        {
            return _availableActions;
        }

        /// <summary>
        /// Returns normal_attack whenever it exists, plus up to count - 1 other actions chosen at
        /// random, and then shuffles the combined list. For example, count 4 with normal_attack and
        /// ten others gives 1 + 3 = 4 actions. Without normal_attack, only count - 1 actions come
        /// back, and fewer if the pool is small. With count 1 or less, Take receives 0 or a
        /// negative number and yields nothing, so only normal_attack can be returned.
        /// </summary>
        public List<BaseAction> GetRandomAvailableActions(int count = 4)
        {
            var playerActions = new List<BaseAction>();
            // NormalAttackAction（idが"normal_attack"と仮定）が存在するか確認
            var normalAttack = _availableActions.FirstOrDefault(a => a.Id == "normal_attack");
            if (normalAttack != null)
            {
                playerActions.Add(normalAttack);
            }
            // NormalAttackAction以外の候補から、(count - 1) 件ランダムに選択
            var others = _availableActions
                .Where(a => a.Id != "normal_attack")
                .OrderBy(x => ReplayableRandom.Next())
                .Take(count - 1)
                .ToList();
            playerActions.AddRange(others);
            // 合計 count 件になったら、その順番もシャッフルして返す
            return playerActions.OrderBy(x => ReplayableRandom.Next()).ToList();
        }

        // ターンごとの使用済みアクションをチェック
        public bool IsActionUsedThisTurn(string actionId)
        {
            // The set is keyed by action id, so every action with the same id counts as used. It
            // is cleared only by EndTurn.
            return _usedActionsThisTurn.Contains(actionId);
        }

        // アクションを使用済みにマーク
        public void MarkActionAsUsed(string actionId)
        {
            // Marking an id twice has no further effect. None of the execute methods in this class
            // call this, so the caller must mark actions itself.
            _usedActionsThisTurn.Add(actionId);
        }

        /// <summary>
        /// Because this is an iterator, the argument checks below throw on the first MoveNext, not
        /// when the method is called. It does not check MP; ExecutePlayerActionWithResultCompletion
        /// does that before delegating here.
        /// </summary>
        public IEnumerator ExecutePlayerActionCoroutine(Character actor, Character target, BaseAction baseAction)
        {
            if (actor == null)
                throw new ArgumentNullException(nameof(actor));
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (baseAction == null)
                throw new ArgumentNullException(nameof(baseAction));

            // アクターが生存していない場合は即終了
            if (!actor.IsAlive)
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} は行動できません。", actor.Name));

                yield break;
            }

            // Taken before the action so that a knockout caused by this action can be told apart
            // from a target that was already down, for example one targeted by a ReviveAction.
            var targetWasAliveBeforeAction = target.IsAlive;

            // 攻撃対象が倒れている場合(蘇生アクション以外は実行不可)
            if (!target.IsAlive && !(baseAction is ReviveAction))
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} は既に倒されています。", target.Name));

                yield break;
            }

            var isNormalAttack = baseAction is NormalAttackAction;

            var isTargetEnemy = IsTargetEnemy(actor, target);

            // 単一ターゲット攻撃アクションは基本攻撃フラグに関わらず移動→攻撃→着弾処理
            actor.PlayMoveAttackAnimation(target, baseAction.Name, isNormalAttack);
            // The half-second pause lets the move-and-attack animation play before damage is
            // applied.
            yield return new WaitForSeconds(0.5f);

            // 攻撃アクション適用
            baseAction.ExecuteWithMpCost(actor, new List<Character> { target });

            // ダメージが原因で戦闘不能になった場合は以下の処理を実施
            if (targetWasAliveBeforeAction && !target.IsAlive && isTargetEnemy)
            {
                // レベルアップ
                BattleMessage.Add(LocalizationDictionary.Get("{0} を倒した！", target.Name));
                actor.LevelUp();
            }
        }

        // 対戦ユーザーの行動
        public async Task<ActionExecutionResult> ExecutePlayerActionAsync(Character actor, Character target,
            BaseAction baseAction)
        {
            // In CLI mode the method returns a completed result without yielding, and no animation
            // waits happen.
            if (!UnityViewManager.IsUnityMode)
            {
                return ExecutePlayerActionCLI(actor, target, baseAction);
            }

            // The coroutine reports its outcome through this source. Each exit path of the
            // coroutine calls SetResult so that the await below finishes.
            var tcs = new TaskCompletionSource<ActionExecutionResult>();
            UnityViewManager.RunCoroutine(ExecutePlayerActionWithResultCompletion(actor, target, baseAction, tcs));
            return await tcs.Task;
        }

        /// <summary>
        /// The checks run in this order: null input, dead actor, MP, then dead target. So a caster
        /// without enough MP gets InsufficientMp even when the target is also down. Unlike the CLI
        /// path, the first three failures add no battle message.
        /// </summary>
        private IEnumerator ExecutePlayerActionWithResultCompletion(Character actor, Character target,
            BaseAction baseAction, TaskCompletionSource<ActionExecutionResult> tcs)
        {
            // 入力チェック
            if (actor == null || target == null || baseAction == null)
            {
                tcs.SetResult(ActionExecutionResult.CreateFailure(NoActionReason.InvalidAction));

                yield break;
            }

            // アクターが生存していない場合
            if (!actor.IsAlive)
            {
                tcs.SetResult(ActionExecutionResult.CreateFailure(NoActionReason.InvalidAction));

                yield break;
            }

            // MP不足チェック
            if (!baseAction.CanExecute(actor))
            {
                tcs.SetResult(ActionExecutionResult.CreateFailure(NoActionReason.InsufficientMp));

                yield break;
            }

            // 攻撃対象が倒れている場合(蘇生アクション以外は実行不可)
            if (!target.IsAlive && !(baseAction is ReviveAction))
            {
                // For a dead target, the death-slide animation plays and the coroutine waits 1.2
                // seconds before the message and the DeadTarget result.
                UnityViewManager.PlayDeathSlideAnimation(actor, target);
                yield return new WaitForSeconds(1.2f);

                BattleMessage.Add(LocalizationDictionary.Get("{0} の対象は既に倒れていた", actor.Name));

                tcs.SetResult(ActionExecutionResult.CreateFailure(NoActionReason.DeadTarget));

                yield break;
            }

            // アクション実行
            yield return ExecutePlayerActionCoroutine(actor, target, baseAction);

            tcs.SetResult(ActionExecutionResult.CreateSuccess());
        }

        // 全ターゲットへの攻撃アクション
        public async Task<ActionExecutionResult> ExecuteAllTargetsActionAsync(Character actor,
            List<Character> targets, BaseAction baseAction)
        {
            if (!UnityViewManager.IsUnityMode)
            {
                return ExecuteAllTargetsActionCLI(actor, targets, baseAction);
            }

            var tcs = new TaskCompletionSource<ActionExecutionResult>();
            UnityViewManager.RunCoroutine(ExecuteAllTargetsActionWithResultCompletion(actor, targets, baseAction, tcs));
            return await tcs.Task;
        }

        /// <summary>
        /// An empty target list counts as invalid input here. There is no dead-target check, so
        /// targets that are already down are passed to the action together with the rest.
        /// </summary>
        private IEnumerator ExecuteAllTargetsActionWithResultCompletion(Character actor, List<Character> targets,
            BaseAction baseAction, TaskCompletionSource<ActionExecutionResult> tcs)
        {
            // 入力チェック
            if (actor == null || targets == null || !targets.Any() || baseAction == null)
            {
                tcs.SetResult(ActionExecutionResult.CreateFailure(NoActionReason.InvalidAction));

                yield break;
            }

            // アクターが生存していない場合
            if (!actor.IsAlive)
            {
                tcs.SetResult(ActionExecutionResult.CreateFailure(NoActionReason.InvalidAction));

                yield break;
            }

            // MP不足チェック
            if (!baseAction.CanExecute(actor))
            {
                tcs.SetResult(ActionExecutionResult.CreateFailure(NoActionReason.InsufficientMp));

                yield break;
            }

            // アクション実行
            yield return ExecuteAllTargetsActionCoroutine(actor, targets, baseAction);

            tcs.SetResult(ActionExecutionResult.CreateSuccess());
        }

        // 全ターゲットへのアクション
        public IEnumerator ExecuteAllTargetsActionCoroutine(Character actor, List<Character> targets,
            BaseAction baseAction)
        {
            // actorやtargetの入力チェック（前提条件の確認なので、静的解析のために残しておく）
            if (actor == null)
                throw new ArgumentNullException(nameof(actor));
            if (targets == null || !targets.Any())
                throw new ArgumentNullException(nameof(targets));
            if (baseAction == null)
                throw new ArgumentNullException(nameof(baseAction));

            // アクターが生存していない場合は即終了
            if (!actor.IsAlive)
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} は行動できません。", actor.Name));

                yield break;
            }

            // True for both all-enemy and all-ally attack types, and passed to the animation to
            // choose its style.
            var isAttackAll = baseAction is AllEnemyAttackAction || baseAction is AllAllyAttackAction;

            // 振動等のエフェクト
            if (targets.Count > 0) actor.PlayActionAnimation(isAttackAll);
            yield return new WaitForSeconds(0.5f);

            // アクション適用
            var aliveBeforeAction = targets.Where(t => t.IsAlive).ToList();
            baseAction.ExecuteWithMpCost(actor, targets);

            // ダメージが原因で戦闘不能になった場合は以下の処理を実施
            foreach (var target in aliveBeforeAction)
                if (!target.IsAlive && IsTargetEnemy(actor, target))
                {
                    // レベルアップ
                    BattleMessage.Add(LocalizationDictionary.Get("{0} を倒した！", target.Name));
                    actor.LevelUp();
                }
        }

        /// <summary>
        /// Buffs are ticked for the side whose turn is ending. This has to happen before
        /// IsTeamATurn is flipped, because GetCurrentTeam reads that flag.
        /// </summary>
        public void EndTurn()
        {
            // ターン終了時にバフのターンを減らし、効果がなくなったバフを削除する
            foreach (var character in GetCurrentTeam().Characters)
            {
                character.UpdateBuffTurns();
            }

            // ターン終了時に使用済みアクションをリセット
            _usedActionsThisTurn.Clear();

            // ターンを交代する
            IsTeamATurn = !IsTeamATurn;
            // ターン数を増加
            CurrentTurn++;
            // ターン情報を表示する
            ShowTurnInfo();
        }

        /// <summary>
        /// Dividing as a decimal keeps the half: CurrentTurn 5 gives 2.5 and prints "2.5", while 4
        /// gives 2 and prints "2". The name shown is the player whose turn it now is.
        /// </summary>
        public void ShowTurnInfo()
        {
            // ターン数を0.5単位で表示（CurrentTurnは2から始まるため、2で割って計算）
            var turn = (decimal)CurrentTurn / 2.0m;
            BattleMessage.Add(LocalizationDictionary.Get("ターン {0} {1}のターン", turn.ToString("0.#"),
                IsTeamATurn ? PlayerA.Name : PlayerB.Name));

            // ターンインジケーターの位置をターンが交代するたびに更新する
            UnityViewManager.UpdateTurnIndicators(IsTeamATurn);
        }

        /// <summary>
        /// Also true when a player has no characters at all, because Any on an empty list is false.
        /// </summary>
        public bool IsGameOver()
        {
            // PlayerAの全キャラクターが死亡しているか、PlayerBの全キャラクターが死亡しているかを確認する
            return !PlayerA.Characters.Any(c => c.IsAlive) ||
                   !PlayerB.Characters.Any(c => c.IsAlive);
        }

        /// <summary>
        /// PlayerA is checked first, so if both sides are wiped out at once, PlayerB is returned.
        /// While both sides still have someone alive, the result is null.
        /// </summary>
        public Player GetWinningTeam()
        {
            // 勝者が決まっていない場合はnullを返す
            if (!PlayerA.Characters.Any(c => c.IsAlive))
                return PlayerB;
            if (!PlayerB.Characters.Any(c => c.IsAlive))
                return PlayerA;
            return null;
        }

        /// <summary>
        /// True only when the character belongs to the side whose turn it is. A character that
        /// belongs to neither player gives false.
        /// </summary>
        private bool IsCharacterTurn(Character character)
        {
            return (IsTeamATurn && PlayerA.Characters.Contains(character)) ||
                   (!IsTeamATurn && PlayerB.Characters.Contains(character));
        }

        /// <summary>
        /// Decided by list membership. An actor that belongs to neither player always gives false,
        /// so its knockouts never level it up.
        /// </summary>
        private bool IsTargetEnemy(Character actor, Character target)
        {
            if (PlayerA.Characters.Contains(actor))
                return PlayerB.Characters.Contains(target);
            if (PlayerB.Characters.Contains(actor))
                return PlayerA.Characters.Contains(target);
            return false;
        }

        public Player GetCurrentTeam()
        {
            // Both helpers follow IsTeamATurn, so after EndTurn they swap sides.
            return !IsTeamATurn ? PlayerB : PlayerA;
        }

        public Player GetOpposingTeam()
        {
            return !IsTeamATurn ? PlayerA : PlayerB;
        }

        /// <summary>
        /// Uses the same order of checks as the Unity path, but it writes battle messages for a
        /// dead actor and for missing MP, and it has no waits. Null input returns InvalidAction
        /// instead of throwing.
        /// </summary>
        private ActionExecutionResult ExecutePlayerActionCLI(Character actor, Character target, BaseAction baseAction)
        {
            // 入力チェック
            if (actor == null || target == null || baseAction == null)
            {
                return ActionExecutionResult.CreateFailure(NoActionReason.InvalidAction);
            }

            // アクターが生存していない場合
            if (!actor.IsAlive)
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} は行動できません。", actor.Name));
                return ActionExecutionResult.CreateFailure(NoActionReason.InvalidAction);
            }

            if (!baseAction.CanExecute(actor))
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} はMPが足りないため {1} を使用できない！", actor.Name,
                    baseAction.Name));
                return ActionExecutionResult.CreateFailure(NoActionReason.InsufficientMp);
            }

            // Captured before the action, as on the Unity path, so that only a knockout caused by
            // this action counts.
            var targetWasAliveBeforeAction = target.IsAlive;

            // 攻撃対象が倒れている場合(蘇生アクション以外は実行不可)
            if (!target.IsAlive && !(baseAction is ReviveAction))
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} は既に倒されています。", target.Name));

                return ActionExecutionResult.CreateFailure(NoActionReason.DeadTarget);
            }

            var isNormalAttack = baseAction is NormalAttackAction;

            var isTargetEnemy = IsTargetEnemy(actor, target);

            // The animation call happens without any wait here, and the action is applied
            // immediately afterwards.
            actor.PlayMoveAttackAnimation(target, baseAction.Name, isNormalAttack);

            baseAction.ExecuteWithMpCost(actor, new List<Character> { target });

            if (targetWasAliveBeforeAction && !target.IsAlive && isTargetEnemy)
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} を倒した！", target.Name));
                actor.LevelUp();
            }

            return ActionExecutionResult.CreateSuccess();
        }

        /// <summary>
        /// CLI counterpart of the all-targets coroutine. It has the same checks, with messages
        /// added for a dead actor and for missing MP. As on the Unity path, targets that are
        /// already down are passed to the action.
        /// </summary>
        private ActionExecutionResult ExecuteAllTargetsActionCLI(Character actor, List<Character> targets,
            BaseAction baseAction)
        {
            // 入力チェック
            if (actor == null || targets == null || !targets.Any() || baseAction == null)
            {
                return ActionExecutionResult.CreateFailure(NoActionReason.InvalidAction);
            }

            // アクターが生存していない場合
            if (!actor.IsAlive)
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} は行動できません。", actor.Name));
                return ActionExecutionResult.CreateFailure(NoActionReason.InvalidAction);
            }

            // MP不足チェック
            if (!baseAction.CanExecute(actor))
            {
                BattleMessage.Add(LocalizationDictionary.Get("{0} はMPが足りないため {1} を使用できない！", actor.Name,
                    baseAction.Name));
                return ActionExecutionResult.CreateFailure(NoActionReason.InsufficientMp);
            }

            // アニメーション対象を特定
            var isAttackAll = baseAction is AllEnemyAttackAction || baseAction is AllAllyAttackAction;

            // アニメーション再生
            if (targets.Count > 0) actor.PlayActionAnimation(isAttackAll);

            // アクション適用
            var aliveBeforeAction = targets.Where(t => t.IsAlive).ToList();
            baseAction.ExecuteWithMpCost(actor, targets);

            // Same rule as the Unity path and single targets: only targets that were standing
            // before the action give a level up.
            foreach (var target in aliveBeforeAction)
                if (!target.IsAlive && IsTargetEnemy(actor, target))
                {
                    BattleMessage.Add(LocalizationDictionary.Get("{0} を倒した！", target.Name));
                    actor.LevelUp();
                }

            return ActionExecutionResult.CreateSuccess();
        }

        // 戦闘フェーズ設定メソッド
        public void SetBattlePhase(BattlePhase phase)
        {
            // Any value is accepted with no check of the order of phases; the phase starts at
            // PreBattle when the manager is built.
            CurrentBattlePhase = phase;
        }
    }
}
