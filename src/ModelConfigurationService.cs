/*
 * Lazily created singleton that loads all configuration on first access. Provider files from
 * StreamingAssets/Config fill a map keyed by lower-cased provider name. The game settings file
 * supplies default players and command-line mappings, and a user file in the documents folder
 * holds user settings. Enabled models are then indexed by id. Missing or unreadable files are
 * logged and replaced by defaults, while model lookups return null for unknown ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using LLMBattle.Localization;
using Newtonsoft.Json;

using GameLogic;

public class ModelConfigurationService
{
    /// <summary>
    /// Created on the first read of Instance; construction runs every load, so that first access
    /// does file I/O.
    /// </summary>
    private static ModelConfigurationService _instance;
    /// <summary>
    /// Keys are lower-cased provider names, so names differing only in case share one entry, and a
    /// later file with the same name replaces an earlier one.
    /// </summary>
    private Dictionary<string, ProviderConfiguration> _providers;
    private GameConfiguration _gameConfiguration;
    private UserConfiguration _userConfiguration;
    /// <summary>
    /// Enabled models with a non-empty id only; filled from _providers by BuildModelDictionary.
    /// </summary>
    private Dictionary<string, ModelDefinition> _allModels;
    
    public static ModelConfigurationService Instance => _instance ??= new ModelConfigurationService();
    
    // カスタムログメソッド
    private static void Log(string message)
    {
        CustomLogger.Log(message);
    }
    
    private static void LogWarning(string message)
    {
        CustomLogger.LogWarning(message);
    }
    
    private static void LogError(string message)
    {
        CustomLogger.LogError(message);
    }
    
    private ModelConfigurationService()
    {
        LoadConfigurations();
    }
    
    /// <summary>
    /// Public so configuration can be reloaded. Both maps are replaced with new instances, and
    /// BuildModelDictionary must run last because it reads the providers loaded first.
    /// </summary>
    public void LoadConfigurations()
    {
        _providers = new Dictionary<string, ProviderConfiguration>();
        _allModels = new Dictionary<string, ModelDefinition>();
        
        LoadProviderConfigurations();
        LoadGameConfiguration();
        LoadUserConfiguration();
        BuildModelDictionary();
    }
    
    private void LoadProviderConfigurations()
    {
        var configFiles = new[]
        {
            "openai-models.json",
            "anthropic-models.json",
            "google-models.json",
            "xai-models.json"
        };
        
        // Each file is handled on its own: a missing file only logs a warning and an exception
        // skips just that file, so the other providers still load.
        foreach (var configFile in configFiles)
        {
            try
            {
                var path = GetConfigPath(configFile);
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var config = JsonUtility.FromJson<ProviderConfiguration>(json);
                    if (config != null && !string.IsNullOrEmpty(config.provider))
                    {
                        _providers[config.provider.ToLower()] = config;
                    }
                }
                else
                {
                    LogWarning($"プロバイダー設定ファイルが見つかりません: {path}");
                }
            }
            catch (Exception ex)
            {
                LogError($"プロバイダー設定の読み込みに失敗しました {configFile}: {ex.Message}");
            }
        }
    }
    
    private void LoadGameConfiguration()
    {
        try
        {
            var path = GetConfigPath("game-settings.json");
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // Defaults are used only when the file is missing or reading throws; parsed
                // content is kept even with sections absent, and the getters below cover null
                // sections. JsonUtility cannot read the modelMappings dictionary, so JsonConvert
                // reads this file.
                _gameConfiguration = JsonConvert.DeserializeObject<GameConfiguration>(json);
            }
            else
            {
                LogWarning($"ゲーム設定ファイルが見つかりません: {path}");
                // デフォルト設定を作成
                CreateDefaultGameConfiguration();
            }
        }
        catch (Exception ex)
        {
            LogError($"ゲーム設定の読み込みに失敗しました: {ex.Message}");
            CreateDefaultGameConfiguration();
        }
    }
    
    private void LoadUserConfiguration()
    {
        try
        {
            var path = GetUserConfigPath("user-config.json");
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // A parse error goes to the catch below, which logs it and falls back to a fresh
                // UserConfiguration.
                _userConfiguration = JsonUtility.FromJson<UserConfiguration>(json);
                Log("ユーザー設定を読み込みました");
            }
            else
            {
                // デフォルト設定を作成
                _userConfiguration = new UserConfiguration();
            }
        }
        catch (Exception ex)
        {
            LogError($"ユーザー設定の読み込みに失敗しました: {ex.Message}");
            _userConfiguration = new UserConfiguration();
        }
    }
    
    private void BuildModelDictionary()
    {
        _allModels.Clear();
        
        foreach (var provider in _providers.Values)
        {
            if (provider.models != null)
            {
                foreach (var model in provider.models)
                {
                    if (model.enabled && !string.IsNullOrEmpty(model.id))
                    {
                        // A later provider's model with the same id overwrites an earlier one, so
                        // which entry wins depends on the provider map's enumeration order.
                        _allModels[model.id] = model;
                    }
                }
            }
        }
    }
    
    private void CreateDefaultGameConfiguration()
    {
        // Used when the game file is missing or reading throws; its default players match the
        // fallbacks of the default-player getters below.
        _gameConfiguration = new GameConfiguration
        {
            gameSettings = new GameModelSettings
            {
                defaultPlayers = new DefaultPlayers
                {
                    playerA = "claude-3-5-haiku-20241022",
                    playerB = "gpt-4.1-mini",
                }
            },
            cliSettings = new CliSettings
            {
                modelMappings = new Dictionary<string, string>
                {
                    ["claude-haiku"] = "claude-3-5-haiku-20241022",
                    ["gpt-4o"] = "gpt-4o"
                },
                helpText = new List<string> { "Default models available" }
            }
        };
    }
    
    private string GetConfigPath(string fileName)
    {
        return Path.Combine(Application.streamingAssetsPath, "Config", fileName);
    }
    
    private string GetUserConfigPath(string fileName)
    {
        // Creates the per-user folder on every call, so loading and saving can both assume it
        // exists; CreateDirectory does nothing when the folder is already there.
        var dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GameForLm");
        Directory.CreateDirectory(dataPath);
        return Path.Combine(dataPath, fileName);
    }
    
    // Public API methods
    public string GetDefaultPlayerAModel() => 
        _gameConfiguration?.gameSettings?.defaultPlayers?.playerA ?? "claude-3-5-haiku-20241022";
    
    public string GetDefaultPlayerBModel() => 
        _gameConfiguration?.gameSettings?.defaultPlayers?.playerB ?? "gpt-4.1-mini";
    
    /// <summary>
    /// A missing mapping section yields a new empty dictionary on each call, so edits to it are not
    /// kept; when present, the stored dictionary itself is returned.
    /// </summary>
    public Dictionary<string, string> GetCliModelMappings() => 
        _gameConfiguration?.cliSettings?.modelMappings ?? new Dictionary<string, string>();
    
    public List<string> GetCliHelpText() => 
        _gameConfiguration?.cliSettings?.helpText ?? new List<string>();
    
    public ModelDefinition GetModelById(string modelId)
    {
        // Finds only enabled models with an id; modelId must not be null, since
        // Dictionary.TryGetValue throws on a null key.
        return _allModels.TryGetValue(modelId, out var model) ? model : null;
    }
    
    public List<ModelWithProvider> GetAllModels()
    {
        // Built fresh on each call from the provider lists, not from _allModels. A model id
        // repeated across providers therefore appears once per provider, and enabled models with
        // empty ids are included.
        var models = new List<ModelWithProvider>();
        foreach (var provider in _providers.Values)
        {
            if (provider.models != null)
            {
                foreach (var model in provider.models)
                {
                    if (model.enabled)
                    {
                        // Copies into a new object so the provider name can be attached without
                        // changing the stored definition.
                        models.Add(new ModelWithProvider
                        {
                            id = model.id,
                            displayName = model.displayName,
                            enabled = model.enabled,
                            provider = provider.provider
                        });
                    }
                }
            }
        }
        return models;
    }
    
    public string GetApiUrlForModel(string modelId)
    {
        foreach (var provider in _providers.Values)
        {
            if (provider.models != null)
            {
                // Matches any listed model, enabled or not, and returns the first matching
                // provider's apiUrl as stored; an unknown id gives null.
                if (provider.models.Exists(m => m.id == modelId))
                {
                    return provider.apiUrl;
                }
            }
        }
        return null;
    }
    
    public void SaveUserConfiguration()
    {
        try
        {
            var path = GetUserConfigPath("user-config.json");
            // Pretty-printed JSON; write errors are logged and swallowed, so callers get no signal
            // of failure.
            var json = JsonUtility.ToJson(_userConfiguration, true);
            File.WriteAllText(path, json);
            Log("ユーザー設定を保存しました");
        }
        catch (Exception ex)
        {
            LogError($"ユーザー設定の保存に失敗しました: {ex.Message}");
        }
    }
}
