/*
 * Loads character master data from the Characters text resource into a cached list and an Id-keyed
 * map, can overwrite names from a per-language resource, and builds Character objects from the
 * result. The caches fill lazily: GetCharacterData and CreateCharactersWithPrefabs call
 * LoadCharacters when their cache is empty. A language change clears both caches, so the next call
 * reloads with the new names. The file also holds Config, a SQLite key/value row, and
 * CustomLogger, which writes each message to a per-session file and a log service client before
 * printing it to the Unity console.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameLogic {

public static class CharacterCSVLoader
{
    /// <summary>
    /// Holds every parsed row in file order, duplicates included.
    /// </summary>
    private static List<CharacterData> _characterDataList;
    /// <summary>
    /// Keyed by Id. With duplicate Ids the later row wins, and localization renames only that
    /// object.
    /// </summary>
    private static Dictionary<string, CharacterData> _characterDataMap;

    /// <summary>
    /// Runs on first use of the class, so the language subscription exists only once something has
    /// touched the loader.
    /// </summary>
    static CharacterCSVLoader()
    {
        _characterDataList = new List<CharacterData>();
        _characterDataMap = new Dictionary<string, CharacterData>();

        // 言語変更イベントに登録
        LanguageManager.OnLanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// 言語が変更されたときの処理
    /// </summary>
    private static void OnLanguageChanged()
    {
        // Only empties the caches; reloading waits until a lookup finds them empty.
        _characterDataList.Clear();
        _characterDataMap.Clear();
    }

    /// <summary>
    /// CSVファイルからキャラクターデータを読み込みます
    /// </summary>
    public static List<CharacterData> LoadCharacters()
    {
        // Clearing first makes every call a full reload. The returned list is the cache itself, so
        // a later load or language change alters what the caller holds.
        _characterDataList.Clear();
        _characterDataMap.Clear();

        // Resourcesフォルダからマスターデータを読み込む
        LoadMasterCharacters();
        
        // 英語モードの場合は名前をローカライズ
        if (GameSettings.CurrentLanguage != Language.Japanese)
        {
            // Only names come from the localized file; Ids, stats and prefab names always come
            // from the master file.
            ApplyLocalization();
        }

        return _characterDataList;
    }

    /// <summary>
    /// マスターデータ(Characters.csv)を読み込みます
    /// </summary>
    private static void LoadMasterCharacters()
    {
        TextAsset csvFile = Resources.Load<TextAsset>("Characters");

        if (csvFile == null)
        {
            CustomLogger.LogError("Characters.csv が見つかりません");
            return;
        }

        // Splitting on both CR and LF with empty entries removed handles either line ending and
        // skips blank lines. The row numbers in warnings therefore count non-blank lines, with the
        // header as 1.
        string[] lines = csvFile.text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // The first line is a header, so a file holding only the header has no data.
        if (lines.Length < 2)
        {
            CustomLogger.LogError("Characters.csv にデータがありません");
            return;
        }

        for (int i = 1; i < lines.Length; i++)
        {
            string[] values = ParseCSVLine(lines[i]);

            // Columns in order are Id, Name, MaxHp, MaxMp, Power, Defence and PrefabName; extra
            // columns are ignored.
            if (values.Length < 7)
            {
                CustomLogger.LogWarning($"Characters.csv の行 {i + 1} が不正です: {lines[i]}");
                continue;
            }

            // A non-numeric stat makes int.Parse throw before the object is added. The bad row is
            // logged and skipped while later rows still load.
            try
            {
                CharacterData data = new CharacterData
                {
                    Id = values[0],
                    Name = values[1],
                    MaxHp = int.Parse(values[2]),
                    MaxMp = int.Parse(values[3]),
                    Power = int.Parse(values[4]),
                    Defence = int.Parse(values[5]),
                    PrefabName = values[6]
                };

                _characterDataList.Add(data);
                _characterDataMap[data.Id] = data;
            }
            catch (Exception ex)
            {
                CustomLogger.LogError($"Characters.csv の行 {i + 1} の解析に失敗しました: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// ローカライズデータを適用 (該当言語CSVから名前を取得)
    /// </summary>
    private static void ApplyLocalization()
    {
        // Only English has a localized file. For any other non-Japanese language the suffix is
        // empty and the master names are kept.
        string suffix = GameSettings.CurrentLanguage == Language.English ? "EN" : "";
        if (string.IsNullOrEmpty(suffix)) return;
        
        TextAsset csvFile = Resources.Load<TextAsset>($"Characters_{suffix}");
        
        if (csvFile == null)
        {
            CustomLogger.LogWarning($"Characters_{suffix}.csv が見つかりません");
            return;
        }

        string[] lines = csvFile.text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // Starts at 1 to skip the header.
        for (int i = 1; i < lines.Length; i++)
        {
            string[] values = ParseCSVLine(lines[i]);
            
            // 最低限IDと名前が必要
            if (values.Length < 2)
            {
                CustomLogger.LogWarning($"Characters_{suffix}.csv の行 {i + 1} が不正です: {lines[i]}");
                continue;
            }
            
            string id = values[0];
            string name = values[1];
            
            // Rows whose Id is not in the master map are reported and ignored.
            if (_characterDataMap.ContainsKey(id))
            {
                _characterDataMap[id].Name = name;
            }
            else
            {
                CustomLogger.LogWarning($"Characters_{suffix}.csv に存在するID '{id}' がマスターデータに見つかりません");
            }
        }
        
        CustomLogger.Log($"キャラクターローカライズデータを適用しました ({suffix})");
    }

    /// <summary>
    /// CSV行を解析します
    /// </summary>
    private static string[] ParseCSVLine(string line)
    {
        // A quote toggles quoted mode and is dropped, and commas inside quotes stay in the field,
        // so a,"b,c",d yields a, b,c and d. Fields are not trimmed, and a doubled quote toggles
        // twice and vanishes.
        List<string> result = new List<string>();
        bool inQuotes = false;
        string current = "";

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(current);
                current = "";
            }
            else
            {
                current += c;
            }
        }

        // The last field has no trailing comma, so it is added after the loop; an empty line still
        // yields one empty field.
        result.Add(current);
        return result.ToArray();
    }

    /// <summary>
    /// キャラクターIDから CharacterData を取得します
    /// </summary>
    public static CharacterData GetCharacterData(string id)
    {
        // キャッシュが空の場合はロード
        if (_characterDataMap.Count == 0)
        {
            // If loading finds no rows, the map stays empty and every later call reloads again.
            LoadCharacters();
        }

        if (_characterDataMap.TryGetValue(id, out CharacterData data))
        {
            return data;
        }

        // A missing Id is logged and null is returned, so callers must check.
        CustomLogger.LogError($"キャラクターID '{id}' が見つかりません");
        return null;
    }

    /// <summary>
    /// プレハブマップからキャラクターのリストを作成します
    /// </summary>
    public static List<Character> CreateCharactersWithPrefabs(Dictionary<string, GameObject> prefabMap)
    {
        // Builds new Character instances on every call, each starting at full HP and MP.
        if (_characterDataList.Count == 0)
        {
            LoadCharacters();
        }

        List<Character> characters = new List<Character>();

        foreach (CharacterData data in _characterDataList)
        {
            GameObject prefab = null;

            // プレハブが指定されている場合は取得
            if (prefabMap != null && prefabMap.TryGetValue(data.PrefabName, out GameObject foundPrefab))
            {
                prefab = foundPrefab;
            }
            else if (UnityViewManager.IsUnityMode)
            {
                // A missing prefab is warned about only in Unity mode; the character is still
                // created with a null prefab.
                CustomLogger.LogWarning($"プレハブ '{data.PrefabName}' が見つかりません");
            }

            Character character = new Character(data.Id, data.Name, data.MaxHp, data.MaxMp, data.Power, data.Defence, prefab);
            characters.Add(character);
        }

        return characters;
    }
}

/// <summary>
/// Row type for a SQLite key/value table. Key is unique and neither column may be null.
/// </summary>
public class Config
{
    [SQLite.PrimaryKey, SQLite.AutoIncrement]
    public int Id { get; set; }

    [SQLite.NotNull, SQLite.Unique]
    public string Key { get; set; }

    [SQLite.NotNull]
    public string Value { get; set; }
}

/// <summary>
/// カスタムロガー - ログファイル出力機能付き
/// </summary>
public static class CustomLogger
{
    /// <summary>
    /// Stays null if opening the file failed or after CloseLogger. WriteLog then skips the file,
    /// while the console still gets the message.
    /// </summary>
    private static System.IO.StreamWriter _logWriter;
    private static string _logFilePath;
    /// <summary>
    /// Serialises writes against each other and against CloseLogger.
    /// </summary>
    private static readonly object _lockObject = new object();

    /// <summary>
    /// Runs on first use, so the file is created and named at the first logger call, not at app
    /// start.
    /// </summary>
    static CustomLogger()
    {
        InitializeLogger();
        // アプリケーション終了時にクリーンアップ
        UnityEngine.Application.quitting += CloseLogger;
    }

    /// <summary>
    /// ロガーを初期化（ファイルを開く）
    /// </summary>
    private static void InitializeLogger()
    {
        UnityEngine.Debug.Log("[CustomLogger] InitializeLogger開始");
        
        // タイムスタンプ付きファイル名を生成
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The name has one-second resolution. AutoFlush below pushes each line to the file as it
        // is written.
        string fileName = $"PlayLog_{timestamp}.txt";

        // persistentDataPath（読み書き可能な永続領域）
        _logFilePath = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, fileName);

        try
        {
            // 念のためディレクトリ存在確認して作成
            string directory = System.IO.Path.GetDirectoryName(_logFilePath);
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            _logWriter = new System.IO.StreamWriter(_logFilePath, false); // false = 上書き
            _logWriter.AutoFlush = true;
            UnityEngine.Debug.Log($"[CustomLogger] ログファイル作成完了: {_logFilePath}");
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError($"Failed to initialize custom logger: {ex.Message}");
        }
    }

    /// <summary>
    /// Debug.Log の代替 - ログファイルとコンソールに出力
    /// </summary>
    public static void Log(string message)
    {
        WriteLog("LOG", message);
        UnityEngine.Debug.Log(message);
    }

    /// <summary>
    /// Debug.LogWarning の代替
    /// </summary>
    public static void LogWarning(string message)
    {
        WriteLog("WARNING", message);
        UnityEngine.Debug.LogWarning(message);
    }

    /// <summary>
    /// Debug.LogError の代替
    /// </summary>
    public static void LogError(string message)
    {
        WriteLog("ERROR", message);
        UnityEngine.Debug.LogError(message);
    }

    /// <summary>
    /// string.Format を使用したログ出力
    /// </summary>
    public static void LogFormat(string format, params object[] args)
    {
        // A mismatch between format and arguments throws FormatException from string.Format before
        // anything is logged.
        string message = string.Format(format, args);
        Log(message);
    }

    /// <summary>
    /// ログファイルに書き込む内部メソッド
    /// （UnityEngine.Debug.Log は呼ばない = 二重出力防止）
    /// </summary>
    private static void WriteLog(string level, string message)
    {
        lock (_lockObject)
        {
            if (_logWriter != null)
            {
                try
                {
                    string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                    string formattedMessage = $"[{timestamp}] [{level}] {message}";
                    _logWriter.WriteLine(formattedMessage);

                    // サーバー送信用ログにも追加（送信クライアント自身とロガー自身のログは再帰防止のため除外）
                    if (!message.Contains("[GameLogServiceClient]") && !message.Contains("[CustomLogger]"))
                    {
                        try
                        {
                            // Forwarding happens only while the file writer is open. Any exception
                            // from the client is swallowed, so the file line still stands.
                            var logServiceClient = GameForLm.Network.GameLogServiceClient.Instance;
                            if (logServiceClient != null)
                            {
                                logServiceClient.AddLog(formattedMessage);
                            }
                        }
                        catch (Exception)
                        {
                            // 送信用ログへの追加失敗はファイル出力に影響させない
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Printed through Debug directly rather than through Log, so a failing file
                    // write cannot loop back into WriteLog.
                    UnityEngine.Debug.LogError($"Failed to write to log file: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// ログファイルを閉じる
    /// </summary>
    private static void CloseLogger()
    {
        lock (_lockObject)
        {
            if (_logWriter != null)
            {
                // After this, WriteLog skips the file; the path is still returned by
                // GetLogFilePath.
                _logWriter.Close();
                _logWriter = null;
            }
        }
    }

    /// <summary>
    /// ログファイルのパスを取得
    /// </summary>
    public static string GetLogFilePath()
    {
        // Calling this triggers initialization, and the path is set even if opening the file
        // failed.
        return _logFilePath;
    }
}
}
