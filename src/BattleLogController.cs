/*
 * Shows the AI request and response records stored for one battle in the local SQLite database,
 * one record at a time. SetCurrentBattleId picks the battle, and ShowLatestRecord loads its newest
 * record. The next and previous buttons then step through that battle's records in rowid order.
 * _currentRecordId holds the rowid of the record on screen and is the anchor for each step. Every
 * loaded record goes through DisplayRecord, which fills the text fields that are assigned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using SQLite;
using System.IO;
using GameLogic;
using GameLogic.Database;
using System;
using UnityEngine.EventSystems;

public class BattleLogController : MonoBehaviour
{
    [SerializeField] private Button _nextButton;
    [SerializeField] private Button _prevButton;
    [SerializeField] private TextMeshProUGUI _currentLogText;
    [SerializeField] private TextMeshProUGUI _promptDisplayText;
    [SerializeField] private TextMeshProUGUI _responseDisplayText;
    [SerializeField] private TextMeshProUGUI _aiNameDisplayText;
    [SerializeField] private GameObject _aiNameDisplayObject;
    
    private SQLiteAsyncConnection _database;
    private string _currentBattleId;
    /// <summary>
    /// Rowid of the record on screen. It is -1 until a record has been shown, and that value keeps
    /// the next and previous buttons from querying.
    /// </summary>
    private int _currentRecordId = -1;
    private BattleScene _battleScene;
    
    void Awake()
    {
        // EventSystemの存在を確認
        var eventSystem = EventSystem.current;

        // Canvasコンポーネントの確認
        var canvas = GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
        }
        else
        {
            CustomLogger.LogError("[BattleLogController] 親オブジェクトにCanvasが見つかりません！");
        }
    }
    
    void Start()
    {
        // Prefers a BattleScene among the parents and falls back to a search of the whole scene.
        _battleScene = GetComponentInParent<BattleScene>();
        if (_battleScene == null)
        {
            _battleScene = FindAnyObjectByType<BattleScene>();
        }
        
        InitializeDatabase();

        if (_nextButton != null)
        {
            _nextButton.onClick.AddListener(OnNextButtonClicked);
            
            // ボタンのイメージ設定を確認
            var nextButtonImage = _nextButton.GetComponent<Image>();
            // Turning on raycastTarget lets the button image receive pointer hits, so clicks reach
            // onClick.
            if (nextButtonImage != null && !nextButtonImage.raycastTarget)
            {
                nextButtonImage.raycastTarget = true;
            }
        }
        else
        {
            CustomLogger.LogWarning("[BattleLogController] 次へボタンがnullです！");
        }
        
        if (_prevButton != null)
        {
            _prevButton.onClick.AddListener(OnPrevButtonClicked);
            
            // ボタンのイメージ設定を確認
            var prevButtonImage = _prevButton.GetComponent<Image>();
            if (prevButtonImage != null && !prevButtonImage.raycastTarget)
            {
                prevButtonImage.raycastTarget = true;
            }
        }
        else
        {
            CustomLogger.LogWarning("[BattleLogController] 前へボタンがnullです！");
        }
    }
    
    void Update()
    {
    }
    
    private void InitializeDatabase()
    {
        try
        {
            // The database file lives under persistentDataPath. If opening it fails, _database
            // stays null and the methods that use it return early.
            string dbPath = Path.Combine(Application.persistentDataPath, "game_for_ai.db");
            _database = new SQLiteAsyncConnection(dbPath, true);
        }
        catch (System.Exception ex)
        {
            CustomLogger.LogError($"[BattleLogController] データベース接続エラー: {ex.Message}");
        }
    }
    
    public void SetCurrentBattleId(string battleId)
    {
        _currentBattleId = battleId;
    }
    
    /// <summary>
    /// Retries the connection if Start's attempt failed. The query selects rowid as Id, so the
    /// record's Id holds the rowid used as the navigation anchor. If the battle has no records,
    /// _currentRecordId and the shown text stay unchanged.
    /// </summary>
    public async void ShowLatestRecord()
    {
        if (_database == null)
        {
            InitializeDatabase();
            if (_database == null) return;
        }
        
        try
        {
            var records = await _database.QueryAsync<AIRequestResponse>(
                "SELECT rowid AS Id, * FROM AIRequestResponse WHERE BattleId = ? ORDER BY rowid DESC LIMIT 1", 
                _currentBattleId);
            
            var record = records?.FirstOrDefault();
            if (record != null)
            {
                _currentRecordId = record.Id;
                DisplayRecord(record);
            }
            else
            {
                CustomLogger.LogWarning($"[BattleLogController] バトルIDのレコードが見つかりません: {_currentBattleId}");
            }
        }
        catch (System.Exception ex)
        {
            CustomLogger.LogError($"[BattleLogController] 最新レコードの読み込みエラー: {ex.Message}");
        }
    }
    
    private void DisplayRecord(AIRequestResponse record)
    {
        if (record == null) return;
        
        if (_currentLogText != null)
        {
            // Shows at most one decimal place, so a turn of 3 shows as "3" and 2.5 as "2.5".
            _currentLogText.text = record.TurnNumber.ToString("0.#");
        }
        
        if (_promptDisplayText != null)
        {
            _promptDisplayText.text = record.RequestPrompt;
            // Rebuilding the layout immediately makes sizes match the new text in this frame
            // rather than at the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_promptDisplayText.GetComponent<RectTransform>());
        }
        
        if (_responseDisplayText != null)
        {
            _responseDisplayText.text = record.ParsedResponse;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_responseDisplayText.GetComponent<RectTransform>());
        }
        
        if (_aiNameDisplayObject != null)
        {
            // Hides the name panel when the record has no player name.
            bool isValidName = !string.IsNullOrEmpty(record.PlayerName);
            _aiNameDisplayObject.SetActive(isValidName);
            
            if (isValidName && _aiNameDisplayText != null)
            {
                _aiNameDisplayText.text = record.PlayerName;
                LayoutRebuilder.ForceRebuildLayoutImmediate(_aiNameDisplayText.GetComponent<RectTransform>());
            }
        }
    }
    
    private async void OnNextButtonClicked()
    {
        // Finds the smallest rowid above the current one for the same battle, which skips rows
        // belonging to other battles. At the last record the query returns nothing and the display
        // stays as it is.
        if (_database == null || _currentRecordId <= 0) return;
        
        try
        {
            var records = await _database.QueryAsync<AIRequestResponse>(
                "SELECT rowid AS Id, * FROM AIRequestResponse WHERE BattleId = ? AND rowid > ? ORDER BY rowid LIMIT 1", 
                _currentBattleId, _currentRecordId);
            
            var record = records?.FirstOrDefault();
            if (record != null)
            {
                _currentRecordId = record.Id;
                DisplayRecord(record);
            }
        }
        catch (System.Exception ex)
        {
            CustomLogger.LogError($"[BattleLogController] 次のレコードの読み込みエラー: {ex.Message}");
        }
    }
    
    private async void OnPrevButtonClicked()
    {
        // Mirror of the next button: it takes the largest rowid below the current one, and nothing
        // changes at the first record.
        if (_database == null || _currentRecordId <= 0) return;
        
        try
        {
            var records = await _database.QueryAsync<AIRequestResponse>(
                "SELECT rowid AS Id, * FROM AIRequestResponse WHERE BattleId = ? AND rowid < ? ORDER BY rowid DESC LIMIT 1", 
                _currentBattleId, _currentRecordId);
            
            var record = records?.FirstOrDefault();
            if (record != null)
            {
                _currentRecordId = record.Id;
                DisplayRecord(record);
            }
        }
        catch (System.Exception ex)
        {
            CustomLogger.LogError($"[BattleLogController] 前のレコードの読み込みエラー: {ex.Message}");
        }
    }
    
    void OnDestroy()
    {
        // Removes the listeners added in Start.
        if (_nextButton != null)
        {
            _nextButton.onClick.RemoveListener(OnNextButtonClicked);
        }
        
        if (_prevButton != null)
        {
            _prevButton.onClick.RemoveListener(OnPrevButtonClicked);
        }
    }
} 
