/*
 * Headless entry point: it turns off Unity mode, handles --help, stores either a replay battle ID
 * or the two model names in SceneTransitionData, then runs GameRunner.Main, returning 0 on success
 * and 1 if it throws.
 */
using System;
using System.Threading.Tasks;
using GameLogic;

namespace GameForAILogic
{
    /// <summary>
    /// ヘッドレス対戦の起動口。引数: &lt;モデルA&gt; &lt;モデルB&gt; | --replay &lt;バトルID&gt; | --help
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            UnityViewManager.IsUnityMode = false;
            var config = ModelConfigurationService.Instance;

            if (args.Length > 0 && args[0] == "--help")
            {
                config.GetCliHelpText().ForEach(Console.WriteLine);
                return 0;
            }

            // "--replay" needs an ID after it; given alone, it falls through and is taken as
            // player A's model name.
            if (args.Length > 1 && args[0] == "--replay")
            {
                SceneTransitionData.SetReplayMode(args[1]);
            }
            else
            {
                // 短縮名はgame-settings.jsonのmodelMappingsでモデルIDに置き換える
                var mappings = config.GetCliModelMappings();
                if (args.Length > 0)
                {
                    // Names not found in the mappings are used as given, e.g. a full model ID;
                    // with no arguments, both names keep their current values.
                    SceneTransitionData.PlayerAModelName = mappings.TryGetValue(args[0], out var idA) ? idA : args[0];
                }
                if (args.Length > 1)
                {
                    SceneTransitionData.PlayerBModelName = mappings.TryGetValue(args[1], out var idB) ? idB : args[1];
                }
            }

            try
            {
                // The full argument list is passed on unchanged.
                await GameRunner.Main(args);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error: {ex.Message}");
                return 1;
            }
        }
    }
}
