/*
 * Builds a turn prompt for an AI player, sends it to one of several chat-style HTTP services, and
 * returns the reply text. SendMessageAsync loads a language-specific prompt template and trims and
 * tags the battle log. It fills the template's placeholders, then routes to a per-provider method
 * that only shapes the request body, headers and JSON paths. All providers share SendApiRequest,
 * which posts through one HttpClient, parses the reply and stores an AIRequestResponse row in
 * SQLite. In replay mode, recorded responses are returned without any network call.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic; // Required for List
using System.Linq; // Required for Linq operations
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GameLogic.Database;
using GameForAILogic.GameLogic;

namespace GameLogic.AI
{
    public class AIClient
    {
        /// <summary>
        /// A single client serves every provider; SendApiRequest clears and re-applies its default
        /// headers before each post, so per-provider auth never leaks into the next request.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// A null or empty key makes only that provider's send method throw
        /// InvalidOperationException before any request is built.
        /// </summary>
        private readonly string _openAiApiKey;
        private readonly string _anthropicApiKey;
        private readonly string _googleApiKey;
        private readonly string _xaiApiKey;
        /// <summary>
        /// Stamped on every stored record and used by ValidateTurnNumberBeforeSave to find the
        /// previous record of the same battle.
        /// </summary>
        private readonly string _battleId;
        /// <summary>
        /// May be null; every insert and the turn-number check are then skipped, and a successful
        /// reply still returns normally.
        /// </summary>
        private readonly SQLite.SQLiteAsyncConnection _database;
        /// <summary>
        /// Evaluated once when the type is first used, so the Unity-mode check here is fixed for
        /// the process lifetime.
        /// </summary>
        private static readonly string PromptDirectoryPath = GetPromptDirectoryPath();
        

        // UnityモードのPromptDirectoryPathを処理
        private static string GetPromptDirectoryPath()
        {
            // Unity mode loads prompts through Resources.Load by bare name, so no directory is
            // needed.
            if (UnityViewManager.IsUnityMode)
            {
                return "";
            }

            // 通常のモード：絶対パスを使用
            string assemblyPath = System.IO.Path.GetDirectoryName(
            System.Reflection.Assembly.GetExecutingAssembly().Location);

            // Walks four directories up from the running assembly's folder into Assets/Resources,
            // so prompt files are found in the source tree when running outside Unity.
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(assemblyPath,
                "..", "..", "..", "..", "Assets", "Resources"));
        }

        /// <summary>
        /// Chains with null Google and xAI keys, so models of those two providers fail with
        /// InvalidOperationException when used through this constructor.
        /// </summary>
        public AIClient(string openAiApiKey, string anthropicApiKey, string battleId, SQLite.SQLiteAsyncConnection database)
            : this(openAiApiKey, anthropicApiKey, null, null, battleId, database) // 最後にdatabaseを追加
        {
        }

        public AIClient(string openAiApiKey, string anthropicApiKey, string googleApiKey, string xaiApiKey,
            string battleId, SQLite.SQLiteAsyncConnection database)
        {
            _openAiApiKey = openAiApiKey;
            _anthropicApiKey = anthropicApiKey;
            _googleApiKey = googleApiKey;
            _xaiApiKey = xaiApiKey;
            // The battle id is the only required argument; keys and database may be null.
            _battleId = battleId ?? throw new ArgumentNullException(nameof(battleId));
            _database = database;
            // The 120-second timeout surfaces as TaskCanceledException, which SendApiRequest turns
            // into an empty reply instead of an error.
            _httpClient = new HttpClient();

            // HTTPタイムアウトを設定（120秒）
            _httpClient.Timeout = TimeSpan.FromSeconds(120);
        }

        /// <summary>
        /// Returns the model's raw reply text. Prompt-load failures and empty replies come back as
        /// "Error:…" or "No valid response content." strings rather than exceptions, so callers
        /// must parse the text defensively.
        /// </summary>
        public async Task<string> SendMessageAsync(AIModel model, string myCharacters, string opponentCharacters,
            string availableActions, decimal turnNumber, bool isFirstPlayerInTurn, string playerName)
        {
            // decimal型のまま使用
            decimal displayTurnNumber = turnNumber;

            // 再現モードの場合、記録済みのレスポンスを返す
            if (ReplayManager.IsReplayMode)
            {
                // Lookup is keyed by the decimal turn number and player name, so a replay needs
                // the same half-turn numbering as the recorded run.
                string storedResponse = ReplayManager.GetStoredAIResponse(displayTurnNumber, playerName);
                if (storedResponse != null)
                {
                    return storedResponse;
                }
                else
                {
                    CustomLogger.LogError($"再現モード: {playerName} のターン{displayTurnNumber} の記録済み応答が見つかりません");
                    // A missing recorded reply is fatal in replay mode; falling through to a live
                    // call would make the replay diverge.
                    throw new InvalidOperationException(
                        $"再現モードで記録済み応答が見つかりません (ターン{displayTurnNumber}, {playerName})");
                }
            }

            // プロンプトファイルを読み込む
            string promptTemplate;
            if (UnityViewManager.IsUnityMode)
            {
                // Unityモード：Resourcesからプロンプトファイルを読み込み
                string promptFileName = GameSettings.CurrentLanguage == Language.Japanese
                    ? "game_play_JP"
                    : "game_play_EN";

                // Resources.Load takes the name without the .txt extension, unlike the file-system
                // branch below.
                var promptAsset = UnityEngine.Resources.Load<UnityEngine.TextAsset>(promptFileName);
                if (promptAsset == null)
                {
                    CustomLogger.LogError("プロンプトをResourcesから読み込めませんでした: " + promptFileName);
                    return "Error: Could not load prompt template from Resources.";
                }

                promptTemplate = promptAsset.text;
            }
            else
            {
                // 通常モード：ファイルシステムからプロンプトファイルを読み込み
                string promptFileName = GameSettings.CurrentLanguage == Language.Japanese
                    ? "game_play_JP.txt"
                    : "game_play_EN.txt";
                string promptPath = Path.Combine(PromptDirectoryPath, promptFileName);

                // Any I/O failure is logged and returned as an error string, so the provider call
                // is never attempted without a template.
                try
                {
                    promptTemplate = File.ReadAllText(promptPath);
                }
                catch (Exception ex)
                {
                    CustomLogger.LogError("プロンプトを読み込めませんでした: " + ex.Message);
                    return "Error: Could not load prompt template.";
                }
            }

            // ターン操作の説明用文字列
            string levelUpParams = GameSettings.GetText(
                "HP+5、MP+3、攻撃力+2、防御力+1",
                "HP+5, MP+3, Attack+2, Defense+1");

            // 保持しているバトルログ
            string stockBattleLog = "";
            // When the message store isn't initialized, {battle_history} is replaced with an empty
            // string.
            if (BattleMessage.IsInitialized)
            {
                List<string> stockBattleLogList = BattleMessage.GetMessages();
                // 新しい方から最大50行を取得
                const int maxLogCount = 50;

                // 配列の上限数を超えた場合は古いものを切り捨てる
                if (stockBattleLogList.Count > maxLogCount)
                {
                    int sliceStartIndex = stockBattleLogList.Count - maxLogCount;
                    stockBattleLogList = stockBattleLogList.Skip(sliceStartIndex).ToList();
                }

                // キャラクター名を抽出（味方/敵の識別用）
                var allyNames = ExtractCharacterNames(myCharacters);
                // Names are the first space-delimited token of each status line, so a name
                // containing spaces is only partly matched.
                var enemyNames = ExtractCharacterNames(opponentCharacters);

                // ログメッセージを加工
                var processedMessages = stockBattleLogList.Select(msg =>
                {
                    // Each log line is rewritten so the model can tell sides apart. Ally names are
                    // tagged first, then enemy names, on the same string.
                    string processedMsg = msg;

                    // 日本語と英語の判定
                    string allyTag = GameSettings.CurrentLanguage == Language.Japanese ? "（味方）" : " (ally)";
                    string enemyTag = GameSettings.CurrentLanguage == Language.Japanese ? "（敵）" : " (enemy)";

                    // 味方キャラクターの名前に（味方）を追加
                    foreach (var name in allyNames)
                    {
                        // Japanese text has no spaces between words, so a name only matches when
                        // followed by whitespace, a listed particle, punctuation or end of line.
                        // Escape keeps symbols in names literal.
                        if (GameSettings.CurrentLanguage == Language.Japanese)
                        {
                            // 日本語では助詞の前で判定
                            processedMsg = System.Text.RegularExpressions.Regex.Replace(
                                processedMsg,
                                System.Text.RegularExpressions.Regex.Escape(name) + @"(?=\s|が|に|を|は|の|で|へ|と|から|まで|より|！|。|、|$)",
                                name + allyTag
                            );
                        }
                        else
                        {
                            // 英語では単語境界で判定
                            processedMsg = System.Text.RegularExpressions.Regex.Replace(
                                processedMsg,
                                @"\b" + System.Text.RegularExpressions.Regex.Escape(name) + @"\b",
                                name + allyTag
                            );
                        }
                    }

                    // 敵キャラクターの名前に（敵）を追加
                    foreach (var name in enemyNames)
                    {
                        // Same matching rules as the ally loop. In English, word boundaries keep
                        // "Al" from matching inside "Alice".
                        if (GameSettings.CurrentLanguage == Language.Japanese)
                        {
                            // 日本語では助詞の前で判定
                            processedMsg = System.Text.RegularExpressions.Regex.Replace(
                                processedMsg,
                                System.Text.RegularExpressions.Regex.Escape(name) + @"(?=\s|が|に|を|は|の|で|へ|と|から|まで|より|！|。|、|$)",
                                name + enemyTag
                            );
                        }
                        else
                        {
                            // 英語では単語境界で判定
                            processedMsg = System.Text.RegularExpressions.Regex.Replace(
                                processedMsg,
                                @"\b" + System.Text.RegularExpressions.Regex.Escape(name) + @"\b",
                                name + enemyTag
                            );
                        }
                    }

                    // Example in English: "Alice hits Bob" with Alice an ally and Bob an enemy
                    // becomes "Alice (ally) hits Bob (enemy)".
                    return processedMsg;
                }).ToList();

                // 省略されたメッセージ数を計算
                if (stockBattleLogList.Count != BattleMessage.GetMessages().Count)
                {
                    // Compares against a fresh read of the full message list; with 70 messages and
                    // 50 kept, the header reports 20 omitted lines ahead of the tagged log.
                    int omittedCount = BattleMessage.GetMessages().Count - stockBattleLogList.Count;
                    stockBattleLog = $"これより前の{omittedCount}メッセージは省略されました\n" + string.Join("\n", processedMessages);
                }
                else
                {
                    stockBattleLog = string.Join("\n", processedMessages);
                }
            }

            // 各プレースホルダーを置き換える
            string message = promptTemplate
                .Replace("{my_characters}", myCharacters)
                .Replace("{opponent_characters}", opponentCharacters)
                .Replace("{available_actions}", availableActions)
                .Replace("{level_up_params}", levelUpParams)
                .Replace("{battle_history}", stockBattleLog)
                .Replace("{ai_name}", playerName);

            // AIRequestResponseを作成して保存
            var aiRequestResponse = new AIRequestResponse
            {
                BattleId = _battleId,
                TurnNumber = displayTurnNumber,
                PlayerName = playerName,
                Provider = model.Provider,
                ModelName = model.Name,
                RequestTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                RequestPrompt = message,
                IsSuccess = false
            };

            // Any exception from the provider methods lands in the catch below, which records the
            // failure before rethrowing.
            try
            {
                string responseContent;

                // Provider strings are matched exactly and case-sensitively against the values
                // AIModel.Provider returns.
                if (model.Provider == "OpenAI")
                {
                    responseContent = await SendToOpenAI(model.Name, message, turnNumber, isFirstPlayerInTurn, aiRequestResponse);
                }
                else if (model.Provider == "Anthropic")
                {
                    responseContent = await SendToAnthropic(model.Name, message, turnNumber, isFirstPlayerInTurn, aiRequestResponse);
                }
                else if (model.Provider == "Ollama")
                {
                    responseContent = await SendToOllama(model, message, aiRequestResponse);
                }
                else if (model.Provider == "Google")
                {
                    responseContent = await SendToGoogle(model.Name, message, aiRequestResponse);
                }
                else if (model.Provider == "XAI")
                {
                    responseContent = await SendToXAI(model.Name, message, aiRequestResponse);
                }
                else
                {
                    throw new NotSupportedException($"AI Provider {model.Provider} is not supported");
                }

                // Success rows were already inserted inside SendApiRequest; nothing more is stored
                // here.
                return responseContent;
            }
            catch (Exception ex)
            {
                // エラーが発生した場合もログを記録
                aiRequestResponse.ResponseTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Stores the failed request together with its full prompt, so it can be inspected
                // later.
                aiRequestResponse.ErrorMessage = ex.Message;
                aiRequestResponse.IsSuccess = false;

                if (_database != null)
                {
                    await _database.InsertAsync(aiRequestResponse);
                }

                // Rethrows the original exception with its stack intact after logging, so callers
                // still see the failure.
                throw;
            }
        }


        /// <summary>
        /// Sends the prompt as a single user message and reads the first choice's message content;
        /// the turn arguments are accepted but do not enter the request.
        /// </summary>
        private async Task<string> SendToOpenAI(string modelName, string message, decimal turnNumber, bool isFirstPlayerInTurn, AIRequestResponse aiRequestResponse)
        {
            if (string.IsNullOrEmpty(_openAiApiKey))
            {
                throw new InvalidOperationException("OpenAI APIキーが設定されていません");
            }

            var requestBody = new
            {
                model = modelName,
                messages = new[]
                {
                    new { role = "user", content = message }
                }
            };

            // Token counts default to 0 when the usage block is absent, so a reply without usage
            // still succeeds.
            return await SendApiRequest(
                url: "https://api.openai.com/v1/chat/completions",
                headers: new Dictionary<string, string> { { "Authorization", $"Bearer {_openAiApiKey}" } },
                requestBody: requestBody,
                responseParser: response => response["choices"]?[0]?["message"]?["content"]?.ToString(),
                tokenParser: response => (
                    response["usage"]?["prompt_tokens"]?.Value<int>() ?? 0,
                    response["usage"]?["completion_tokens"]?.Value<int>() ?? 0
                ),
                aiRequestResponse: aiRequestResponse,
                providerName: "OpenAI"
            );
        }

        /// <summary>
        /// Same single-message shape as OpenAI, but the body carries a fixed output cap of 1024
        /// tokens.
        /// </summary>
        private async Task<string> SendToAnthropic(string modelName, string message, decimal turnNumber, bool isFirstPlayerInTurn, AIRequestResponse aiRequestResponse)
        {
            if (string.IsNullOrEmpty(_anthropicApiKey))
            {
                throw new InvalidOperationException("Anthropic APIキーが設定されていません");
            }

            var requestBody = new
            {
                model = modelName,
                max_tokens = 1024,
                messages = new[]
                {
                    new { role = "user", content = message }
                }
            };

            // Authentication goes in a custom header rather than Authorization, so SendApiRequest
            // adds it as a plain header.
            return await SendApiRequest(
                url: "https://api.anthropic.com/v1/messages",
                headers: new Dictionary<string, string>
                {
                    { "x-api-key", _anthropicApiKey },
                    { "anthropic-version", "2023-06-01" }
                },
                requestBody: requestBody,
                responseParser: response => response["content"]?[0]?["text"]?.ToString(),
                tokenParser: response => (
                    response["usage"]?["input_tokens"]?.Value<int>() ?? 0,
                    response["usage"]?["output_tokens"]?.Value<int>() ?? 0
                ),
                aiRequestResponse: aiRequestResponse,
                providerName: "Anthropic"
            );
        }

        /// <summary>
        /// Shared transport for every provider. Each caller supplies the URL, headers, body and two
        /// parsers. A non-null parsed reply is timestamped, checked, inserted and returned. A
        /// timeout is stored and returned as an empty string. HTTP failures are logged, shown in a
        /// popup and thrown.
        /// </summary>
        private async Task<string> SendApiRequest<T>(
            string url,
            Dictionary<string, string> headers,
            T requestBody,
            Func<JObject, string> responseParser,
            Func<JObject, (int inputTokens, int outputTokens)> tokenParser,
            AIRequestResponse aiRequestResponse,
            string providerName)
        {
            // Clearing first removes the previous provider's headers from the shared client.
            _httpClient.DefaultRequestHeaders.Clear();

            // ヘッダーを設定
            foreach (var header in headers)
            {
                if (header.Key == "Authorization")
                {
                    // Authorization must be parsed into the typed header (for example "Bearer abc"
                    // becomes scheme "Bearer", parameter "abc"); adding it as a raw header is
                    // handled differently by HttpClient.
                    _httpClient.DefaultRequestHeaders.Authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(header.Value);
                }
                else
                {
                    _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }

            // リクエストボディをJSON化
            var jsonRequestBody = JsonConvert.SerializeObject(requestBody);
            // UTF-8 keeps Japanese prompt text intact in the JSON body.
            var content = new StringContent(jsonRequestBody, Encoding.UTF8, "application/json");

            try
            {
                // PostAsync throws TaskCanceledException when the 120-second timeout is reached,
                // and HttpRequestException when the connection fails.
                var response = await _httpClient.PostAsync(url, content);

                // 404エラーの場合、特別な処理
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();

                    // Model names containing "o3" or "o1" whose 404 body reports model_not_found
                    // get a message that carries the raw response; every other 404 gets the
                    // generic message below.
                    if (aiRequestResponse.ModelName != null &&
                        (aiRequestResponse.ModelName.Contains("o3") || aiRequestResponse.ModelName.Contains("o1")))
                    {
                        if (errorContent.Contains("model_not_found"))
                        {
                            // ユーザーが入力した名前とAPIレスポンスを並記
                            CustomLogger.LogError($"{providerName} APIエラー (404): {aiRequestResponse.ModelName}\n実際のエラーレスポンス: {errorContent}");
                            throw new Exception($"{aiRequestResponse.ModelName} モデルが見つかりません。実際のレスポンス: {errorContent}");
                        }
                    }
                    CustomLogger.LogError($"{providerName} APIエラー: 404 Not Found - {errorContent}");
                    // This is a plain Exception, so it goes to the final catch rather than the
                    // HttpRequestException one.
                    throw new Exception($"APIエラー: モデル '{aiRequestResponse.ModelName}' が見つかりません。");
                }

                // Logging happens before EnsureSuccessStatusCode because the body is unreadable
                // once the exception is thrown.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    CustomLogger.LogError($"{providerName} APIエラー (ステータス: {response.StatusCode})");
                    // Only the part before '?' is logged; for Google the query string carries the
                    // API key.
                    CustomLogger.LogError($"URL: {url.Split('?')[0]}");
                    CustomLogger.LogError($"エラーレスポンス: {errorContent}");
                }

                // エラーレスポンスの場合は例外を投げる
                response.EnsureSuccessStatusCode();

                // レスポンスを直接JObjectとして解析
                var responseText = await response.Content.ReadAsStringAsync();
                // A non-JSON success body throws here and reaches the general catch.
                var responseData = JObject.Parse(responseText);

                // The parsers use null-conditional paths, so a reply missing any expected field
                // yields null rather than an exception.
                var responseContent = responseParser(responseData);
                if (responseContent != null)
                {
                    // Usage is read only when a reply was found; null replies are neither timed
                    // nor stored.
                    var (inputTokens, outputTokens) = tokenParser(responseData);

                    // AIRequestResponseを更新
                    aiRequestResponse.ResponseTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    aiRequestResponse.RawResponse = responseText;
                    aiRequestResponse.ParsedResponse = responseContent;
                    aiRequestResponse.InputTokens = inputTokens;
                    aiRequestResponse.OutputTokens = outputTokens;
                    aiRequestResponse.IsSuccess = true;

                    // 保存前にターン番号の整合性をチェック
                    await ValidateTurnNumberBeforeSave(aiRequestResponse);

                    // データベースに保存
                    if (_database != null)
                    {
                        // A failed insert is only logged, so a valid reply is still returned and
                        // the game continues.
                        try
                        {
                            await _database.InsertAsync(aiRequestResponse);
                        }
                        catch (Exception dbEx)
                        {
                            CustomLogger.LogError($"AIレスポンスのDB保存に失敗: {dbEx.Message}");
                            // DB保存に失敗しても処理は継続
                        }
                    }
                    else
                    {
                        CustomLogger.LogWarning($"データベースがnullのため、AIレスポンスを保存できませんでした");
                    }

                    return responseContent;
                }
                else
                {
                    // This string is returned as if it were the model's reply, and no row is
                    // stored for it.
                    return "No valid response content.";
                }
            }
            catch (TaskCanceledException ex)
            {
                // A HttpClient timeout arrives as TaskCanceledException, which is why this catch
                // is placed ahead of the general one.
                CustomLogger.LogWarning($"{providerName} APIタイムアウト（120秒）: {ex.Message}");

                // タイムアウトの場合もログを記録
                aiRequestResponse.ErrorMessage = $"{providerName} APIタイムアウト（120秒）";
                aiRequestResponse.IsSuccess = false;

                if (_database != null)
                {
                    // A failed insert here throws out of the catch and reaches SendMessageAsync,
                    // which tries to store the record again.
                    await _database.InsertAsync(aiRequestResponse);
                    CustomLogger.Log($"タイムアウトしたAIリクエストをデータベースに保存しました: ID={aiRequestResponse.Id}");
                }

                // The empty string is returned so the turn can proceed; callers must treat "" as
                // "no action chosen".
                return ""; // 空のレスポンスを返して次のターンに進む
            }
            catch (HttpRequestException httpEx)
            {
                // Also reached from EnsureSuccessStatusCode for non-2xx codes other than 404. The
                // request body, including the full prompt, is logged for diagnosis.
                CustomLogger.LogError($"{providerName} HTTPエラー: {httpEx.Message}");
                CustomLogger.LogError($"URL: {url.Split('?')[0]}");
                CustomLogger.LogError($"リクエストボディ: {jsonRequestBody}");
                BattleScene.ShowErrorPopup($"{providerName} API接続エラー:\n{httpEx.Message}");
                // Wraps the original as the inner exception, so the status detail is kept and the
                // message names the provider.
                throw new Exception($"{providerName} APIへの接続に失敗しました: {httpEx.Message}", httpEx);
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"{providerName} APIエラー: {ex.Message}");
                BattleScene.ShowErrorPopup($"{providerName} APIエラー:\n{ex.Message}");
                // Covers the 404 exceptions thrown above and JSON parse errors; the caller's catch
                // then records them.
                throw;
            }
        }

        /// <summary>
        /// Only logs mismatches; the record is saved regardless. It runs before the insert, so the
        /// newest stored row is the previous turn.
        /// </summary>
        private async Task ValidateTurnNumberBeforeSave(AIRequestResponse currentRecord)
        {
            if (_database == null) return;

            try
            {
                // 前回のレコードを取得（同じBattleId内で最後のレコード）
                var previousRecords = await _database.QueryAsync<AIRequestResponse>(
                    "SELECT * FROM AIRequestResponse WHERE BattleId = ? ORDER BY rowid DESC LIMIT 1",
                    currentRecord.BattleId
                );

                // rowid order is insertion order, so this is the last row written for the battle,
                // whichever player wrote it.
                var previousRecord = previousRecords?.FirstOrDefault();

                if (previousRecord != null)
                {
                    // decimal型のターン番号計算
                    decimal expectedTurnNumber;
                    // Turns advance in half steps: after 3 the expected value is 3.5, and after
                    // 3.5 it is Floor(3.5)+1 = 4. Failed rows are stored too, so a retry of the
                    // same turn will log a mismatch.
                    if (previousRecord.TurnNumber % 1 == 0)
                    {
                        // 整数の場合：+0.5
                        expectedTurnNumber = previousRecord.TurnNumber + 0.5m;
                    }
                    else
                    {
                        // 小数の場合：切り上げ
                        expectedTurnNumber = Math.Floor(previousRecord.TurnNumber) + 1;
                    }

                    // Decimal comparison is exact, so 4.0m and 4m are equal here.
                    if (currentRecord.TurnNumber != expectedTurnNumber)
                    {
                        CustomLogger.LogError($"[AIClient] ターン番号の整合性エラー！ " +
                                          $"BattleId: {currentRecord.BattleId}, " +
                                          $"前のレコード: Turn {previousRecord.TurnNumber} (Player: {previousRecord.PlayerName}), " +
                                          $"現在のレコード: Turn {currentRecord.TurnNumber} (Player: {currentRecord.PlayerName}), " +
                                          $"期待値: Turn {expectedTurnNumber}");
                    }
                }
                else
                {
                    // 最初のレコードの場合、ターン番号が0より大きいことを確認
                    if (currentRecord.TurnNumber <= 0)
                    {
                        // Only the first stored record of a battle is checked against zero; later
                        // ones are checked against their predecessor.
                        CustomLogger.LogError($"[AIClient] 不正なターン番号です！ " +
                                          $"BattleId: {currentRecord.BattleId}, " +
                                          $"Turn: {currentRecord.TurnNumber}, " +
                                          $"Player: {currentRecord.PlayerName}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Query errors are swallowed, so validation can never block saving a reply.
                CustomLogger.LogError($"[AIClient] ターン番号検証中にエラー: {ex.Message}");
            }
        }

        /// <summary>
        /// Ollama needs no key. The endpoint comes from the model itself when the user created it;
        /// otherwise an environment variable is used, or the local default.
        /// </summary>
        private async Task<string> SendToOllama(AIModel model, string message, AIRequestResponse aiRequestResponse)
        {
            // Ollamaの場合はモデルのホスト情報を取得
            string url;
            // A user-created model's Host is used verbatim as the full request URL.
            if (model is UserCreatedModel userCreatedModel)
            {
                url = userCreatedModel.Host;
            }
            else
            {
                // The OLLAMA_API_URL variable must hold the full chat endpoint, not just a host.
                url = Environment.GetEnvironmentVariable("OLLAMA_API_URL") ?? "http://localhost:11434/api/chat";
            }
            // stream = false asks for one complete JSON object, which SendApiRequest's single
            // JObject.Parse requires.
            var requestBody = new
            {
                model = model.Name,
                messages = new[]
                {
                    new { role = "user", content = message }
                },
                stream = false
            };

            try
            {
                // Token counts are always stored as 0 for this provider.
                return await SendApiRequest(
                    url: url,
                    headers: new Dictionary<string, string>(),
                    requestBody: requestBody,
                    responseParser: response => response["message"]?["content"]?.ToString(),
                    tokenParser: response => (0, 0), // Ollamaは現時点でトークン数を返さない
                    aiRequestResponse: aiRequestResponse,
                    providerName: "Ollama"
                );
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"Ollama APIエラー: {ex.Message}");
                // Matches on message text, so the startup hint appears only when the platform's
                // error wording contains "Connection refused".
                if (ex.Message.Contains("Connection refused"))
                {
                    BattleScene.ShowErrorPopup($"Ollama API接続エラー:\nOllamaが起動していることを確認してください。\n\n詳細: {ex.Message}");
                }
                else
                {
                    BattleScene.ShowErrorPopup($"Ollama APIエラー:\n{ex.Message}");
                }
                throw;
            }
        }

        private async Task<string> SendToGoogle(string modelName, string message, AIRequestResponse aiRequestResponse)
        {
            if (string.IsNullOrEmpty(_googleApiKey))
            {
                throw new InvalidOperationException("Google API key is not configured");
            }

            // The key travels in the query string, so no headers are sent and the URL is trimmed
            // at '?' before logging.
            var url = $"https://generativelanguage.googleapis.com/v1beta/models/{modelName}:generateContent?key={_googleApiKey}";

            // The prompt is nested as one part of one content entry; sampling settings sit in
            // generationConfig with a 2048-token output cap.
            var requestBody = new
            {
                contents = new[]
                {
                    new
                    {
                        parts = new[]
                        {
                            new { text = message }
                        }
                    }
                },
                generationConfig = new
                {
                    temperature = 0.7,
                    topK = 40,
                    topP = 0.95,
                    maxOutputTokens = 2048,
                    stopSequences = new string[] { }
                }
            };

            // The reply is the first part of the first candidate; a response with no candidates
            // parses to null.
            return await SendApiRequest(
                url: url,
                headers: new Dictionary<string, string>(),
                requestBody: requestBody,
                responseParser: response => response["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString(),
                tokenParser: response => (
                    response["usageMetadata"]?["promptTokenCount"]?.Value<int>() ?? 0,
                    response["usageMetadata"]?["candidatesTokenCount"]?.Value<int>() ?? 0
                ),
                aiRequestResponse: aiRequestResponse,
                providerName: "Google"
            );
        }

        /// <summary>
        /// Uses the OpenAI-style request and response shape with Bearer authentication, adding
        /// temperature 0.7 and a 2048-token cap.
        /// </summary>
        private async Task<string> SendToXAI(string modelName, string message, AIRequestResponse aiRequestResponse)
        {
            if (string.IsNullOrEmpty(_xaiApiKey))
            {
                throw new InvalidOperationException("X.AI API key is not configured");
            }

            var url = "https://api.x.ai/v1/chat/completions";

            var requestBody = new
            {
                model = modelName,
                messages = new[]
                {
                    new { role = "user", content = message }
                },
                temperature = 0.7,
                max_tokens = 2048
            };

            // Logged under the name "X.AI", while SendMessageAsync routes on the provider string
            // "XAI".
            return await SendApiRequest(
                url: url,
                headers: new Dictionary<string, string> { { "Authorization", $"Bearer {_xaiApiKey}" } },
                requestBody: requestBody,
                responseParser: response => response["choices"]?[0]?["message"]?["content"]?.ToString(),
                tokenParser: response => (
                    response["usage"]?["prompt_tokens"]?.Value<int>() ?? 0,
                    response["usage"]?["completion_tokens"]?.Value<int>() ?? 0
                ),
                aiRequestResponse: aiRequestResponse,
                providerName: "X.AI"
            );
        }




        ///<summary>
        /// キャラクター情報からキャラクター名を抽出します
        /// </summary>
        private List<string> ExtractCharacterNames(string charactersStatus)
        {
            var names = new List<string>();
            // Both CRLF and LF endings are handled, and blank lines are dropped, so they add no
            // empty names.
            var lines = charactersStatus.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                // 行の先頭のスペースまでがキャラクター名
                var parts = line.Split(' ', StringSplitOptions.None);
                if (parts.Length > 0)
                {
                    // Split always returns at least one element, so each non-empty line
                    // contributes its text up to the first space, or the whole line if it has no
                    // space.
                    names.Add(parts[0]);
                }
            }

            return names;
        }

    }
}
