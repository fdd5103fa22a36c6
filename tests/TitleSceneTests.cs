/*
 * Tests the title scene by starting it in the engine host and driving it with the scene host's
 * commands: "click", "type" and "wait" through Program.Do, and reads back through Program.Find and
 * Program.Show. Start with no argument makes a new data folder; given a folder, it restarts the
 * game on that folder, so saved keys, models and the language must survive the restart. The tests
 * check the saved database rows, dropdown options and the error popup's title and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameLogic;
using SceneHost;
using SQLite;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The title scene's jobs, driven through the scene host's commands on the scene it builds.
    /// </summary>
    public class TitleSceneTests
    {
        /// <summary>Starts the game on the title scene; with a data folder given, a restart on it.</summary>
        private static string Start(string data = null)
        {
            // With a folder given, no new one is made; GAMEFORAI_DATA_PATH still points at it from
            // the first Start in the same test.
            data ??= TestData.NewDataFolder();
            EngineHost.Reset();
            EngineHost.Install();
            // A new run reads the language again (GameSettings keeps the first one it read).
            typeof(GameSettings).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Program.RegisterScenes();
            SceneManager.LoadScene("TitleScene");
            // Waits up to 30 s of game time until the builder reports the scene ready, before any
            // command is sent.
            Assert.True(EngineHost.RunUntil(TitleSceneBuilder.IsReady, 30f));
            return data;
        }

        private static void Do(string command)
        {
            Assert.Equal("ok", Program.Do(command));
        }

        private static string Text(string name)
        {
            return Program.Find(name)?.GetComponent<TMP_Text>().text;
        }

        private static List<string> Options(string name)
        {
            return Program.Find(name).GetComponent<TMP_Dropdown>().options.Select(o => o.text).ToList();
        }

        /// <summary>
        /// Expected texts come from GameSettings.GetText, so the check holds in whichever language
        /// is current.
        /// </summary>
        private static void AssertError(string japanese, string english)
        {
            Assert.NotNull(Program.Find("_generalPopup"));
            Assert.Equal(GameSettings.GetText("エラー", "Error"), Text("_popupTitleText"));
            Assert.Equal(GameSettings.GetText(japanese, english), Text("_popupMessageText"));
        }

        [Fact]
        public void SavedKeysLandInConfigAndShowMaskedAfterReload()
        {
            var data = Start();
            Do("click _showApiKeyManagerButton");
            Do("type _openaiApiKeyInput sk-test-123");
            Do("click _saveButton");
            // The save is confirmed only once the popup title shows the save-complete text.
            Assert.True(EngineHost.RunUntil(() => Text("_popupTitleText") == GameSettings.GetText("保存完了", "Save Complete"), 10f));
            using (var db = new SQLiteConnection(Path.Combine(data, "game_for_ai.db")))
            {
                // The key is stored unmasked in the Config table under "openai_api_key".
                Assert.Equal("sk-test-123", db.Table<Config>().First(c => c.Key == "openai_api_key").Value);

                // A write that fails (the file locked by another program) is told, not shown as saved.
                db.Execute("BEGIN EXCLUSIVE");
                Do("click _saveButton");
                Assert.True(EngineHost.RunUntil(() => Text("_popupTitleText") == GameSettings.GetText("エラー", "Error"), 10f));
                // StartsWith allows the failure message to carry more text after the fixed prefix.
                Assert.StartsWith(GameSettings.GetText("APIキーの保存に失敗しました", "Failed to save API keys"), Text("_popupMessageText"));
                db.Execute("ROLLBACK");
            }

            Start(data);
            Do("click _showApiKeyManagerButton");
            // After the restart the key field shows one asterisk per character: 11 for
            // "sk-test-123".
            Assert.Contains($"_openaiApiKeyInput: \"{new string('*', "sk-test-123".Length)}\"", Program.Show());
            Do("click _prepareNewGameButton");
            // With a saved OpenAI key, gpt-4.1-mini appears among Player A's choices.
            Assert.True(EngineHost.RunUntil(() => Options("_aiOfPlayerA").Contains("gpt-4.1-mini"), 10f));
        }

        [Fact]
        public void OwnModelIsListedInBothDropdownsAndDeleted()
        {
            Start();
            Do("click _showAddAIModelPanelButton");
            Do("type _aiNameInput local-test");
            Do("type _aiDisplayNameInput Local Test");
            Do("click _addAIModelButton");
            Do("click _prepareNewGameButton");
            // A user's model is listed under its display name followed by "*", in both players'
            // dropdowns.
            Assert.True(EngineHost.RunUntil(() => Options("_aiOfPlayerA").Contains("Local Test*") && Options("_aiOfPlayerB").Contains("Local Test*"), 10f));

            Do("click _showCustomAIModelListButton");
            // No host was typed, so the list entry shows the add-model panel's default host in
            // parentheses.
            Assert.True(EngineHost.RunUntil(() => Text("Text") == "Local Test (http://localhost:11434/api/chat)", 10f));
            Do("click DeleteButton");
            // Deleting removes the list entry and the model from both dropdowns; the wait covers
            // all three changes.
            Assert.True(EngineHost.RunUntil(() => Program.Find("DeleteButton") == null
                && !Options("_aiOfPlayerA").Contains("Local Test*") && !Options("_aiOfPlayerB").Contains("Local Test*"), 10f));
        }

        [Fact]
        public void EmptyFieldOpensErrorPopup()
        {
            Start();
            Do("click _showAddAIModelPanelButton");
            // Adding a model with no fields filled in opens the error popup instead.
            Do("click _addAIModelButton");
            AssertError("すべてのフィールドを入力してください", "Please fill in all fields");
        }

        [Fact]
        public void LanguageToggleSwitchesTextsAndPersists()
        {
            var data = Start();
            Assert.Equal("ユーザーID: オフライン", Text("_userId"));
            Assert.Equal("言語: 日本語", Text("_languageToggleText"));
            Do("click _languageToggleButton");
            // Polled because the label text may change a few frames after the click.
            Assert.True(EngineHost.RunUntil(() => Text("_userId") == "User ID: Offline", 5f));
            Assert.Equal("Language: English", Text("_languageToggleText"));

            Start(data);
            // After the restart the English texts are shown at once, read from the saved setting.
            Assert.Equal("User ID: Offline", Text("_userId"));
            Assert.Equal("Language: English", Text("_languageToggleText"));
        }

        [Fact]
        public void NewBattleWithoutModelsOpensErrorPopup()
        {
            Start();
            Do("click _prepareNewGameButton");
            Do("click _newGameButton");
            AssertError("プレイヤーAのAIモデルを選択してください", "Please select AI model for Player A");
            // After the error the game is still on the title scene.
            Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<TitleScene>());
        }
    }
}
