/*
 * Holds the model catalog that AIClient routes on: each model carries a name and a provider
 * string. AIModelProvider lazily builds a two-level index, provider then model id, from
 * ModelConfigurationService on first use, and answers lookups from it. The per-provider static
 * classes are thin facades that pass a fixed provider string into it. Refreshing through any
 * facade rebuilds the catalog for every provider.
 */
using System.Collections.Generic;
using System.Linq;

namespace GameLogic.AI
{
    // AIモデルの基本クラス
    public abstract class AIModel
    {
        public string Name { get; }

        /// <summary>
        /// AIClient compares this value exactly against strings such as "OpenAI" and "XAI" to pick
        /// the request format.
        /// </summary>
        public abstract string Provider { get; }

        protected AIModel(string name)
        {
            Name = name;
        }
    }

    // AIモデルの動的プロバイダー
    public static class AIModelProvider
    {
        /// <summary>
        /// Outer keys use the default case-sensitive comparer, while each inner dictionary ignores
        /// case, so model ids match in any case but provider names must match exactly.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, GenericAIModel>> _providerModels =
            new Dictionary<string, Dictionary<string, GenericAIModel>>();
        private static bool _initialized = false;


        private static void Initialize()
        {
            // There is no locking, so the first call from any public method does the build.
            if (_initialized) return;

            var models = ModelConfigurationService.Instance.GetAllModels();
            foreach (var model in models)
            {
                // プロバイダーが空の場合やnullの場合もスキップ
                if (string.IsNullOrEmpty(model.provider)) continue;

                if (!_providerModels.ContainsKey(model.provider))
                {
                    // Models with a null or empty provider were skipped above, so every outer key
                    // is a non-empty string.
                    _providerModels[model.provider] = new Dictionary<string, GenericAIModel>(System.StringComparer.OrdinalIgnoreCase);
                }

                var aiModel = new GenericAIModel(model.id, model.provider);
                // A repeated id for the same provider overwrites the earlier entry, so the last
                // configured one wins.
                _providerModels[model.provider][model.id] = aiModel;
            }

            _initialized = true;
        }

        public static AIModel Get(string provider, string modelName)
        {
            Initialize();

            // Throws ArgumentException when either the provider or the model id is unknown, rather
            // than returning null.
            if (_providerModels.TryGetValue(provider, out var models))
            {
                if (models.TryGetValue(modelName, out var model))
                {
                    return model;
                }
            }

            throw new System.ArgumentException($"{provider} model '{modelName}' not found");
        }

        public static IEnumerable<AIModel> GetAllModels(string provider)
        {
            Initialize();

            // An unknown provider yields an empty sequence instead of an exception.
            if (_providerModels.TryGetValue(provider, out var models))
            {
                return models.Values;
            }

            return Enumerable.Empty<AIModel>();
        }

        public static IEnumerable<AIModel> GetAllModels()
        {
            Initialize();

            // Flattens all providers' models, grouped by provider, in dictionary enumeration
            // order.
            return _providerModels.Values.SelectMany(dict => dict.Values);
        }

        public static void RefreshModels()
        {
            // The flag is reset before clearing, so Initialize rebuilds from the configuration
            // service instead of returning early.
            _initialized = false;
            _providerModels.Clear();
            Initialize();
        }
    }

    // Anthropicモデル
    public static class AnthropicModels
    {
        public static AIModel Get(string modelName)
        {
            return AIModelProvider.Get("Anthropic", modelName);
        }

        public static IEnumerable<AIModel> GetAllModels()
        {
            return AIModelProvider.GetAllModels("Anthropic");
        }

        public static void RefreshModels()
        {
            // Rebuilds all providers' models, not only this one's.
            AIModelProvider.RefreshModels();
        }
    }

    // OpenAIモデル
    public static class OpenAIModels
    {
        public static AIModel Get(string modelName)
        {
            return AIModelProvider.Get("OpenAI", modelName);
        }

        public static IEnumerable<AIModel> GetAllModels()
        {
            return AIModelProvider.GetAllModels("OpenAI");
        }

        public static void RefreshModels()
        {
            AIModelProvider.RefreshModels();
        }
    }

    // Googleモデル
    public static class GoogleModels
    {
        public static AIModel Get(string modelName)
        {
            return AIModelProvider.Get("Google", modelName);
        }

        public static IEnumerable<AIModel> GetAllModels()
        {
            return AIModelProvider.GetAllModels("Google");
        }

        public static void RefreshModels()
        {
            AIModelProvider.RefreshModels();
        }
    }

    // Ollamaモデル
    public static class OllamaModels
    {
        public static AIModel Get(string modelName)
        {
            return AIModelProvider.Get("Ollama", modelName);
        }

        public static IEnumerable<AIModel> GetAllModels()
        {
            return AIModelProvider.GetAllModels("Ollama");
        }

        public static void RefreshModels()
        {
            AIModelProvider.RefreshModels();
        }
    }

    // xAIモデル
    public static class XAIModels
    {
        /// <summary>
        /// Uses the same "XAI" key that AIClient routes on. Unlike the other facades, this one
        /// exposes only lookup.
        /// </summary>
        public static AIModel Get(string modelName)
        {
            return AIModelProvider.Get("XAI", modelName);
        }
    }
}
