/*
 * Runs one complete AI-versus-AI battle from setup to stored result. Main opens the SQLite file,
 * makes sure its tables exist and reads API keys and model names. It then picks three random
 * characters for each side, builds the two players and a GameManager, and loops over turns. Each
 * turn it offers up to four action cards to the current side's model, parses the JSON reply, runs
 * each chosen action and handles characters that did not act. The loop ends when the game is over,
 * the turn cap is hit, or cancellation is requested. Replay mode skips table setup and reuses a
 * recorded battle ID and player names.
 */
namespace GameLogic
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using GameForAILogic;
    using GameForAILogic.GameLogic;
    using GameLogic.AI;
    using GameLogic.Database;
    using LLMBattle.Localization;
    using Newtonsoft.Json;
    using SQLite;
    using UnityEngine;
    using Debug = UnityEngine.Debug;

    /// <summary>
    /// ゲーム実行を担当するクラスです。
    /// </summary>
    public static class GameRunner
    {
        /// <summary>
        /// Shared static state for the current battle. Main assigns all three before the turn loop,
        /// and a later call to Main replaces them. Until the first run assigns it, _gameManager is
        /// null.
        /// </summary>
        private static Player _playerA;
        private static Player _playerB;
        private static GameManager _gameManager;

        /// <summary>
        /// ゲームマネージャーを取得します。
        /// </summary>
        /// <returns>ゲームマネージャーのインスタンス</returns>
        public static GameManager GetGameManager()
        {
            // Returns the manager of the battle most recently started by Main, or null if Main has
            // not reached that point yet.
            return _gameManager;
        }
        /// <summary>
        /// A user-created model shows its own DisplayName. Any other model shows the configured
        /// display name for its Name, or the raw Name when there is no config entry or no
        /// displayName in it.
        /// </summary>
        private static Player CreatePlayer(AIModel model, List<Character> characters)
        {
            string displayName;

            // ユーザー作成モデルの場合はDisplayNameを使用
            if (model is UserCreatedModel userModel)
            {
                displayName = userModel.DisplayName;
            }
            else
            {
                // ModelConfigurationServiceから表示名を取得
                var config = ModelConfigurationService.Instance.GetModelById(model.Name);
                displayName = config?.displayName ?? model.Name;
            }

            return new Player(displayName, model, characters);
        }

        /// <summary>
        /// Replay keeps the recorded player names rather than deriving them from the model, so log
        /// lines and the stored result match the battle being replayed.
        /// </summary>
        private static Player CreatePlayerForReplay(AIModel model, List<Character> characters, string playerName)
        {
            return new Player(playerName, model, characters);
        }

        /// <summary>
        /// Resolves a model name by asking each provider in a fixed order, and the first one that
        /// accepts the name wins. A name known both as a user-created model and as an OpenAIModels
        /// entry therefore resolves to the user-created one. Only ArgumentException is caught, so
        /// any other failure from a provider propagates to the caller.
        /// </summary>
        private static AIModel GetModelByName(string modelName)
        {
            // Try each provider in order; each Get() throws ArgumentException when it does not recognize the name.
            try
            {
                return UserCreatedModels.Get(modelName);
            }
            catch (ArgumentException) { }

            try
            {
                return OpenAIModels.Get(modelName);
            }
            catch (ArgumentException) { }

            try
            {
                return AnthropicModels.Get(modelName);
            }
            catch (ArgumentException) { }

            try
            {
                return OllamaModels.Get(modelName);
            }
            catch (ArgumentException) { }

            try
            {
                return GoogleModels.Get(modelName);
            }
            catch (ArgumentException) { }

            try
            {
                return XAIModels.Get(modelName);
            }
            catch (ArgumentException) { }

            // Reached only when all six providers rejected the name. Main does not catch this, so
            // an unknown model name aborts the battle before GameManager is built.
            throw new ArgumentException($"Model '{modelName}' not found in any provider");
        }

        /// <summary>
        /// ゲーム実行のメインエントリポイント。
        /// </summary>
        /// <param name="args">コマンドライン引数（現在は未使用）</param>
        /// <param name="cancellationToken">キャンセレーショントークン</param>
        /// <returns>非同期タスク</returns>
        public static async Task Main(string[] args, CancellationToken cancellationToken = default)
        {
#pragma warning disable SYSLIB0014 // 型またはメンバーが旧型式です
            // GitHub Actions環境の検出
            var isGitHubActions = Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true";

            // When GITHUB_ACTIONS is exactly "true", the database lives in the system temp folder.
            // Otherwise it lives in Unity's persistentDataPath.
            string dbBasePath;
            if (isGitHubActions)
            {
                // GitHub Actions環境では一時フォルダにSQLiteデータベースを作成
                dbBasePath = Path.GetTempPath();
                CustomLogger.Log("[GameRunner] GitHub Actions環境でSQLiteを使用します");
            }
            else
            {
                dbBasePath = Application.persistentDataPath;
            }

            // CreateDirectory does nothing when the folder already exists, so this is safe to call
            // on every run before the database file is opened.
            Directory.CreateDirectory(dbBasePath);
            var dbPath = Path.Combine(dbBasePath, "game_for_ai.db");
            // The second argument tells sqlite-net to store DateTime values as ticks. The same
            // connection is handed to AIClient every turn and is closed at the end of Main.
            var database = new SQLiteAsyncConnection(dbPath, true);
            // Table creation and loading user-created models happen only in normal mode. A replay
            // expects the tables from the recorded battle to exist already.
            if (!SceneTransitionData.IsReplayMode)
            {
                try
                {
                    await database.CreateTableAsync<BattleResult>(CreateFlags.None);
                }
                catch (SQLiteException ex)
                {
                    // Errors whose message contains one of these two phrases are treated as
                    // harmless schema conflicts on a table that already exists. Any other SQLite
                    // error is rethrown and stops Main.
                    if (ex.Message.Contains("already exists") || ex.Message.Contains("Cannot add a PRIMARY KEY"))
                    {
                        // テーブルが既に存在するか、制約エラーの場合は無視
                    }
                    else
                    {
                        throw;
                    }
                }

                // Config テーブルの作成
                try
                {
                    await database.CreateTableAsync<Config>(CreateFlags.None);
                }
                catch (SQLiteException ex)
                {
                    if (ex.Message.Contains("already exists") || ex.Message.Contains("Cannot add a PRIMARY KEY"))
                    {
                        // テーブルが既に存在するか、制約エラーの場合は無視
                    }
                    else
                    {
                        throw;
                    }
                }

                // AI リクエスト/レスポンス統計テーブルの作成
                try
                {
                    await database.CreateTableAsync<AIRequestResponse>(CreateFlags.None);
                }
                catch (SQLiteException ex)
                {
                    if (ex.Message.Contains("already exists") || ex.Message.Contains("Cannot add a PRIMARY KEY"))
                    {
                        // テーブルが既に存在するか、制約エラーの場合は無視
                    }
                    else
                    {
                        throw;
                    }
                }

                // ユーザー作成モデルテーブルの作成
                try
                {
                    await database.CreateTableAsync<UserAIModel>(CreateFlags.None);
                }
                catch (SQLiteException ex)
                {
                    if (ex.Message.Contains("already exists") || ex.Message.Contains("Cannot add a PRIMARY KEY"))
                    {
                        // テーブルが既に存在するか、制約エラーの場合は無視
                    }
                    else
                    {
                        throw;
                    }
                }

                // UserCreatedModelsの初期化（非同期でロード）
                await UserCreatedModels.InitializeAsync(database);
            }

            // Keys come from environment variables on CI and from the Config table elsewhere. A
            // missing Config row yields an empty string rather than null, because
            // GetConfigValueAsync returns "" in that case.
            string openaiApiKey, anthropicApiKey, googleApiKey, xaiApiKey;

            if (isGitHubActions)
            {
                // GitHub Actions環境では環境変数から直接取得
                openaiApiKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
                anthropicApiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
                googleApiKey = Environment.GetEnvironmentVariable("GOOGLE_API_KEY");
                xaiApiKey = Environment.GetEnvironmentVariable("XAI_API_KEY");
            }
            else
            {
                // 通常の環境ではデータベースから取得
                openaiApiKey = await GetConfigValueAsync(database, "openai_api_key");
                anthropicApiKey = await GetConfigValueAsync(database, "anthropic_api_key");
                googleApiKey = await GetConfigValueAsync(database, "google_api_key");
                xaiApiKey = await GetConfigValueAsync(database, "xai_api_key");
            }
            // Read once per battle and stored with the BattleResult row. When git cannot be run,
            // the value is "N/A".
            var commitId = GetGitCommitId();

            string battleId = string.Empty;
            // Replay needs both the flag and a stored battle ID. With only the flag set, this
            // falls through to the normal branch and a fresh ID is generated.
            if (SceneTransitionData.IsReplayMode && !string.IsNullOrEmpty(SceneTransitionData.ReplayBattleId))
            {
                battleId = SceneTransitionData.ReplayBattleId;
                // Throws when the recorded battle cannot be loaded, which ends Main before any
                // characters are created.
                await InitializeReplayMode(database, battleId);
                BattleScene.SetBattleId(battleId);

                // バトルログの初期化（再生モードでも必要）
                GameForAILogic.GameLogic.BattleMessage.Initialize($"BattleLog_{battleId}");
                GameForAILogic.GameLogic.BattleMessage.Clear();

                CustomLogger.Log($"[GameRunner] 再現モード開始: BattleId={battleId}");
            }
            else
            {
                // The ID is the 14-digit local timestamp followed by a random number from 1000 to
                // 9999, so it is always 18 characters long. Two battles started in the same second
                // differ only by that random suffix.
                battleId = $"{DateTime.Now:yyyyMMddHHmmss}{new System.Random().Next(1000, 10000)}";

                // 通常モードで再生システムも初期化（全試合記録のため）
                ReplayManager.InitializeNormalMode(battleId);

                // バトルログの初期化
                GameForAILogic.GameLogic.BattleMessage.Initialize($"BattleLog_{battleId}");
                GameForAILogic.GameLogic.BattleMessage.Clear();
            }

            // 再現モード以外では BattleId を設定
            if (!SceneTransitionData.IsReplayMode)
            {
                BattleScene.SetBattleId(battleId);
            }

            // 1. キャラクターの準備
            var allCharacters = BattleScene.CreateInitialCharacters(); // BattleSceneから初期キャラクターを作成
            // Draws three distinct characters. With the three drawn for Player B below, the pool
            // from CreateInitialCharacters needs at least six, or GetRandomCharacters throws
            // ArgumentException.
            var playerACharacters = GetRandomCharacters(allCharacters, 3); // ランダムに3人選択
            // PlayerAのモデルを設定ファイルまたは保存済み設定から取得
            string playerAModelName;
            // The model name comes from the scene hand-off first, then from the Config table. If
            // neither has one, the default is written to Config so the next run reads it from
            // there.
            if (!string.IsNullOrEmpty(SceneTransitionData.PlayerAModelName))
            {
                playerAModelName = SceneTransitionData.PlayerAModelName;
            }
            else if (database != null)
            {
                playerAModelName = await GetConfigValueAsync(database, "ai_model_player_a");
                if (string.IsNullOrEmpty(playerAModelName))
                {
                    // デフォルト値をデータベースに保存
                    playerAModelName = "gpt-4.1-mini";
                    await SetConfigValueAsync(database, "ai_model_player_a", playerAModelName);
                }
            }
            else
            {
                // フォールバックのデフォルト値
                playerAModelName = "gpt-4.1-mini";
            }

            string playerBModelName;
            if (!string.IsNullOrEmpty(SceneTransitionData.PlayerBModelName))
            {
                playerBModelName = SceneTransitionData.PlayerBModelName;
            }
            else if (database != null)
            {
                playerBModelName = await GetConfigValueAsync(database, "ai_model_player_b");
                if (string.IsNullOrEmpty(playerBModelName))
                {
                    // デフォルト値をデータベースに保存
                    playerBModelName = "gpt-4.1-nano";
                    await SetConfigValueAsync(database, "ai_model_player_b", playerBModelName);
                }
            }
            else
            {
                // フォールバックのデフォルト値
                playerBModelName = "gpt-4.1-nano";
            }
            // A model object supplied by the scene, or set by InitializeReplayMode during replay,
            // takes priority. Only otherwise is the name resolved through the providers.
            var playerAModel = SceneTransitionData.PlayerAModel ?? GetModelByName(playerAModelName);
            // 再生モードの場合はプレイヤー名を置き換え
            if (SceneTransitionData.IsReplayMode && !string.IsNullOrEmpty(SceneTransitionData.ReplayPlayerAName))
            {
                _playerA = CreatePlayerForReplay(playerAModel, playerACharacters, SceneTransitionData.ReplayPlayerAName);
            }
            else
            {
                _playerA = CreatePlayer(playerAModel, playerACharacters);
            }

            // Except uses the characters' default equality. Player B is therefore drawn from the
            // characters not already given to Player A, and the two teams never share an instance.
            var remainingCharacters = allCharacters.Except(playerACharacters).ToList();
            var playerBCharacters = GetRandomCharacters(remainingCharacters, 3); // 残りからランダムに3人選択
            var playerBModel = SceneTransitionData.PlayerBModel ?? GetModelByName(playerBModelName);
            // 再生モードの場合はプレイヤー名を置き換え
            if (SceneTransitionData.IsReplayMode && !string.IsNullOrEmpty(SceneTransitionData.ReplayPlayerBName))
            {
                _playerB = CreatePlayerForReplay(playerBModel, playerBCharacters, SceneTransitionData.ReplayPlayerBName);
            }
            else
            {
                _playerB = CreatePlayer(playerBModel, playerBCharacters);
            }

            // 2. ゲーム管理インスタンス化
            _gameManager = new GameManager(_playerA, _playerB);

            // プレイヤー名を表示クラスに設定
            BattleScene.SetPlayerNames(_playerA.Name, _playerB.Name);

            // プレイヤープロバイダーを設定（画像解像度のフォールバック判定に使用）
            BattleScene.SetPlayerProviders(_playerA.AIModel.Name, _playerB.AIModel.Name);

            // キャラクター情報表示
            BattleScene.DisplayBattleCharacters(_playerA.Characters, _playerB.Characters);

            // 後攻ボーナス: 後攻プレイヤーのキャラクター1人をレベル2でスタート
            var secondPlayer = _gameManager.IsTeamATurn ? _playerB : _playerA;
            foreach (var bonusCharacter in secondPlayer.Characters.OrderBy(c => ReplayableRandom.Next()).Take(1))
            {
                GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("後攻ボーナス: {0} がレベル2でスタート！", bonusCharacter.Name));
                bonusCharacter.LevelUp();
            }

            // VS演出を表示（完了を待つ）
            var animationComplete = new TaskCompletionSource<bool>();
            // Both branches start the VS coroutine. Outside Unity mode the completion source is
            // set right away, so the await continues without waiting. In Unity mode the await
            // waits until the coroutine calls SetResult.
            if (!UnityViewManager.IsUnityMode)
            {
                BattleScene.RunCoroutine(PlayVSAnimationWithCompletion(_playerA.Name, _playerB.Name, animationComplete));
                animationComplete.TrySetResult(true);
            }
            else
            {
                BattleScene.RunCoroutine(PlayVSAnimationWithCompletion(_playerA.Name, _playerB.Name, animationComplete));
                UnityViewManager.PlaySE(null);
            }
            // Blocks Main until the VS animation allows the battle to start. Cancellation is
            // checked only after this await returns.
            await animationComplete.Task;

            // キャンセレーションチェック
            if (cancellationToken.IsCancellationRequested)
            {
                CustomLogger.Log("[GameRunner] 戦闘開始前にゲームがキャンセルされました");
                return;
            }

            // The phase must be DuringBattle before the start message is added, so that message is
            // logged as part of the battle.
            _gameManager.SetBattlePhase(BattlePhase.DuringBattle); // Set battle phase to DuringBattle BEFORE logging battle start
            GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("戦闘開始！"));
            _gameManager.ShowTurnInfo(); // 戦闘開始とターン1の開始を一つの演出として表示

            // バトル開始ログを送信（1回限り）
            await SendBattleStartLogAsync(_playerA, _playerB);

            // Each pass is one side's turn. IsGameOver is checked here and again after every
            // executed action, so a knockout mid-turn ends the loop without calling EndTurn.
            while (!_gameManager.IsGameOver())
            {
                // Check global turn limit before each turn
                if (_gameManager.CurrentTurn >= 100)
                {
                    CustomLogger.Log($"[GameRunner] 最大ターン数 ({100}) に到達しました");
                    GameForAILogic.GameLogic.BattleMessage.Add($"最大ターン数 ({100}) に到達したため、引き分けとします");
                    break;
                }

                // キャンセレーションシグナルチェック
                if (cancellationToken.IsCancellationRequested)
                {
                    CustomLogger.Log("[GameRunner] キャンセレーショントークンによりゲームがキャンセルされました");
                    return;
                }

                Player currentPlayer = _gameManager.GetCurrentTeam();
                Player opposingPlayer = _gameManager.GetOpposingTeam();

                // ランダムなアクション候補を取得
                var randomActions = _gameManager.GetRandomAvailableActions(4);
                // The candidate descriptions are joined with CRLF into the action list text sent
                // to the model.
                var selectedActionMessages = string.Join("\r\n", randomActions.Select(c => c.GetDescription()));

                // アクションカードを表示
                BattleScene.ShowActionCards(randomActions, _gameManager.IsTeamATurn);

                JsonData thisTurnDecision = null;

                var elapsed = new Stopwatch();
                elapsed.Start();
                // AIクライアント作成
                var aiClient = new AIClient(openaiApiKey, anthropicApiKey, googleApiKey, xaiApiKey, battleId, database);

                // AIに行動決定を依頼（現在のターン数と行動済み状態も含める）
                var turnNumber = (decimal)_gameManager.CurrentTurn / 2.0m;
                BattleScene.StartAIThinkingGlow(_gameManager.IsTeamATurn);
                string aiDecision = null;
                try
                {
                    aiDecision = await aiClient.SendMessageAsync(
                        currentPlayer.AIModel,
                        currentPlayer.GetStatusForAI(),
                        opposingPlayer.GetStatusForAI(),
                        selectedActionMessages,
                        turnNumber, true, currentPlayer.Name
                        );
                }
                catch (Exception ex)
                {
                    // AIリクエスト中にキャンセレーションが要求された場合
                    if (cancellationToken.IsCancellationRequested)
                    {
                        CustomLogger.Log("[GameRunner] AIリクエストがキャンセルされました");
                        return;
                    }
                    throw; // その他のエラーは再スロー
                }

                // JSONのパースを先に実行
                try
                {
                    // A parse exception is logged and not rethrown, so one malformed reply costs
                    // the player their turn instead of ending the battle.
                    thisTurnDecision = GameForLmJsonParser.Parse(aiDecision);
                }
                catch (Exception ex)
                {
                    CustomLogger.LogError($"[GameRunner] JSONパースエラー - プレイヤー: {currentPlayer.Name}, エラー: {ex.Message}");
                    thisTurnDecision = null;
                }
                elapsed.Stop();

                // A missing reply, a parse failure or a reply without an actions array all become
                // an empty action list. Every living character of that side then goes through the
                // no-action handling below.
                if (thisTurnDecision == null || thisTurnDecision.actions == null)
                {
                    CustomLogger.LogError($"[GameRunner] AIの応答が不正です。プレイヤー: {currentPlayer.Name}");
                    thisTurnDecision = new JsonData
                    {
                        actions = new ActionData[0], // 空のアクション配列
                    };
                }

                BattleScene.StopAIThinkingGlow(_gameManager.IsTeamATurn, thisTurnDecision?.strategy);

                // バトルログ: アクション選択と詳細をセットにして表示
                if (thisTurnDecision.actions != null && thisTurnDecision.actions.Length > 0)
                {
                    foreach (var action in thisTurnDecision.actions)
                    {
                        var actor = currentPlayer.Characters.FirstOrDefault(c => c.Id == action.character_id);
                        var actionChoice = randomActions.FirstOrDefault(c => c.Id == action.action_id);
                        var target = currentPlayer.Characters.FirstOrDefault(c => c.Id == action.target_id) ?? opposingPlayer.Characters.FirstOrDefault(c => c.Id == action.target_id);

                        if (actor != null && actionChoice != null)
                        {
                            var targetInfo = target != null ? $" → {target.Name}" : "";
                            GameForAILogic.GameLogic.BattleMessage.AddWithoutUnityDisplay($"   {actor.Name}: {actionChoice.Name}{targetInfo}");
                        }
                    }
                }

                // 複数のカードを同時にアニメーション表示

                // アニメーション対象のアクションIDキャラクターIDを収集
                var selectedActionIds = new List<string>();
                var actors = new List<Character>();

                // The two lists stay parallel, with one entry per reply action. An unknown
                // character_id adds null to actors so that the indexes keep matching
                // selectedActionIds.
                if (thisTurnDecision.actions != null)
                {
                    foreach (var action in thisTurnDecision.actions)
                    {
                        selectedActionIds.Add(action.action_id);
                        var actor = currentPlayer.Characters.FirstOrDefault(c => c.Id == action.character_id);
                        actors.Add(actor);
                    }
                }

                // カードアニメーションを実行（完了を待つ）
                var animationTask = new TaskCompletionSource<bool>();
                BattleScene.RunCoroutine(AnimateActionCardsCoroutine(selectedActionIds, actors, animationTask));
                // Outside Unity mode the completion source is set immediately, as with the VS
                // animation, so the await does not hold up the simulation.
                if (!UnityViewManager.IsUnityMode)
                {
                    animationTask.TrySetResult(true);
                }
                await animationTask.Task;

                // These track, per turn: who acted successfully, who was revived this turn, and
                // the last failure reason for each character.
                var actedCharacterIds = new HashSet<string>();
                var revivedThisTurnIds = new HashSet<string>();
                var failedActionReasons = new Dictionary<string, NoActionReason>();

                // JSONからアクションが選択された
                if (thisTurnDecision.actions != null)
                {
                    // Reply actions run in the order given. A character ID that already acted
                    // successfully is skipped with a message, so each character acts at most once
                    // per turn.
                    foreach (var action in thisTurnDecision.actions)
                    {
                        if (_gameManager.IsGameOver()) break;

                        // actionsからキャラクター、アクション、ターゲットIDを取得
                        Character actor;
                        Character target;
                        actor = currentPlayer.Characters.FirstOrDefault(c => c.Id == action.character_id);
                        // The action is looked up only among this turn's candidates, so an ID for
                        // an action that exists but was not offered counts as not found.
                        BaseAction actionToExecute = randomActions.FirstOrDefault(c => c.Id == action.action_id);

                        target = currentPlayer.Characters.FirstOrDefault(c => c.Id == action.target_id) ?? opposingPlayer.Characters.FirstOrDefault(c => c.Id == action.target_id);

                        if (actor == null)
                        {
                            GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("指定されたキャラクター ID '{0}' が見つかりません。", action.character_id));
                            continue;
                        }

                        // 既にこのターンで行動している場合はスキップ
                        if (actedCharacterIds.Contains(action.character_id))
                        {
                            GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("{0} は既にこのターンで行動しています。", actor.Name));
                            continue;
                        }

                        if (actionToExecute == null)
                        {
                            GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("指定されたアクション ID '{0}' が見つかりません。", action.action_id));
                            continue;
                        }

                        // Check if this action has already been used this turn (skip for normal_attack which can always be used)
                        if (actionToExecute.Id != "normal_attack" && _gameManager.IsActionUsedThisTurn(actionToExecute.Id))
                        {
                            continue; // Skip if already used this turn
                        }

                        // TargetTypeに応じてターゲットキャラクターを決定
                        if (actionToExecute.TargetType != TargetType.Default && actionToExecute.TargetType != TargetType.Single)
                        {
                            List<Character> targetCharacters = null;
                            switch (actionToExecute.TargetType)
                            {
                                case TargetType.AllEnemies:
                                    targetCharacters = opposingPlayer.Characters.Where(c => c.IsAlive).ToList();
                                    if (!targetCharacters.Any())
                                    {
                                        GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("攻撃可能な敵がいません。"));
                                        continue;
                                    }
                                    break;
                                case TargetType.AllAllies:
                                    // An AllAllyAttackAction leaves out the acting character.
                                    // Every other all-allies action includes it.
                                    if (actionToExecute is AllAllyAttackAction)
                                    {
                                        targetCharacters = currentPlayer.Characters.Where(c => c.IsAlive && c != actor).ToList();
                                    }
                                    else
                                    {
                                        targetCharacters = currentPlayer.Characters.Where(c => c.IsAlive).ToList();
                                    }

                                    // An empty ally list skips the action unless it is a
                                    // HealAction, which still runs with an empty list.
                                    if (!targetCharacters.Any() && !(actionToExecute is HealAction))
                                    {
                                        GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("対象となる味方がいません。"));
                                        continue;
                                    }
                                    break;
                                // No emptiness check here. This action runs even when no living
                                // character is left on either side.
                                case TargetType.AllCharacters:
                                    targetCharacters = currentPlayer.Characters.Concat(opposingPlayer.Characters)
                                        .Where(c => c.IsAlive).ToList();
                                    break;
                            }

                            // 全体対象アクションを実行（PlayNoActionAnimationは呼ばれない）
                            if (targetCharacters != null)
                            {
                                var allTargetsResult = await _gameManager.ExecuteAllTargetsActionAsync(actor, targetCharacters, actionToExecute);
                                // Mark action as used if it succeeded AND it's not normal_attack
                                if (allTargetsResult.Success && actionToExecute.Id != "normal_attack")
                                {
                                    _gameManager.MarkActionAsUsed(actionToExecute.Id);
                                }
                                if (!allTargetsResult.Success && allTargetsResult.FailureReason.HasValue)
                                {
                                    // The latest failure for a character overwrites any earlier
                                    // one. The value later chooses the no-action animation and
                                    // message.
                                    failedActionReasons[action.character_id] = allTargetsResult.FailureReason.Value;
                                }
                            }
                        }
                        else // 個別ターゲットアクションの場合
                        {
                            if (target == null)
                            {
                                GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("指定されたターゲット ID '{0}' が見つかりません。", action.target_id));
                                continue;
                            }

                            // The revive is recorded before the action runs, while the target is
                            // still dead, and whether or not the action succeeds. The no-action
                            // pass then leaves that character alone this turn.
                            if (actionToExecute is ReviveAction && !target.IsAlive)
                            {
                                revivedThisTurnIds.Add(target.Id);
                            }

                            // アクションを実行（ここでPlayNoActionAnimationが呼ばれる）
                            var result = await _gameManager.ExecutePlayerActionAsync(actor, target, actionToExecute);
                            // Mark action as used if it succeeded AND it's not normal_attack
                            if (result.Success && actionToExecute.Id != "normal_attack")
                            {
                                _gameManager.MarkActionAsUsed(actionToExecute.Id);
                            }
                            if (!result.Success && result.FailureReason.HasValue)
                            {
                                failedActionReasons[action.character_id] = result.FailureReason.Value;
                            }
                        }

                        // 失敗していなければ行動済みとする
                        if (!failedActionReasons.ContainsKey(action.character_id))
                        {
                            actedCharacterIds.Add(action.character_id);
                        }

                        // Unity mode only: wait between actions but not during replay
                        if (UnityViewManager.IsUnityMode && !ReplayManager.IsReplayMode)
                        {
                            // Spaces actions 1.5 seconds apart in live Unity play. If cancellation
                            // is requested, Task.Delay throws TaskCanceledException out of Main
                            // instead of returning.
                            await Task.Delay(1500, cancellationToken);
                        }

                        if (_gameManager.IsGameOver()) break;
                    }
                }

                // 行動できなかったキャラクターがいた場合は、PlayNoActionAnimationを実行
                if (!_gameManager.IsGameOver())
                {
                    // このターンに行動しなかったキャラクターを処理
                    var charactersWithoutAction = currentPlayer.Characters.Where(c => c.IsAlive).ToList();
                    // Any living character that neither acted nor was revived gets a no-action
                    // animation. Skipped reply entries record no reason, so those characters fall
                    // back to NoActionReason.None.
                    foreach (var character in charactersWithoutAction)
                    {
                        if (!actedCharacterIds.Contains(character.Id) && !revivedThisTurnIds.Contains(character.Id))
                        {
                            NoActionReason reason = failedActionReasons.ContainsKey(character.Id) ? failedActionReasons[character.Id] : NoActionReason.None;
                            // A DeadTarget failure gets no animation, message or sound here.
                            if (reason == NoActionReason.DeadTarget)
                            {
                                continue;
                            }
                            character.PlayNoActionAnimation(reason);

                            if (UnityViewManager.IsUnityMode && !ReplayManager.IsReplayMode)
                            {
                                await Task.Delay(200, cancellationToken);
                            }

                            // InsufficientMp plays only its animation. InvalidAction logs the
                            // invalid-action message. Every other reason logs the "no proper
                            // instruction" message, with an emoji prefix outside Unity mode.
                            if (reason != NoActionReason.InsufficientMp)
                            {
                                var message = reason == NoActionReason.InvalidAction ?
                                LocalizationDictionary.Get("{0} の行動が無効だった", character.Name)
                                : UnityViewManager.IsUnityMode ? LocalizationDictionary.Get("{0} にはちゃんとした指示がこなかった", character.Name) :
                                LocalizationDictionary.Get("😵 {0} にはちゃんとした指示がこなかった", character.Name);
                                GameForAILogic.GameLogic.BattleMessage.Add(message);
                            }

                            // The sound effect plays only when the character had no recorded
                            // failure at all.
                            if (reason == NoActionReason.None)
                            {
                                UnityViewManager.PlaySE("gravity_magic1");
                            }

                            if (UnityViewManager.IsUnityMode && !ReplayManager.IsReplayMode)
                            {
                                await Task.Delay(800, cancellationToken);
                            }
                        }
                    }

#pragma warning restore SYSLIB0014 // 型またはメンバーが旧型式です

                    // Called only when the game is still running, which passes play to the other
                    // side. When a side is wiped out mid-turn, the turn is never ended.
                    _gameManager.EndTurn();
                }

                thisTurnDecision = null;
            }

            // Reached through IsGameOver, through the turn cap, or through the cancellation checks
            // that return early. Cancellations never get here, so they never save a result.
            GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("戦闘終了！"));
            _gameManager.SetBattlePhase(BattlePhase.PostBattle);
            var winningTeam = _gameManager?.GetWinningTeam();

            // バトル終了ログを送信（1回限り）
            await SendBattleEndLogAsync(winningTeam);

            // 勝者がいる場合はゲーム終了の音を再生
            if (winningTeam != null)
            {
                UnityViewManager.PlaySE("waaa_pachipachi");
            }

            // The loser is simply the other player. FirstPlayerName always stores Player A's name,
            // and InitializeReplayMode later reads it back to rebuild the same seating.
            Player looserTeam = null;
            if (winningTeam != null)
            {
                GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("勝利プレイヤー: 「{0}」", winningTeam.Name));
                looserTeam = (winningTeam == _playerA) ? _playerB : _playerA;

                // ゲーム結果をデータベースに保存
                var battleResult = new BattleResult
                {
                    BattleId = battleId,
                    WinnerName = winningTeam.Name,
                    LoserName = looserTeam.Name,
                    Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    CommitId = commitId,
                    FirstPlayerName = _playerA.Name,
                };

                // A result row is written only when there is a winner, and also when running in
                // replay mode. A draw stores nothing.
                if (database != null)
                {
                    await database.InsertAsync(battleResult);
                }
            }
            else
            {
                GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("引き分け、または予期せぬ終了です。"));
            }

            GameForAILogic.GameLogic.BattleMessage.Add(LocalizationDictionary.Get("Game simulation finished."));
            GameForAILogic.GameLogic.BattleMessage.SaveMessages();
            // The result line is built from the same winner check as above, so a battle with no
            // winner ends with the draw-or-unexpected text.
            string resultMessage;
            if (winningTeam != null)
            {
                resultMessage = LocalizationDictionary.Get("{0} 勝利！", winningTeam.Name);
            }
            else
            {
                resultMessage = LocalizationDictionary.Get("ゲームは引き分け、または予期せぬ形で終了しました。");
            }
            GameForAILogic.GameLogic.BattleMessage.Add(resultMessage);

            Console.WriteLine($"\n📊 {resultMessage}");
            Console.WriteLine($"🏆 総ターン数: {_gameManager.CurrentTurn}");
            Console.WriteLine("✅ GameRunner.Main完了");

            // データベース接続をクローズ
            if (database != null)
            {
                // A failure to close is logged and not rethrown, so Main still completes normally
                // after the battle.
                try
                {
                    await database.CloseAsync();
                }
                catch (Exception ex)
                {
                    CustomLogger.LogError($"[GameRunner] データベースクローズエラー: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 再生モードを初期化します
        /// </summary>
        /// <param name="database">データベース接続</param>
        /// <param name="battleId">復現するBattleID</param>
        /// <returns>非同期タスク</returns>
        private static async Task InitializeReplayMode(SQLiteAsyncConnection database, string battleId)
        {
            // Every failure here is logged and rethrown. The caller then stops instead of playing
            // a new random battle under the replay ID.
            try
            {
                // BattleHistoryManagerを使用してバトル結果を取得
                var battleResult = await BattleHistoryManager.GetBattleDetailsAsync(database, battleId);
                // A failed start throws, so Main stops instead of playing a fresh battle.
                if (battleResult == null)
                {
                    throw new InvalidOperationException($"BattleID {battleId} のバトル結果が見つかりません");
                }

                // 再生モードを初期化
                bool initResult = await ReplayManager.InitializeReplayModeAsync(battleId, database);
                if (!initResult)
                {
                    throw new InvalidOperationException("再生モードの初期化に失敗しました");
                }

                // 記録されたAIレスポンスから元のプレイヤー情報を取得
                var aiResponses = await BattleHistoryManager.GetBattleAIResponsesAsync(database, battleId);
                var battleDetails = await BattleHistoryManager.GetBattleDetailsAsync(database, battleId);

                // 元のプレイヤー情報が記録されている場合はそれを使って再現
                if (battleDetails?.FirstPlayerName != null)
                {
                    // 再生モード用のダミーモデルを設定（実際のAPI呼び出しは行わない）
                    SceneTransitionData.PlayerAModel = OpenAIModels.Get("gpt-4o-mini");
                    SceneTransitionData.PlayerBModel = OpenAIModels.Get("gpt-4o-mini");

                    // 元のプレイヤー名を使用
                    SceneTransitionData.ReplayPlayerAName = battleDetails.FirstPlayerName;

                    // PlayerBの名前を記録から取得
                    var playerNames = aiResponses.Select(r => r.PlayerName).Distinct().ToList();
                    // Player B's name is taken as the first distinct responder name that is not
                    // Player A's. When there is none (a model against itself, or no responses from
                    // B), it is the stored result's other player.
                    var playerBName = playerNames.FirstOrDefault(name => name != battleDetails.FirstPlayerName)
                        ?? (battleDetails.WinnerName == battleDetails.FirstPlayerName ? battleDetails.LoserName : battleDetails.WinnerName);

                    // Null is possible only when the fallback also yields null, meaning the stored
                    // winner or loser name is missing. Main then keeps the name CreatePlayer
                    // derives from the model.
                    if (playerBName != null)
                    {
                        SceneTransitionData.ReplayPlayerBName = playerBName;
                        CustomLogger.Log($"[GameRunner] 再現モード: プレイヤー設定 A={battleDetails.FirstPlayerName}, B={playerBName}");
                    }
                    else
                    {
                        CustomLogger.LogError("再現モード: PlayerBの名前が見つかりません");
                    }
                }
                else
                {
                    CustomLogger.LogError("再現モード: FirstPlayerNameが設定されていません");
                }
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"再生モード初期化エラー: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Throws on a null list, a count of zero or less, or a list shorter than count. Otherwise
        /// it returns exactly count distinct items.
        /// </summary>
        private static List<Character> GetRandomCharacters(List<Character> characters, int count)
        {
            if (characters is null)
            {
                throw new ArgumentNullException(nameof(characters));
            }

            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "Count must be greater than zero.");
            }

            if (characters.Count < count)
            {
                throw new ArgumentException("Not enough characters to select from.", nameof(characters));
            }
#pragma warning disable CA5394 // セキュリティ敏感でないコンテキストでの弱乱数ジェネレータの使用
            // Orders by a fresh ReplayableRandom draw per item and takes the first count. The
            // draws come from the same generator as the second-player bonus, so the order of these
            // calls affects the picks.
            return characters.OrderBy(c => ReplayableRandom.Next()).Take(count).ToList();
#pragma warning restore CA5394 // セキュリティ敏感でないコンテキストでの弱乱数ジェネレータの使用
        }

        /// <summary>
        /// データベースから設定値を取得します
        /// </summary>
        /// <param name="database">データベース接続</param>
        /// <param name="key">設定キー</param>
        /// <returns>設定値（存在しない場合は空文字列）</returns>
        private static async Task<string> GetConfigValueAsync(SQLiteAsyncConnection database, string key)
        {
            // An empty string stands for both a missing row and a failed query. Callers treat an
            // empty value as unset.
            try
            {
                var config = await database.Table<Config>().Where(c => c.Key == key).FirstOrDefaultAsync();
                return config?.Value ?? "";
            }
            catch (Exception ex)
            {
                // テーブルが存在しない場合など
                CustomLogger.Log($"設定キー '{key}' の値取得エラー: {ex.Message}。空文字列を使用します。");
                return "";
            }
        }

        /// <summary>
        /// データベースに設定値を保存します
        /// </summary>
        /// <param name="database">データベース接続</param>
        /// <param name="key">設定キー</param>
        /// <param name="value">保存する値</param>
        /// <returns>保存完了を示すタスク</returns>
        private static async Task SetConfigValueAsync(SQLiteAsyncConnection database, string key, string value)
        {
            try
            {
                // An update-or-insert keyed on Key. An existing row is changed in place, otherwise
                // a new row is added.
                var config = await database.Table<Config>().Where(c => c.Key == key).FirstOrDefaultAsync();
                if (config != null)
                {
                    config.Value = value;
                    await database.UpdateAsync(config);
                }
                else
                {
                    config = new Config { Key = key, Value = value };
                    await database.InsertAsync(config);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed save leaves the default in effect for this
                // run alone.
                CustomLogger.LogError($"設定キー '{key}' の値保存エラー: {ex.Message}");
            }
        }
        private static string GetGitCommitId()
        {
            try
            {
                // Asks git for the abbreviated HEAD hash, run from the application's base
                // directory.
                var processInfo = new ProcessStartInfo("git", "rev-parse --short HEAD")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                };

                using (var process = Process.Start(processInfo))
                {
                    if (process == null)
                    {
                        return "N/A";
                    }

                    // Reading all output before WaitForExit keeps the child from blocking on a
                    // full output pipe. If git prints nothing, for example outside a repository,
                    // the result is an empty string rather than "N/A".
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output.Trim();
                }
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"Git コミットID取得エラー: {ex.Message}");
                return "N/A";
            }
        }

        private static IEnumerator PlayVSAnimationWithCompletion(string playerAName, string playerBName, TaskCompletionSource<bool> tcs)
        {
            // Yielding the nested enumerator lets Unity run the whole VS animation before the next
            // line sets the completion source.
            yield return BattleScene.PlayVSAnimation(playerAName, playerBName);
            tcs.SetResult(true);
        }

        private static IEnumerator AnimateActionCardsCoroutine(List<string> selectedActionIds, List<Character> actors, TaskCompletionSource<bool> tcs)
        {
            yield return BattleScene.AnimateActionCards(selectedActionIds, actors);
            // SetResult, unlike TrySetResult, throws if the source is already completed.
            tcs.SetResult(true);
        }

        /// <summary>
        /// バトル開始ログを送信
        /// </summary>
        /// <param name="playerA">プレイヤーA</param>
        /// <param name="playerB">プレイヤーB</param>
        private static async Task SendBattleStartLogAsync(Player playerA, Player playerB)
        {
            try
            {
                // ユーザー識別子を取得または生成
                string userId = null;
                // The user ID is created once and kept in PlayerPrefs, so later battles on this
                // install report the same ID.
                if (PlayerPrefs.HasKey("game_log_user_id"))
                {
                    userId = PlayerPrefs.GetString("game_log_user_id");
                }
                else
                {
                    // ユーザーIDを新規生成（マシン名 + GUID）
                    userId = $"unity_user_{Environment.MachineName}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
                    PlayerPrefs.SetString("game_log_user_id", userId);
                    PlayerPrefs.Save();
                }

                if (string.IsNullOrEmpty(userId))
                {
                    return;
                }

                // プレイヤーAのモデルを代表として使用
                var representativeModel = playerA.AIModel.Name;

                var playerACharNames = string.Join(",", playerA.Characters.Select(c => c.Name));
                var playerBCharNames = string.Join(",", playerB.Characters.Select(c => c.Name));
                GameLogClient.Instance.SetUserId(userId);
                await GameLogClient.Instance.SendBattleStartAsync(representativeModel, playerACharNames, playerBCharNames);

            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"バトル開始ログの送信に失敗しました: {ex.Message}");
            }
        }

        /// <summary>
        /// バトル終了ログを送信
        /// </summary>
        /// <param name="winningTeam">勝利プレイヤー</param>
        private static async Task SendBattleEndLogAsync(Player winningTeam)
        {
            // Builds or reuses the same PlayerPrefs user ID as the start log, so both logs carry
            // the same ID.
            try
            {
                // ユーザー識別子を取得または生成
                string userId = null;
                if (PlayerPrefs.HasKey("game_log_user_id"))
                {
                    userId = PlayerPrefs.GetString("game_log_user_id");
                }
                else
                {
                    // ユーザーIDを新規生成（マシン名 + GUID）
                    userId = $"unity_user_{Environment.MachineName}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
                    PlayerPrefs.SetString("game_log_user_id", userId);
                    PlayerPrefs.Save();
                }

                if (string.IsNullOrEmpty(userId))
                {
                    return;
                }

                // 結果を判定
                string result;
                // The result is given from Player A's side: "win" if A won, "lose" if B won, and
                // "draw" when there is no winner, which includes the turn cap.
                if (winningTeam == null)
                {
                    result = "draw";
                }
                else if (winningTeam == _playerA)
                {
                    result = "win";
                }
                else
                {
                    result = "lose";
                }
                GameLogClient.Instance.SetUserId(userId);
                await GameLogClient.Instance.SendBattleEndAsync(result);

            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"バトル終了ログの送信に失敗しました: {ex.Message}");
            }
        }
    }
}
