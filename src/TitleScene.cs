/*
 * Runs the title screen. It opens a local SQLite database, fills two model dropdowns from the
 * configured models and saved settings, and wires the buttons to handlers that open panels, show
 * popups or start a battle. Every config, model and history query goes through the shared
 * _database connection. _modelIds holds the model id for each dropdown option at the same index,
 * and both the dropdowns and the new-game handler rely on that match. Most failures are logged and
 * shown in the general popup rather than thrown.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using SQLite;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using GameLogic.Database;
using GameLogic;

/// <summary>
/// Its serialized references are assigned in the scene. Most handlers check the fields they touch
/// for null, so a missing reference disables that feature instead of throwing.
/// </summary>
public class TitleScene : MonoBehaviour
{
    [SerializeField] private Button _prepareNewGameButton;
    [SerializeField] private Button _cancelPrepareNewGameButton;
    [SerializeField] private GameObject _prepareBattlePopup;
    [SerializeField] private Button _newGameButton;
    [SerializeField] private Button _newGameOnlineButton;
    [SerializeField] private GameObject _battleLog;
    /// <summary>
    /// The prefab is instantiated once per recent battle under _battleLog when battle history is
    /// loaded.
    /// </summary>
    [SerializeField] private BattleLog _battleLogPrefab;
    [SerializeField] private TextMeshProUGUI _userId;
    /// <summary>
    /// Both dropdowns get their options in the same order as _modelIds, so a dropdown's value is
    /// used directly as an index into that list.
    /// </summary>
    [SerializeField] private TMP_Dropdown _aiOfPlayerA;
    [SerializeField] private TMP_Dropdown _aiOfPlayerB;
    
    [Header("General Popup")]
    [SerializeField] private GameObject _generalPopup;
    [SerializeField] private TextMeshProUGUI _popupTitleText;
    [SerializeField] private TextMeshProUGUI _popupMessageText;
    [SerializeField] private Button _popupOkButton;
    [SerializeField] private Button _popupCloseButton;
    
    [Header("Custom AI Model Input")]
    [SerializeField] private GameObject _addAIModelPanel;
    [SerializeField] private TMP_InputField _aiNameInput;
    [SerializeField] private TMP_InputField _aiDisplayNameInput;
    [SerializeField] private TMP_InputField _aiHostInput;
    [SerializeField] private Button _addAIModelButton;
    [SerializeField] private Button _cancelAddAIModelButton;
    [SerializeField] private Button _showAddAIModelPanelButton;
    
    [Header("API Key Manager")]
    [SerializeField] private APIKeyManager _apiKeyManager;
    [SerializeField] private Button _showApiKeyManagerButton;
    
    [Header("Language Toggle")]
    [SerializeField] private Button _languageToggleButton;
    [SerializeField] private TextMeshProUGUI _languageToggleText;
    
    [Header("Social Links")]
    [SerializeField] private Button _twitterLinkButton;

    [Header("Custom AI Model List")]
    [SerializeField] private GameObject _customAIModelListPanel;
    [SerializeField] private Transform _customAIModelListContent;
    [SerializeField] private GameObject _customAIModelItemPrefab;
    [SerializeField] private Button _showCustomAIModelListButton;
    [SerializeField] private Button _closeCustomAIModelListButton;

    /// <summary>
    /// The connection is set in InitializeDatabaseAsync. It stays null if its constructor throws,
    /// and the config, model and history queries below all use it.
    /// </summary>
    private SQLiteAsyncConnection _database;
    /// <summary>
    /// It starts false and no member here sets it to true, so Start skips LoadBattleHistoryAsync.
    /// </summary>
    private bool _showBattleHistory = false;

    private async void Start()
    {
        // Every later step reads or writes _database, so the connection and tables must exist
        // before the dropdowns, battle history and user model setup run. If opening fails, the
        // error popup is shown and the later steps run against a connection that may be null or
        // half-initialised. The popup is hidden first so that error stays on screen.
        if (_generalPopup != null)
            _generalPopup.SetActive(false); // 初期状態では非表示
        await InitializeDatabaseAsync();
        
        // BGMを再生開始
        GameLogic.UnityViewManager.InitializeAudio();
        // Music starts right after the database step, so it plays even when opening the database
        // failed, because that failure is caught inside InitializeDatabaseAsync.
        GameLogic.UnityViewManager.PlayBattleBGM("Diamond");
        
        // GameLogServiceClientを初期化
        try
        {
            // Reading Instance sits inside try so that an exception while the client is created is
            // logged and the rest of Start still runs. A null instance is only logged here, and
            // SendGameStartLogAsync checks it again before use.
            if (GameForLm.Network.GameLogServiceClient.Instance == null)
            {
                CustomLogger.LogError("[TitleScene] GameLogServiceClientの初期化に失敗しました");
            }
        }
        catch (System.Exception e)
        {
            CustomLogger.LogError($"[TitleScene] GameLogServiceClient初期化エラー: {e.Message}");
        }
        
        // ゲーム起動ログを送信
        // Not awaited, so a slow or unreachable log server does not hold back the listeners below.
        _ = SendGameStartLogAsync();
        
        // Listeners are attached only after the awaited database step, so clicks on these buttons
        // before that point do nothing.
        if (_newGameButton != null)
            _newGameButton.onClick.AddListener(OnNewGameClicked);
        if (_newGameOnlineButton != null)
            _newGameOnlineButton.onClick.AddListener(OnNewGameOnlineClicked);
        
        // 新しいボタンとポップアップのイベントを追加
        if (_prepareNewGameButton != null)
            _prepareNewGameButton.onClick.AddListener(OnPrepareNewGameClicked);
        if (_cancelPrepareNewGameButton != null)
            _cancelPrepareNewGameButton.onClick.AddListener(OnCancelPrepareNewGameClicked);
        if (_prepareBattlePopup != null)
            _prepareBattlePopup.SetActive(false); // 初期状態では非表示
        
        // 汎用ポップアップの初期設定
        if (_popupOkButton != null)
            _popupOkButton.onClick.AddListener(OnPopupCloseClicked);
        if (_popupCloseButton != null)
            _popupCloseButton.onClick.AddListener(OnPopupCloseClicked);
        
        // カスタムAIモデル入力パネルの初期設定
        if (_addAIModelPanel != null)
            _addAIModelPanel.SetActive(false); // 初期状態では非表示
        if (_showAddAIModelPanelButton != null)
            _showAddAIModelPanelButton.onClick.AddListener(OnShowAddAIModelPanel);
        if (_addAIModelButton != null)
            _addAIModelButton.onClick.AddListener(OnAddAIModelClicked);
        if (_cancelAddAIModelButton != null)
            _cancelAddAIModelButton.onClick.AddListener(OnCancelAddAIModel);
        
        // The call is not awaited because InitializeAIDropdowns is async void. It finishes its own
        // database reads in the background while Start moves on.
        InitializeAIDropdowns();
        
        if (_showBattleHistory)
        {
            await LoadBattleHistoryAsync();
        }
        
        // This completes synchronously, so the await does not yield.
        await DisplayUserIdAsync();
        
        // The model registry gets the same connection, which is still null if the connection
        // constructor threw.
        await GameLogic.AI.UserCreatedModels.InitializeAsync(_database);
        
        // APIキーマネージャーの初期化
        if (_showApiKeyManagerButton != null)
            _showApiKeyManagerButton.onClick.AddListener(OnShowApiKeyManager);
        
        // 言語切り替えボタンの設定
        if (_languageToggleButton != null)
            _languageToggleButton.onClick.AddListener(OnLanguageToggleClicked);
        
        // Twitterリンクボタンの設定
        if (_twitterLinkButton != null)
            _twitterLinkButton.onClick.AddListener(OnTwitterLinkClicked);
        
        // カスタムAIモデルリストボタンの設定
        if (_showCustomAIModelListButton != null)
            _showCustomAIModelListButton.onClick.AddListener(OnShowCustomAIModelListClicked);
        if (_closeCustomAIModelListButton != null)
            _closeCustomAIModelListButton.onClick.AddListener(OnCloseCustomAIModelListClicked);
        if (_customAIModelListPanel != null)
            _customAIModelListPanel.SetActive(false); // 初期状態では非表示
        
        // 言語トグルボタンの初期テキスト設定
        UpdateLanguageToggleButtonText();
        
        // 最後にホバーエフェクトを設定（イベント登録後に確実実行）
        AddHoverEffectToButtons();
    }

    /// <summary>
    /// Opens or creates game_for_ai.db under persistentDataPath and makes sure the four tables
    /// exist. sqlite-net's CreateTableAsync creates a missing table and adds missing columns,
    /// keeping existing rows, so running this on every launch is expected. Any exception is logged
    /// and shown in the error popup, and _database keeps whatever value it had reached by then.
    /// </summary>
    private async Task InitializeDatabaseAsync()
    {
        try
        {
            var dbPath = Path.Combine(Application.persistentDataPath, "game_for_ai.db");
            // In sqlite-net the true argument makes DateTime columns store ticks.
            _database = new SQLiteAsyncConnection(dbPath, true);
            await _database.CreateTableAsync<BattleResult>();
            await _database.CreateTableAsync<Config>();
            await _database.CreateTableAsync<AIRequestResponse>();
            await _database.CreateTableAsync<UserAIModel>();
        }
        catch (System.Exception e)
        {
            // GetText is called with the Japanese text first and the English text second, the same
            // pairing used throughout this class.
            var errorMsg = GameSettings.GetText($"データベース初期化エラー: {e.Message}", $"Database initialization error: {e.Message}");
            CustomLogger.LogError(errorMsg);
            ShowError(errorMsg);
        }
    }

    /// <summary>
    /// Checks both dropdown values against _modelIds and switches SceneTransitionData to new-game
    /// mode. It then stores each player's model id in SceneTransitionData for the next scene and in
    /// the Config table, so the same models are reselected on the next launch, and finally loads
    /// BattleScene. Example: with three options and player A's value at 3, the range check fails
    /// and the error popup appears instead.
    /// </summary>
    private async void OnNewGameClicked()
    {
        // A missing dropdown counts as no selection, and the value must lie in 0..Count-1 of
        // _modelIds.
        if (_aiOfPlayerA == null || _aiOfPlayerA.value < 0 || _aiOfPlayerA.value >= _modelIds.Count)
        {
            var errorMsg = GameSettings.GetText($"プレイヤーAのAIモデルを選択してください", $"Please select AI model for Player A");
            ShowError(errorMsg);
            return;
        }
        
        if (_aiOfPlayerB == null || _aiOfPlayerB.value < 0 || _aiOfPlayerB.value >= _modelIds.Count)
        {
            var errorMsg = GameSettings.GetText($"プレイヤーBのAIモデルを選択してください", $"Please select AI model for Player B");
            ShowError(errorMsg);
            return;
        }
        
        // ドロップダウンが空の場合もエラー
        if (_modelIds.Count == 0)
        {
            var errorMsg = GameSettings.GetText($"利用可能なAIモデルがありません。APIキーを設定してください",
                                                $"No AI models available. Please configure API keys");
            ShowError(errorMsg);
            return;
        }
        
        // ニューゲームモードに設定
        SceneTransitionData.SetNewGameMode();
        
        // Because the options and _modelIds were filled in the same order, a user-created model
        // resolves here to its Name, not the starred label the player saw.
        var AINameOfPlayerA = _modelIds[_aiOfPlayerA.value];
        SceneTransitionData.PlayerAModelName = AINameOfPlayerA;
        // This is awaited before LoadScene so the choice is written before the scene changes. A
        // failed write is only logged, and the battle still starts.
        await SetConfigValueAsync("ai_model_player_a", AINameOfPlayerA);
        
        var AINameOfPlayerB = _modelIds[_aiOfPlayerB.value];
        SceneTransitionData.PlayerBModelName = AINameOfPlayerB;
        await SetConfigValueAsync("ai_model_player_b", AINameOfPlayerB);

        // Loading a single scene destroys this object, so OnDestroy runs and removes the
        // listeners.
        SceneManager.LoadScene("BattleScene");
    }

    /// <summary>
    /// Always reports that online play is unavailable. The awaited completed task only fills the
    /// async signature.
    /// </summary>
    private async void OnNewGameOnlineClicked()
    {
        var errorMsg = GameSettings.GetText($"オンライン対戦機能は現在利用できません", $"Online battle feature is currently unavailable");
        CustomLogger.LogError(errorMsg);
        ShowError(errorMsg);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns quietly if either reference is missing. Otherwise it asks for five recent battles
    /// and instantiates one entry for each, labelled "winner VS loser". Clicking an entry passes
    /// its BattleId to OnBattleLogClicked. A failed query is only logged, and the container is left
    /// as it was.
    /// </summary>
    private async Task LoadBattleHistoryAsync()
    {
        if (_battleLog == null || _battleLogPrefab == null)
            return;

        try 
        {
            var matches = await BattleHistoryManager.GetRecentBattlesAsync(_database, 5);

            foreach (var match in matches)
            {
                // Passing the parent puts each entry under the history container in the order the
                // query returned them.
                var battleLog = Instantiate(_battleLogPrefab, _battleLog.transform);
                var matchText = $"{match.WinnerName} VS {match.LoserName}";
                
                battleLog.SetBattleLogData(
                    match.BattleId,
                    matchText,
                    match.Timestamp,
                    OnBattleLogClicked
                );
            }
        }
        catch (System.Exception e)
        {
            CustomLogger.LogError(GameSettings.GetText($"バトル履歴の読み込みエラー: {e.Message}", $"Battle history loading error: {e.Message}"));
        }
    }

    /// <summary>
    /// Puts SceneTransitionData into replay mode for this battle id and then loads the same
    /// BattleScene used for new games.
    /// </summary>
    private void OnBattleLogClicked(string battleId)
    {
        SceneTransitionData.SetReplayMode(battleId);
        SceneManager.LoadScene("BattleScene");
    }

    /// <summary>
    /// Mirrors Start's AddListener calls with RemoveListener for the same method groups under the
    /// same null checks. RemoveListener only matches the exact method that was added.
    /// </summary>
    private void OnDestroy()
    {
        if (_newGameButton != null)
            _newGameButton.onClick.RemoveListener(OnNewGameClicked);
        if (_newGameOnlineButton != null)
            _newGameOnlineButton.onClick.RemoveListener(OnNewGameOnlineClicked);
        
        // 新しいボタンのリスナーを削除
        if (_prepareNewGameButton != null)
            _prepareNewGameButton.onClick.RemoveListener(OnPrepareNewGameClicked);
        if (_cancelPrepareNewGameButton != null)
            _cancelPrepareNewGameButton.onClick.RemoveListener(OnCancelPrepareNewGameClicked);
        
        // APIキー管理ボタンのリスナー削除
        if (_showApiKeyManagerButton != null)
            _showApiKeyManagerButton.onClick.RemoveListener(OnShowApiKeyManager);
        
        // 言語切り替えボタンのリスナー削除
        if (_languageToggleButton != null)
            _languageToggleButton.onClick.RemoveListener(OnLanguageToggleClicked);
        
        // Twitterリンクボタンのリスナー削除
        if (_twitterLinkButton != null)
            _twitterLinkButton.onClick.RemoveListener(OnTwitterLinkClicked);
        
        // カスタムAIモデルリストボタンのリスナー削除
        if (_showCustomAIModelListButton != null)
            _showCustomAIModelListButton.onClick.RemoveListener(OnShowCustomAIModelListClicked);
        if (_closeCustomAIModelListButton != null)
            _closeCustomAIModelListButton.onClick.RemoveListener(OnCloseCustomAIModelListClicked);
        
        // 汎用ポップアップのリスナー削除
        if (_popupOkButton != null)
            _popupOkButton.onClick.RemoveListener(OnPopupCloseClicked);
        if (_popupCloseButton != null)
            _popupCloseButton.onClick.RemoveListener(OnPopupCloseClicked);
    }

    /// <summary>
    /// Synchronous despite returning a Task. It writes a fixed offline label in the current
    /// language and returns a completed task. The catch replaces the label with an error text and
    /// shows the popup if setting the text throws.
    /// </summary>
    private Task DisplayUserIdAsync()
    {
        if (_userId == null)
            return Task.CompletedTask;
        
        // ユーザーIDを固定でオフラインユーザーに設定
        try
        {
            _userId.text = GameSettings.GetText($"ユーザーID: オフライン", $"User ID: Offline");
        }
        catch (System.Exception e)
        {
            CustomLogger.LogError($"ユーザーID表示エラー: {e.Message}");
            _userId.text = GameSettings.GetText($"ユーザーID: エラー", $"User ID: Error");
            ShowError(GameSettings.GetText($"ユーザーID表示エラー: {e.Message}", $"User ID display error: {e.Message}"));
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Public entry that rebuilds both dropdowns. It returns before the rebuild finishes because
    /// InitializeAIDropdowns is async void.
    /// </summary>
    public void RefreshAIDropdowns()
    {
        InitializeAIDropdowns();
    }

    /// <summary>
    /// Rebuilds the option labels and _modelIds together. Enabled user models come first, each
    /// shown as its DisplayName plus an asterisk but stored by Name. Then come the configured
    /// models whose provider has a non-empty saved key, or needs none. Finally each player's saved
    /// model is reselected, and a fixed default id is written first when nothing is saved. Example:
    /// two user models and one keyed configured model give three options, and a saved id equal to
    /// that model's id selects index 2.
    /// </summary>
    private async void InitializeAIDropdowns()
    {
        // ModelConfigurationServiceを使用して動的にモデルを取得
        var modelConfigService = ModelConfigurationService.Instance;
        var allModels = modelConfigService.GetAllModels();
        
        // 各プロバイダーのAPIキー存在確認
        var openaiKey = await GetConfigValueAsync("openai_api_key");
        var anthropicKey = await GetConfigValueAsync("anthropic_api_key");
        var googleKey = await GetConfigValueAsync("google_api_key");
        var grokKey = await GetConfigValueAsync("xai_api_key");

        var userModels = await GetUserAIModelsAsync();

        // モデルのオプションとIDを動的生成
        var modelOptions = new System.Collections.Generic.List<string>();
        // Clearing happens after all the awaits above, and no await follows until both loops
        // finish, so _modelIds is rebuilt without yielding partway.
        _modelIds.Clear();
        
        // ユーザー作成モデルを先に追加
        foreach (var userModel in userModels)
        {
            modelOptions.Add($"{userModel.DisplayName}*");  // *マークでユーザー作成モデルを区別
            _modelIds.Add(userModel.Name);
        }
        
        // 既存のモデルを動的に追加
        foreach (var model in allModels)
        {
            bool hasApiKey = false;
            
            // プロバイダー別のAPIキー存在確認（大文字小文字を区別しない）
            switch (model.provider.ToLower())
            {
                case "openai":
                    hasApiKey = !string.IsNullOrEmpty(openaiKey);
                    break;
                case "anthropic":
                    hasApiKey = !string.IsNullOrEmpty(anthropicKey);
                    break;
                case "google":
                    hasApiKey = !string.IsNullOrEmpty(googleKey);
                    break;
                case "xai":
                    hasApiKey = !string.IsNullOrEmpty(grokKey);
                    break;
                case "ollama":
                    hasApiKey = true; // Ollamaは常に利用可能
                    break;
            }
            
            if (hasApiKey)
            {
                // The suffix changes only the label. _modelIds still gets the bare id below, so
                // selection and saved settings use the id without the suffix. Contains is a plain
                // substring test, so any id holding either substring gets the suffix.
                if (model.id.Contains("o3") || model.id.Contains("o1"))
                {
                    modelOptions.Add($"{model.id} (Tier 3+ only)");
                }
                else
                {
                    modelOptions.Add(model.id);
                }
                
                _modelIds.Add(model.id);
            }
        }

        // 両プレイヤー用の保存されたモデルを同時に取得
        var savedModelA = await GetConfigValueAsync("ai_model_player_a");
        var savedModelB = await GetConfigValueAsync("ai_model_player_b");
        
        // 初期値が空の場合はデフォルト値を設定
        if (string.IsNullOrEmpty(savedModelA))
        {
            // The default is saved even when it is not among the offered options. In that case
            // FindIndex below returns -1 and the dropdown value is not set here.
            savedModelA = "gpt-4.1-mini";
            await SetConfigValueAsync("ai_model_player_a", savedModelA);
        }
        if (string.IsNullOrEmpty(savedModelB))
        {
            savedModelB = "gpt-4.1-nano";
            await SetConfigValueAsync("ai_model_player_b", savedModelB);
        }

        // プレイヤーAのドロップダウンを設定
        if (_aiOfPlayerA != null)
        {
            _aiOfPlayerA.ClearOptions();
            _aiOfPlayerA.AddOptions(modelOptions);
            // The match is against stored ids, not labels, so a starred or suffixed option still
            // finds its saved id.
            var indexA = _modelIds.FindIndex(id => id == savedModelA);
            if (indexA >= 0)
            {
                _aiOfPlayerA.value = indexA;
            }
        }
        
        // プレイヤーBのドロップダウンを設定
        if (_aiOfPlayerB != null)
        {
            _aiOfPlayerB.ClearOptions();
            _aiOfPlayerB.AddOptions(modelOptions);
            var indexB = _modelIds.FindIndex(id => id == savedModelB);
            if (indexB >= 0)
            {
                _aiOfPlayerB.value = indexB;
            }
        }
    }

    private void OnPrepareNewGameClicked()
    {
        if (_prepareBattlePopup != null)
        {
            _prepareBattlePopup.SetActive(true);
        }
    }

    private void OnCancelPrepareNewGameClicked()
    {
        if (_prepareBattlePopup != null)
        {
            _prepareBattlePopup.SetActive(false);
        }
    }
    
    /// <summary>
    /// Returns the Value of the first Config row with this key. It returns null when no row exists
    /// or when the query throws, which includes _database being null, so callers treat a missing
    /// key and a failure the same way.
    /// </summary>
    private async Task<string> GetConfigValueAsync(string key)
    {
        try
        {
            var config = await _database.Table<Config>().Where(c => c.Key == key).FirstOrDefaultAsync();
            return config?.Value;
        }
        catch (System.Exception e)
        {
            CustomLogger.LogError($"Config取得エラー ({key}): {e.Message}");
            return null;
        }
    }
    
    /// <summary>
    /// Upserts by key: the first matching row is updated, otherwise a new row is inserted. Errors
    /// are logged and swallowed, so callers carry on as if the save had worked.
    /// </summary>
    private async Task SetConfigValueAsync(string key, string value)
    {
        try
        {
            var existingConfig = await _database.Table<Config>().Where(c => c.Key == key).FirstOrDefaultAsync();
            if (existingConfig != null)
            {
                existingConfig.Value = value;
                await _database.UpdateAsync(existingConfig);
            }
            else
            {
                var newConfig = new Config { Key = key, Value = value };
                await _database.InsertAsync(newConfig);
            }
        }
        catch (System.Exception e)
        {
            CustomLogger.LogError($"Config保存エラー ({key}): {e.Message}");
        }
    }
    
    /// <summary>
    /// Shows the add panel and resets the inputs: both name fields become empty and the host field
    /// gets a default local address.
    /// </summary>
    private void OnShowAddAIModelPanel()
    {
        if (_addAIModelPanel != null)
        {
            _addAIModelPanel.SetActive(true);
        }
        
        // 入力フィールドをクリア
        if (_aiNameInput != null) _aiNameInput.text = "";
        if (_aiDisplayNameInput != null) _aiDisplayNameInput.text = "";
        if (_aiHostInput != null) _aiHostInput.text = "http://localhost:11434/api/chat";
    }
    
    private void OnCancelAddAIModel()
    {
        if (_addAIModelPanel != null)
        {
            _addAIModelPanel.SetActive(false);
        }
    }
    
    /// <summary>
    /// Requires all three fields to be non-empty after trimming, so whitespace-only input counts as
    /// empty. It then inserts an enabled UserAIModel row stamped with the local time, adds the same
    /// model to UserCreatedModels, closes the panel and rebuilds the dropdowns.
    /// </summary>
    private async void OnAddAIModelClicked()
    {
        if (_aiNameInput == null || _aiDisplayNameInput == null || _aiHostInput == null)
        {
            CustomLogger.LogError(GameSettings.GetText("入力フィールドが設定されていません", "Input fields are not configured"));
            return;
        }
        
        var aiName = _aiNameInput.text.Trim();
        var displayName = _aiDisplayNameInput.text.Trim();
        var host = _aiHostInput.text.Trim();
        
        if (string.IsNullOrEmpty(aiName) || string.IsNullOrEmpty(displayName) || string.IsNullOrEmpty(host))
        {
            var errorMsg = GameSettings.GetText("すべてのフィールドを入力してください", "Please fill in all fields");
            CustomLogger.LogWarning(errorMsg);
            ShowError(errorMsg);
            return;
        }
        
        try
        {
            // UserAIModelテーブルにデータを保存
            var userAIModel = new UserAIModel
            {
                Name = aiName,
                DisplayName = displayName,
                Host = host,
                CreatedAt = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                IsEnabled = true
            };
            
            // The insert runs first. If it throws, nothing reaches UserCreatedModels and the panel
            // stays open behind the error popup.
            await _database.InsertAsync(userAIModel);
            
            CustomLogger.Log(GameSettings.GetText($"カスタムAIモデルを追加しました: {displayName}", $"Added custom AI model: {displayName}"));
            
            // UserCreatedModelsにも追加
            GameLogic.AI.UserCreatedModels.AddModel(aiName, displayName, host);
            
            // パネルを閉じる
            OnCancelAddAIModel();
            
            // ドロップダウンを再初期化
            InitializeAIDropdowns();
        }
        catch (System.Exception e)
        {
            var errorMsg = GameSettings.GetText($"AIモデルの追加に失敗しました: {e.Message}", $"Failed to add AI model: {e.Message}");
            CustomLogger.LogError(errorMsg);
            ShowError(errorMsg);
        }
    }
    
    /// <summary>
    /// Returns only enabled rows, ordered by DisplayName. This filter is what hides soft-deleted
    /// models from the dropdowns and the list. On any error it returns an empty list, so callers
    /// show no user models instead of failing.
    /// </summary>
    private async Task<System.Collections.Generic.List<UserAIModel>> GetUserAIModelsAsync()
    {
        try
        {
            return await _database.Table<UserAIModel>().Where(m => m.IsEnabled).OrderBy(m => m.DisplayName).ToListAsync();
        }
        catch (System.Exception e)
        {
            CustomLogger.LogError(GameSettings.GetText($"ユーザーAIモデルの取得に失敗: {e.Message}", $"Failed to retrieve user AI models: {e.Message}"));
            return new System.Collections.Generic.List<UserAIModel>();
        }
    }
    
    /// <summary>
    /// Opens the key panel if it is assigned. Otherwise it reports the missing reference through
    /// the error popup.
    /// </summary>
    private void OnShowApiKeyManager()
    {
        if (_apiKeyManager != null)
        {
            _apiKeyManager.ActivatePanel();
        }
        else
        {
            var errorMsg = GameSettings.GetText($"APIKeyManagerが設定されていません", $"APIKeyManager is not configured");
            CustomLogger.LogError(errorMsg);
            ShowError(errorMsg);
        }
    }
    
    /// <summary>
    /// Any current language other than English switches to English, and English switches to
    /// Japanese. It then refreshes the user id text, rebuilds the dropdowns and calls UpdateText on
    /// every TMPLocalizer found by Resources.FindObjectsOfTypeAll. That search also returns
    /// inactive objects, so hidden panels pick up the new language too.
    /// </summary>
    private void OnLanguageToggleClicked()
    {
        // 現在の言語を取得してトグル
        var currentLang = GameSettings.CurrentLanguage;
        var newLang = currentLang == Language.English ? Language.Japanese : Language.English;
        
        LanguageManager.ChangeLanguage(newLang);
        
        // ボタンテキストを更新
        UpdateLanguageToggleButtonText();
        
        // UIを更新
        UpdateUITexts();
        InitializeAIDropdowns();
        
        // ローカライザーを手動更新
        var localizers = Resources.FindObjectsOfTypeAll<TMPLocalizer>();
        foreach (var localizer in localizers)
        {
            if (localizer != null)
                localizer.UpdateText();
        }
    }
    
    private void UpdateLanguageToggleButtonText()
    {
        // ボタンには言語を制御するためのテキストは不要（シンプルなトグルボタン）
    }
    
    /// <summary>
    /// async void lets the toggle handler call this without awaiting. Since DisplayUserIdAsync
    /// completes synchronously, the label is already updated when this returns.
    /// </summary>
    private async void UpdateUITexts()
    {
        await DisplayUserIdAsync(); // 「ユーザーID」の表示を更新
    }
    
    // ================================================================
    // ゲーム起動ログ送信
    // ================================================================
    
    private async Task SendGameStartLogAsync()
    {
        // Start discards this task, so every failure, including a null client, is logged here
        // rather than thrown.
        try
        {
            // ゲームサーバー用のユーザーIDを生成（保存されている場合は使用）
            string userId;
            // Reusing the stored id keeps the same user id across launches. A new one is created
            // and saved only on the first run or after PlayerPrefs are cleared.
            if (PlayerPrefs.HasKey("game_server_user_id"))
            {
                userId = PlayerPrefs.GetString("game_server_user_id");
            }
            else
            {
                // Example: Guid "N" formatting gives 32 hex digits with no hyphens, and
                // Substring(0, 8) keeps the first eight, so the id is the prefix, the machine name
                // and those eight digits joined by underscores.
                userId = $"unity_user_{System.Environment.MachineName}_{System.Guid.NewGuid().ToString("N").Substring(0, 8)}";
                PlayerPrefs.SetString("game_server_user_id", userId);
                PlayerPrefs.Save();
            }
            
            // GameLogServiceClientを使って起動ログを送信
            var gameLogClient = GameForLm.Network.GameLogServiceClient.Instance;
            if (gameLogClient == null)
            {
                CustomLogger.LogError("[TitleScene] GameLogServiceClient.Instanceがnullです");
                return;
            }
            
            gameLogClient.SetUserId(userId);
            var platform = Application.platform.ToString();
            
            // The version is a fixed literal, sent together with the runtime platform name.
            await gameLogClient.SendGameStartAsync("1.0.0", platform);
        }
        catch (System.Exception e)
        {
            CustomLogger.LogError($"[TitleScene] ゲーム起動ログの送信に失敗しました: {e.Message}");
            CustomLogger.LogError($"[TitleScene] スタックトレース: {e.StackTrace}");
        }
    }
    
    /// <summary>
    /// Opens the fixed profile address in the system browser through Application.OpenURL.
    /// </summary>
    private void OnTwitterLinkClicked()
    {
        // Twitter/Xのリンクを開く
        Application.OpenURL("https://x.com/sample_dev");
    }

    /// <summary>
    /// The panel is activated before the rebuild so the list fills while visible. Without a panel
    /// reference the button does nothing.
    /// </summary>
    private void OnShowCustomAIModelListClicked()
    {
        if (_customAIModelListPanel != null)
        {
            _customAIModelListPanel.SetActive(true);
            RefreshCustomAIModelList();
        }
    }

    private void OnCloseCustomAIModelListClicked()
    {
        if (_customAIModelListPanel != null)
        {
            _customAIModelListPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Destroys the current items, then creates one per enabled user model, labelled with its
    /// display name and host. The first Button found in each item is bound to delete that model by
    /// Name. Destroying children while iterating the Transform works because Destroy takes effect
    /// at the end of the frame.
    /// </summary>
    private async void RefreshCustomAIModelList()
    {
        if (_customAIModelListContent == null || _customAIModelItemPrefab == null)
        {
            var errorMsg = GameSettings.GetText($"カスタムAIモデルリストのUIが設定されていません", $"Custom AI model list UI is not configured");
            CustomLogger.LogError(errorMsg);
            ShowError(errorMsg);
            return;
        }

        // 既存のアイテムを削除
        foreach (Transform child in _customAIModelListContent)
        {
            Destroy(child.gameObject);
        }

        // 現在のカスタムAIモデルを取得
        var userModels = await GetUserAIModelsAsync();

        // 各カスタムAIモデルに対してアイテムを生成
        foreach (var model in userModels)
        {
            // Each item is built from the prefab under the content transform. Its label and button
            // are looked up with GetComponentInChildren, so the prefab is expected to hold one of
            // each.
            var itemObject = Instantiate(_customAIModelItemPrefab, _customAIModelListContent);
            
            // アイテムの表示テキストを設定
            var displayText = itemObject.GetComponentInChildren<TextMeshProUGUI>();
            if (displayText != null)
            {
                displayText.text = $"{model.DisplayName} ({model.Host})";
            }
            
            // 削除ボタンを取得して設定
            var deleteButton = itemObject.GetComponentInChildren<Button>();
            if (deleteButton != null)
            {
                var capturedModelName = model.Name; // クロージャー用キャプチャ
                deleteButton.onClick.AddListener(() => OnDeleteCustomAIModel(capturedModelName));
            }
        }
    }

    /// <summary>
    /// Loads the first row with this Name, marks it disabled and removes the model from
    /// UserCreatedModels, then rebuilds both the list and the dropdowns. If no row has that Name,
    /// nothing happens and no message is shown.
    /// </summary>
    private async void OnDeleteCustomAIModel(string modelName)
    {
        try
        {
            // データベースから削除
            var model = await _database.Table<UserAIModel>().Where(m => m.Name == modelName).FirstOrDefaultAsync();
            if (model != null)
            {
                // ソフト削除（IsEnabledをfalseに）
                model.IsEnabled = false;
                await _database.UpdateAsync(model);
                
                // UserCreatedModelsからも削除
                GameLogic.AI.UserCreatedModels.RemoveModel(modelName);
                
                CustomLogger.Log(GameSettings.GetText($"カスタムAIモデルを削除しました: {model.DisplayName}", $"Deleted custom AI model: {model.DisplayName}"));
                
                // リストを再読み込み
                RefreshCustomAIModelList();
                
                // ドロップダウンも再初期化
                InitializeAIDropdowns();
            }
        }
        catch (System.Exception e)
        {
            var errorMsg = GameSettings.GetText($"AIモデルの削除に失敗しました: {e.Message}", $"Failed to delete AI model: {e.Message}");
            CustomLogger.LogError(errorMsg);
            ShowError(errorMsg);
        }
    }
    
    /// <summary>
    /// 汎用ポップアップを表示
    /// </summary>
    /// <param name="title">ポップアップのタイトル</param>
    /// <param name="message">ポップアップのメッセージ</param>
    public void ShowPopup(string title, string message)
    {
        // Without a popup object the message is not shown at all, and only ShowError still logs
        // it.
        if (_generalPopup != null)
        {
            _generalPopup.SetActive(true);
            
            // タイトルとメッセージを設定
            if (_popupTitleText != null)
            {
                _popupTitleText.text = title;
            }
            
            if (_popupMessageText != null)
            {
                _popupMessageText.text = message;
            }
            
            // Canvas更新を強制実行してメッセージの表示を確実にする
            Canvas.ForceUpdateCanvases();
            
            CustomLogger.Log($"ポップアップ表示: {title} - {message}");
        }
    }
    
    /// <summary>
    /// エラーポップアップを表示
    /// </summary>
    /// <param name="errorMessage">エラーメッセージ</param>
    public void ShowError(string errorMessage)
    {
        // Error popups in this class are all built here, so their title follows the current
        // language.
        var title = GameSettings.GetText("エラー", "Error");
        ShowPopup(title, errorMessage);
        CustomLogger.LogError($"エラーポップアップ表示: {errorMessage}");
    }
    
    /// <summary>
    /// ポップアップを閉じる
    /// </summary>
    private void OnPopupCloseClicked()
    {
        // The OK and close buttons both call this, so either one simply hides the popup.
        if (_generalPopup != null)
        {
            _generalPopup.SetActive(false);
        }
    }
    
    /// <summary>
    /// Index i holds the id to save and pass on for dropdown option i. The list is created with the
    /// object, so it is empty rather than null before InitializeAIDropdowns first runs.
    /// </summary>
    private List<string> _modelIds = new List<string>();
    
    /// <summary>
    /// 全ボタンにホバーエフェクトを追加
    /// </summary>
    private void AddHoverEffectToButtons()
    {
        // This runs last in Start, after the listeners are attached. The array can contain null
        // entries for unassigned buttons, and those are skipped.
        Button[] buttons = {
            _prepareNewGameButton,
            _cancelPrepareNewGameButton,
            _newGameButton,
            _newGameOnlineButton,
            _addAIModelButton,
            _cancelAddAIModelButton,
            _showAddAIModelPanelButton,
            _showApiKeyManagerButton,
            _languageToggleButton,
            _twitterLinkButton,
            _showCustomAIModelListButton,
            _closeCustomAIModelListButton,
            _popupOkButton,
            _popupCloseButton
        };
        
        foreach (var button in buttons)
        {
            // The GetComponent check stops a second call, or a hover effect already on the prefab,
            // from adding a duplicate component.
            if (button != null && button.GetComponent<ButtonHoverEffect>() == null)
            {
                button.gameObject.AddComponent<ButtonHoverEffect>();
            }
        }
    }
}
