/*
 * Lets the player enter four API keys and keeps each one as a key/value row in the Config table of
 * a SQLite database under Unity's persistent data path. Start opens the connection and creates the
 * table, then loads any stored keys into masked input fields, and only after that wires up the
 * save and close buttons. Saving trims every field and writes it through an update-or-insert
 * helper. It then asks TitleScene to refresh its AI dropdowns and show a confirmation popup, or
 * shows an error if a write fails. ActivatePanel and InactivatePanel open and close the panel.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SQLite;
using GameLogic;

/// <summary>
/// Every input field is optional: a field left unassigned is skipped on load, save and cleanup, and
/// its stored value is neither read nor written.
/// </summary>
public class APIKeyManager : MonoBehaviour
{
    [Header("API Key Input Fields")]
    [SerializeField] private TMP_InputField _openaiApiKeyInput;
    [SerializeField] private TMP_InputField _anthropicApiKeyInput;
    [SerializeField] private TMP_InputField _googleApiKeyInput;
    [SerializeField] private TMP_InputField _grokApiKeyInput;

    [Header("Save Button")]
    [SerializeField] private Button _saveButton;

    [Header("Panel Control")]
    [SerializeField] private GameObject _apiKeyPanel;
    [SerializeField] private Button _closeButton;

    [Header("References")]
    [SerializeField] private TitleScene _titleScene;

    /// <summary>
    /// Stays null if InitializeDatabaseAsync fails; GetConfigValueAsync then catches the resulting
    /// exception and returns null, while SetConfigValueAsync rethrows it so saving reports an
    /// error.
    /// </summary>
    private SQLiteAsyncConnection _database;
    private bool _isInitialized = false;

    private async void Start()
    {
        // データベース初期化、キー読み込み、イベント設定
        if (!_isInitialized)
        {
            // Both awaits finish before any listener is attached, so a Save click cannot write
            // empty fields over stored keys before they have loaded.
            await InitializeDatabaseAsync();
            await LoadApiKeysAsync();

            // ボタンイベント設定
            if (_saveButton != null)
            {
                _saveButton.onClick.AddListener(OnSaveClicked);
            }

            // テキストフィールドの変更イベント
            if (_openaiApiKeyInput != null) _openaiApiKeyInput.onEndEdit.AddListener(_ => OnApiKeyChanged());
            if (_anthropicApiKeyInput != null) _anthropicApiKeyInput.onEndEdit.AddListener(_ => OnApiKeyChanged());
            if (_googleApiKeyInput != null) _googleApiKeyInput.onEndEdit.AddListener(_ => OnApiKeyChanged());
            if (_grokApiKeyInput != null) _grokApiKeyInput.onEndEdit.AddListener(_ => OnApiKeyChanged());

            // Closeボタンのイベント設定
            if (_closeButton != null)
            {
                _closeButton.onClick.AddListener(InactivatePanel);
            }

            _isInitialized = true;
        }
    }

    private async Task InitializeDatabaseAsync()
    {
        // A failure here is only logged, so Start still goes on to load keys and wire the buttons.
        try
        {
            // UnityのpersistentDataPathを使用してデータベースファイルのパスを設定
            string dbPath = Path.Combine(Application.persistentDataPath, "game_for_ai.db");

            // データベース接続の作成
            _database = new SQLiteAsyncConnection(dbPath);

            // Configテーブルが存在しない場合は作成
            await _database.CreateTableAsync<Config>();
        }
        catch (Exception ex)
        {
            CustomLogger.LogError("データベース初期化エラー: " + ex.Message);
        }
    }

    private async Task LoadApiKeysAsync()
    {
        try
        {
            // OpenAI API キー
            if (_openaiApiKeyInput != null)
            {
                // Masking is set before the stored value arrives, so a loaded key is never shown
                // as plain text.
                _openaiApiKeyInput.contentType = TMP_InputField.ContentType.Password;
                string openaiKey = await GetConfigValueAsync("openai_api_key");
                // A missing row or an empty value leaves whatever text the field already holds.
                if (!string.IsNullOrEmpty(openaiKey))
                {
                    _openaiApiKeyInput.text = openaiKey;
                }
            }

            // Anthropic API キー
            if (_anthropicApiKeyInput != null)
            {
                _anthropicApiKeyInput.contentType = TMP_InputField.ContentType.Password;
                string anthropicKey = await GetConfigValueAsync("anthropic_api_key");
                if (!string.IsNullOrEmpty(anthropicKey))
                {
                    _anthropicApiKeyInput.text = anthropicKey;
                }
            }

            // Google API キー
            if (_googleApiKeyInput != null)
            {
                _googleApiKeyInput.contentType = TMP_InputField.ContentType.Password;
                string googleKey = await GetConfigValueAsync("google_api_key");
                if (!string.IsNullOrEmpty(googleKey))
                {
                    _googleApiKeyInput.text = googleKey;
                }
            }

            // Grok (xAI) API キー
            if (_grokApiKeyInput != null)
            {
                _grokApiKeyInput.contentType = TMP_InputField.ContentType.Password;
                string grokKey = await GetConfigValueAsync("xai_api_key");
                if (!string.IsNullOrEmpty(grokKey))
                {
                    _grokApiKeyInput.text = grokKey;
                }
            }
        }
        catch (Exception ex)
        {
            CustomLogger.LogError("APIキーの読み込みエラー: " + ex.Message);
        }
    }

    private void OnApiKeyChanged()
    {
        // 即座に保存はしない
    }

    private async void OnSaveClicked()
    {
        // The writes run in order and SetConfigValueAsync rethrows. If the second key fails,
        // control jumps to the catch with the first key already saved and the rest unwritten.
        try
        {
            // OpenAI API キー
            if (_openaiApiKeyInput != null)
            {
                // Trimming drops pasted leading or trailing whitespace. An empty field writes an
                // empty string, which LoadApiKeysAsync later treats as no key.
                await SetConfigValueAsync("openai_api_key", _openaiApiKeyInput.text.Trim());
            }

            // Anthropic API キー
            if (_anthropicApiKeyInput != null)
            {
                await SetConfigValueAsync("anthropic_api_key", _anthropicApiKeyInput.text.Trim());
            }

            // Google API キー
            if (_googleApiKeyInput != null)
            {
                await SetConfigValueAsync("google_api_key", _googleApiKeyInput.text.Trim());
            }

            // Grok (xAI) API キー
            if (_grokApiKeyInput != null)
            {
                await SetConfigValueAsync("xai_api_key", _grokApiKeyInput.text.Trim());
            }

            CustomLogger.Log("APIキーを保存しました");

            // TitleSceneのドロップダウン更新とポップアップ表示
            if (_titleScene != null)
            {
                // Reached only after every assigned field has been written without error.
                _titleScene.RefreshAIDropdowns();

                // 保存完了ポップアップを表示
                string popupTitle = GameSettings.GetText("保存完了", "Save Complete");
                // GameSettings.GetText receives a Japanese and an English variant of each string.
                string popupMessage = GameSettings.GetText("APIキーを保存しました", "API keys have been saved");
                _titleScene.ShowPopup(popupTitle, popupMessage);
            }
        }
        catch (Exception ex)
        {
            CustomLogger.LogError("APIキーの保存エラー: " + ex.Message);
            if (_titleScene != null)
            {
                _titleScene.ShowError(GameSettings.GetText("APIキーの保存に失敗しました: " + ex.Message, "Failed to save API keys: " + ex.Message));
            }
        }
    }

    /// <summary>
    /// Returns the Value of the first Config row whose Key matches. It returns null when there is
    /// no such row or when the query throws, and callers treat null and empty alike.
    /// </summary>
    private async Task<string> GetConfigValueAsync(string key)
    {
        try
        {
            var config = await _database.Table<Config>().Where(c => c.Key == key).FirstOrDefaultAsync();
            return config?.Value;
        }
        catch (Exception ex)
        {
            CustomLogger.LogError($"Config取得エラー ({key}): " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Update-or-insert by Key: a row found by the same query as GetConfigValueAsync is changed in
    /// place, otherwise a new row is inserted. If several rows share a key, only the first one
    /// found is updated.
    /// </summary>
    private async Task SetConfigValueAsync(string key, string value)
    {
        try
        {
            var config = await _database.Table<Config>().Where(c => c.Key == key).FirstOrDefaultAsync();

            if (config != null)
            {
                // 既存の値を更新
                config.Value = value;
                await _database.UpdateAsync(config);
            }
            else
            {
                // 新しい値を挿入
                config = new Config
                {
                    Key = key,
                    Value = value
                };
                await _database.InsertAsync(config);
            }
        }
        catch (Exception ex)
        {
            // Logged and rethrown, so Save shows the error popup instead of the success one.
            CustomLogger.LogError($"Config保存エラー ({key}): " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// パネルを表示
    /// </summary>
    public void ActivatePanel()
    {
        CustomLogger.Log("ActivatePanelが呼ばれました");
        // A missing panel reference is logged as an error rather than thrown; the state is logged
        // before and after activation.
        if (_apiKeyPanel != null)
        {
            CustomLogger.Log($"_apiKeyPanelの現在の状態: {_apiKeyPanel.activeSelf}");
            _apiKeyPanel.SetActive(true);
            CustomLogger.Log($"_apiKeyPanelをアクティベートしました: {_apiKeyPanel.activeSelf}");
        }
        else
        {
            CustomLogger.LogError("_apiKeyPanelがnullです");
        }
    }

    /// <summary>
    /// パネルを非表示
    /// </summary>
    public void InactivatePanel()
    {
        // Wired to the close button in Start; like ActivatePanel, it only logs when the panel is
        // missing.
        CustomLogger.Log("InactivatePanelが呼ばれました");
        if (_apiKeyPanel != null)
        {
            _apiKeyPanel.SetActive(false);
            CustomLogger.Log("_apiKeyPanelを非アクティベートしました");
        }
        else
        {
            CustomLogger.LogError("_apiKeyPanelがnullです");
        }
    }

    private void OnEnable()
    {
        CustomLogger.Log("APIKeyManager OnEnableが呼ばれました");
    }

    private void OnDestroy()
    {
        // イベントリスナーの削除
        if (_saveButton != null)
        {
            _saveButton.onClick.RemoveListener(OnSaveClicked);
        }

        if (_closeButton != null)
        {
            _closeButton.onClick.RemoveListener(InactivatePanel);
        }

        // The input fields' listeners were anonymous lambdas, so the whole onEndEdit event is
        // cleared, which also drops any other listeners on it.
        if (_openaiApiKeyInput != null)
        {
            _openaiApiKeyInput.onEndEdit.RemoveAllListeners();
        }

        if (_anthropicApiKeyInput != null)
        {
            _anthropicApiKeyInput.onEndEdit.RemoveAllListeners();
        }

        if (_googleApiKeyInput != null)
        {
            _googleApiKeyInput.onEndEdit.RemoveAllListeners();
        }

        if (_grokApiKeyInput != null)
        {
            _grokApiKeyInput.onEndEdit.RemoveAllListeners();
        }
    }
}
