/*
 * Serializable shapes for the configuration files. Provider files list their models along with API
 * URLs. The game file names default players A and B and holds command-line short names and help
 * text. ModelWithProvider adds the owning provider to a model so models can be listed flat.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class ModelDefinition
{
    public string id;
    public string displayName;
    public bool enabled;
}

[Serializable]
public class ModelWithProvider : ModelDefinition
{
    public string provider;
}

[Serializable]
public class ProviderConfiguration
{
    public string provider;
    public string apiUrl;
    public string defaultApiUrl;
    public List<ModelDefinition> models;
}

[Serializable]
public class GameModelSettings
{
    public DefaultPlayers defaultPlayers;
}

[Serializable]
public class DefaultPlayers
{
    public string playerA;
    public string playerB;
}

[Serializable]
public class CliSettings
{
    /// <summary>
    /// Short names mapped to model ids. JsonUtility skips dictionaries, so game-settings.json is
    /// read with JsonConvert.
    /// </summary>
    public Dictionary<string, string> modelMappings;
    public List<string> helpText;
}

[Serializable]
public class GameConfiguration
{
    public GameModelSettings gameSettings;
    public CliSettings cliSettings;
}
