/*
 * Tests the headless command-line program by calling GameForAILogic.Program.Main with arguments
 * and capturing the console. Each test gets a fresh data folder and its own port from the
 * constructor. Models are stored in that folder's database and answered by a local chat server, or
 * by a hand-made HttpListener. The checks cover a full battle and its saved rows, a replay from
 * the stored rows, command-line errors, replies the game must tolerate, and English output.
 * Dispose puts Unity mode and the Japanese language back for the scene tests, which share the same
 * static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using GameLogic;
using GameLogic.Database;
using LLMBattle.Localization;
using SQLite;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The headless program's jobs: a battle, its replay, the command line's errors, and English.
    /// </summary>
    public class HeadlessBattleTests : IDisposable
    {
        private readonly string _data;
        /// <summary>
        /// A field initializer, so xUnit's new instance for each test brings a new port.
        /// </summary>
        private readonly int _port = TestData.FreePort();

        public HeadlessBattleTests()
        {
            _data = TestData.NewDataFolder();
            // The engine is reset and the transition data cleared so a previous test's battle
            // state cannot reach this one.
            UnityEngine.EngineHost.Reset();
            SceneTransitionData.Clear();
        }

        /// <summary>
        /// xUnit calls Dispose after each test, so a test that changes the language does not leave
        /// other tests in English.
        /// </summary>
        public void Dispose()
        {
            // The scene tests run in Unity mode and in Japanese.
            UnityViewManager.IsUnityMode = true;
            LanguageManager.ChangeLanguage(Language.Japanese);
        }

        /// <summary>
        /// Each call opens a new connection; callers dispose it with using.
        /// </summary>
        private SQLiteConnection Database() => new SQLiteConnection(Path.Combine(_data, "game_for_ai.db"));

        /// <summary>Registers models of one's own, as the title screen would, whose host is a chat URL on this machine.</summary>
        private void AddOwnModels(params (string name, int port)[] models)
        {
            using var db = Database();
            db.CreateTable<UserAIModel>();
            foreach (var (name, port) in models)
            {
                db.Insert(new UserAIModel { Name = name, DisplayName = name.ToUpper(), Host = $"http://127.0.0.1:{port}/api/chat", CreatedAt = "2026-12-13 00:00:00" });
            }
        }

        private static (int code, string output) Run(params string[] args)
        {
            // Cleared before each Main call, so a second run in the same test, such as the replay,
            // starts without the first run's settings.
            SceneTransitionData.Clear();
            int code = 0;
            // The exit code is set inside the action, and the async Main is waited on
            // synchronously so all output is captured before the writer is read.
            var output = TestData.CaptureConsole(() => code = GameForAILogic.Program.Main(args).GetAwaiter().GetResult());
            return (code, output);
        }

        /// <summary>The battle log's lines from the first message to the result, without tagged diagnostics and log-server lines.</summary>
        private static string[] BattleLog(string output) => output.Split('\n')
            .SkipWhile(l => !l.StartsWith("後攻ボーナス") && !l.StartsWith("Second-player bonus"))
            .TakeWhile(l => !l.StartsWith("📊"))
            .Where(l => !l.StartsWith("[") && !l.Contains("ログサーバー") && !l.Contains("再現")).ToArray();

        [Fact]
        public void BattleBetweenTwoOwnModelsIsPlayedAndSaved()
        {
            AddOwnModels(("local-a", _port), ("local-b", _port));
            // The add-model panel's default host is localhost; the stand-in answers there as well.
            using (var db = Database()) db.Execute("UPDATE UserAIModel SET Host = ? WHERE Name = ?", $"http://localhost:{_port}/api/chat", "local-b");
            using (LocalLLM.ChatServer.Start(_port))
            {
                var (code, output) = Run("local-a", "local-b");

                Assert.Equal(0, code);
                // Only a finished battle prints the total turn count line.
                Assert.Contains("総ターン数", output);
                using var db = Database();
                var requests = db.Table<AIRequestResponse>().ToList();
                Assert.NotEmpty(requests);
                // Every request row must be a success, and all rows share the first row's
                // BattleId, so one run wrote one battle.
                Assert.All(requests, r => Assert.True(r.IsSuccess));
                // A draw is printed and leaves no result row; a decided battle saves one.
                var result = db.Table<BattleResult>().SingleOrDefault();
                // If no result row was saved, the output must show the draw line; otherwise it
                // must show the winner's name followed by the win marker.
                Assert.Contains(result == null ? "引き分け" : $"{result.WinnerName} 勝利！", output);
                Assert.All(requests, r => Assert.Equal(requests[0].BattleId, r.BattleId));
            }
        }

        [Fact]
        public void ReplayRepeatsTheStoredBattleWithNoModelCalled()
        {
            AddOwnModels(("local-a", _port), ("local-b", _port));
            string played;
            using (LocalLLM.ChatServer.Start(_port))
            {
                played = Run("local-a", "local-b").output;
            }
            string battleId;
            int requestCount;
            using (var db = Database())
            {
                // Single expects that the first battle was decided and saved exactly one result
                // row.
                battleId = db.Table<BattleResult>().Single().BattleId;
                requestCount = db.Table<AIRequestResponse>().Count();
            }

            // The model server is stopped: every reply comes from the stored rows.
            var (code, replayed) = Run("--replay", battleId);

            Assert.Equal(0, code);
            // Compared through BattleLog, so only the lines from the second-player bonus up to the
            // summary must match.
            Assert.Equal(BattleLog(played), BattleLog(replayed));
            using (var db = Database())
            {
                // The request count is unchanged, so the replay saves no new request rows.
                Assert.Equal(requestCount, db.Table<AIRequestResponse>().Count());
            }

            // A model against itself: both sides answer under one name.
            using (LocalLLM.ChatServer.Start(_port))
            {
                // Playing a model against itself checks that a replay can take both sides' replies
                // stored under one name.
                played = Run("local-a", "local-a").output;
            }
            using (var db = Database())
            {
                // The newest result by Id is the self-play battle, since the earlier battle's row
                // is still in the database.
                battleId = db.Table<BattleResult>().OrderByDescending(r => r.Id).First().BattleId;
            }
            (code, replayed) = Run("--replay", battleId);
            Assert.Equal(0, code);
            Assert.Equal(BattleLog(played), BattleLog(replayed));

            // An unknown battle id must end with a non-zero exit code and an "Error:" message.
            var (missingCode, missing) = Run("--replay", "no-such-battle");
            Assert.NotEqual(0, missingCode);
            Assert.Contains("Error:", missing);
        }

        [Fact]
        public void UnknownModelAndProviderWithoutKeyStopTheBattleWithTheirMessage()
        {
            // The unknown model stops the run with exit code 1 before any request is saved, which
            // is why Single below finds exactly one row.
            var (code, output) = Run("no-such-model", "nano");
            Assert.Equal(1, code);
            // Carriage returns are removed so the expected text matches regardless of the
            // platform's line endings.
            Assert.Contains("Error: Model 'no-such-model' not found in any provider", output.Replace("\r", ""), StringComparison.Ordinal);

            // "mini" is the short name of gpt-4.1-mini (game-settings.json); no OpenAI key is saved.
            (code, output) = Run("mini", "nano");
            Assert.Equal(1, code);
            Assert.Contains("Error: OpenAI APIキーが設定されていません", output);
            using var db = Database();
            var failed = db.Table<AIRequestResponse>().Single();
            Assert.False(failed.IsSuccess);
            // Either model name is accepted, since the first request may come from either side,
            // and the battle stops after that one failure.
            Assert.Contains(failed.ModelName, new[] { "gpt-4.1-mini", "gpt-4.1-nano" });
            Assert.Equal("OpenAI APIキーが設定されていません", failed.ErrorMessage);
        }

        [Fact]
        public void ReplyWithTextAroundTheJsonAndUnknownIdsIsToldAndTheBattleGoesOn()
        {
            // A model that answers chatter around JSON naming a character and an action that don't exist.
            var junkPort = TestData.FreePort();
            // A minimal HTTP server that gives every request the same chat-style body, whose
            // message content is JSON with text before and after it.
            var junk = new HttpListener();
            junk.Prefixes.Add($"http://127.0.0.1:{junkPort}/");
            junk.Start();
            _ = Task.Run(async () =>
            {
                // "ghost" is not on the board but uses a real action; every other character names
                // the action "no_such_card"; every target is "mage".
                var actions = new[] { "ghost", "armour", "fighter", "guard", "thief", "priest", "mage" }
                    .Select(id => new { character_id = id, action_id = id == "ghost" ? "normal_attack" : "no_such_card", target_id = "mage" });
                var content = "Here you go: " + Newtonsoft.Json.JsonConvert.SerializeObject(new { strategy = "s", actions }) + " Good luck!";
                var body = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new { message = new { role = "assistant", content } }));
                // The loop runs until junk.Close stops the listener; the task is discarded, so
                // nothing waits on it or observes its end.
                while (junk.IsListening)
                {
                    var context = await junk.GetContextAsync();
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            // The model with the odd replies plays side A, and a model answered by the local chat
            // server plays side B.
            AddOwnModels(("junk", junkPort), ("local", _port));
            using (LocalLLM.ChatServer.Start(_port))
            {
                var (code, output) = Run("junk", "local");
                junk.Close();

                Assert.Equal(0, code);
                Assert.Contains("指定されたキャラクター ID 'ghost' が見つかりません。", output);
                // The battle must still finish, with LOCAL (the display name of "local") winning,
                // while both unknown IDs are reported in the output.
                Assert.Contains("LOCAL 勝利！", output);
                Assert.Contains("指定されたアクション ID 'no_such_card' が見つかりません。", output);
            }
        }

        [Fact]
        public void EnglishBattleHasEnglishMessagesNamesAndCards()
        {
            // The language is set before the run so the battle log, names and prompt template are
            // all in English.
            LanguageManager.ChangeLanguage(Language.English);
            AddOwnModels(("local-a", _port), ("local-b", _port));
            using (LocalLLM.ChatServer.Start(_port))
            {
                var (code, output) = Run("local-a", "local-b");

                Assert.Equal(0, code);
                var log = string.Join("\n", BattleLog(output));
                Assert.Contains("Battle start!", log);
                Assert.Contains(" wins!", log);
                // Character and card names come from Characters_EN.csv and ActionCards_EN.csv.
                Assert.Matches(@"(Ironclad|Brawler|Sentinel|Rogue|Cleric|Sorcerer): [A-Z][A-Za-z ]+", log);
                // No hiragana or katakana (U+3040–U+30FF) may appear anywhere in the English
                // battle log.
                Assert.DoesNotMatch(@"[\u3040-\u30ff]", log);
                using var db = Database();
                var template = File.ReadAllText(Path.Combine(UnityEngine.Application.dataPath, "Resources", "game_play_EN.txt"));
                // The second line of the English prompt template must appear in every saved
                // request prompt.
                Assert.All(db.Table<AIRequestResponse>().ToList(), r => Assert.Contains(template.Split('\n')[1], r.RequestPrompt));
            }
        }

        [Fact]
        public void LocalizationFallsBackToTheKeyAndTheLanguageIsKeptAcrossAReload()
        {
            LanguageManager.ChangeLanguage(Language.English);
            // A known key is translated and filled in with its argument; an unknown key is
            // formatted as it stands, giving "未登録の文 7".
            Assert.Equal("Thinking completed: 3s", LocalizationDictionary.Get("思考完了: {0}秒", 3));
            Assert.Equal("未登録の文 7", LocalizationDictionary.Get("未登録の文 {0}", 7));

            // A new run reads the setting again from PlayerPrefs.
            typeof(GameSettings).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Assert.Equal(Language.English, GameSettings.CurrentLanguage);
            LanguageManager.ChangeLanguage(Language.Japanese);
            // In Japanese the key text itself is returned.
            Assert.Equal("戦闘開始！", LocalizationDictionary.Get("戦闘開始！"));
        }
    }
}
