/*
 * Tests BattleScene as the scene host builds it, with a local chat server answering each player's
 * model requests. Most tests use one path: NewRun restarts the engine and its statics, StartBattle
 * seeds this test's database and the transition data and loads the scene, and RunUntil polls game
 * time until a predicate holds. The tests then click through Program.Do and read labels, private
 * fields and database rows. Each battle test ends with Leave, so the scene's OnDestroy runs before
 * the next test resets the engine.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameLogic;
using GameLogic.Database;
using LLMBattle.Localization;
using SceneHost;
using SQLite;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The battle scene's jobs, on the scene the host builds, against the local model stand-in.
    /// </summary>
    public class BattleSceneTests
    {
        /// <summary>A new run of the game: engine, PlayerPrefs and the audio statics start afresh.</summary>
        private static void NewRun()
        {
            // Reset comes before Install so the new run starts from an empty engine, with no
            // objects left from an earlier test.
            EngineHost.Reset();
            EngineHost.Install();
            // Nulls the static PlayerPrefs table by reflection, so values set in memory during an
            // earlier run do not carry into this one; the audio test depends on this to check what
            // was kept.
            typeof(PlayerPrefs).GetField("_values", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Runs the audio manager's runtime-initialize hook again, so its statics start over
            // just as they do when the game launches.
            typeof(UnityViewManager).GetMethod("OnRuntimeInitialize", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            UnityViewManager.IsUnityMode = true;
        }

        /// <summary>
        /// Loads BattleScene as TitleScene's New battle does, each player an own model (saved as the
        /// title screen saves it) posting to the given port.
        /// </summary>
        private static string StartBattle(int port, params string[] players)
        {
            // The folder is made first because NewDataFolder sets GAMEFORAI_DATA_PATH, and the
            // database below and the run that NewRun starts must both use this test's folder.
            var data = TestData.NewDataFolder();
            NewRun();
            using (var db = new SQLiteConnection(Path.Combine(data, "game_for_ai.db")))
            {
                db.CreateTable<UserAIModel>();
                // Distinct keeps a repeated name from being inserted twice; with one name, as in
                // StartBattle(port, "local-down"), players[0] and players[^1] are the same model,
                // so both sides use it.
                foreach (var name in players.Distinct())
                {
                    // DisplayName is the upper-cased name, so "local-a" plays as "LOCAL-A"; that
                    // is the winner name the first test expects in the saved result.
                    db.Insert(new UserAIModel { Name = name, DisplayName = name.ToUpper(), Host = $"http://127.0.0.1:{port}/api/chat", CreatedAt = "2026-12-13 00:00:00" });
                }
            }
            // Clear comes before SetNewGameMode so no mode or model names from an earlier test
            // remain when the new-game mode and the two names are set.
            SceneTransitionData.Clear();
            SceneTransitionData.SetNewGameMode();
            SceneTransitionData.PlayerAModelName = players[0];
            SceneTransitionData.PlayerBModelName = players[players.Length - 1];
            // Scenes must be registered before LoadScene can find "BattleScene" by name.
            Program.RegisterScenes();
            SceneManager.LoadScene("BattleScene");
            return data;
        }

        /// <summary>Unloads the battle scene (its OnDestroy cancels the battle and clears its statics).</summary>
        private static void Leave()
        {
            // DestroyImmediate runs OnDestroy at once, so a check placed straight after Leave,
            // such as the time-scale check in the status test, already sees the cleanup.
            Object.DestroyImmediate(Object.FindFirstObjectByType<BattleScene>().gameObject);
        }

        /// <summary>
        /// Opens a new connection on each call and disposes it, so it can be polled inside a
        /// RunUntil predicate and sees rows the game has written since the last call.
        /// </summary>
        private static List<T> Rows<T>(string data) where T : new()
        {
            using var db = new SQLiteConnection(Path.Combine(data, "game_for_ai.db"));
            return db.Table<T>().ToList();
        }

        /// <summary>
        /// Yields null when no object has that name, so Assert.Null(Text(...)) and ?? "" can treat
        /// a missing label as absent.
        /// </summary>
        private static string Text(string name) => Program.Find(name)?.GetComponent<TMP_Text>().text;

        /// <summary>
        /// Program.Do replies "ok" when the command succeeded, so any other reply fails the test
        /// and shows that reply.
        /// </summary>
        private static void Do(string command) => Assert.Equal("ok", Program.Do(command));

        /// <summary>
        /// Runs until the model has answered the n-th request of the battle (the "thinking completed"
        /// status shows; turns count from 2). The cards then fly for 3.5 s of game time, while no
        /// request is under way.
        /// </summary>
        private static GameManager RunToAnswer(int n)
        {
            // The manager present before the wait is kept so the predicate accepts only a newer
            // manager, the one the loaded battle creates.
            var before = GameRunner.GetGameManager();
            GameManager game = null;
            string done = LocalizationDictionary.Get("思考完了");
            // With turns counting from 2, the n-th answer belongs to turn n + 1; for example
            // RunToAnswer(1) waits for turn 2. The status label read is that of the side whose
            // turn it is, and the wait is limited to 60 s of game time.
            Assert.True(EngineHost.RunUntil(() => (game = GameRunner.GetGameManager()) != before && game.CurrentTurn == n + 1
                && (Text(game.IsTeamATurn ? "_playerAStatus" : "_playerBStatus") ?? "").Contains(done), 60f));
            return game;
        }

        [Fact]
        public void BattleEndsWithSavedResultAndHpOnBothTeams()
        {
            // Each test takes its own unused loopback port; the using block stops the chat server
            // when the test ends.
            var port = TestData.FreePort();
            using (LocalLLM.ChatServer.Start(port))
            {
                var data = StartBattle(port, "local-a", "local-b");
                var before = GameRunner.GetGameManager();
                // Waits up to 600 s of game time for a new manager in PostBattle and exactly one
                // saved BattleResult, so the row is read only after the game has written it.
                Assert.True(EngineHost.RunUntil(() => GameRunner.GetGameManager() != before
                    && GameRunner.GetGameManager().CurrentBattlePhase == BattlePhase.PostBattle && Rows<BattleResult>(data).Count == 1, 600f));

                var result = Rows<BattleResult>(data).Single();
                // Results are saved under display names, so the winner is one of the upper-cased
                // names.
                Assert.Contains(result.WinnerName, new[] { "LOCAL-A", "LOCAL-B" });
                var game = GameRunner.GetGameManager();
                foreach (var character in game.PlayerA.Characters.Concat(game.PlayerB.Characters))
                {
                    // Each character's HP label, read from its private _hpText field, must match
                    // its Hp value at the end of the battle.
                    Assert.Equal(character.Hp.ToString(), ((TMP_Text)SceneParts.Get(character.CharaUI, "_hpText")).text);
                }
                // Winner and player names are compared directly, so PlayerA.Name carries the same
                // display name that the result row stores; every character on the other side must
                // be at 0 HP.
                var loser = result.WinnerName == game.PlayerA.Name ? game.PlayerB : game.PlayerA;
                Assert.All(loser.Characters, c => Assert.Equal(0, c.Hp));
                Leave();
            }
        }

        [Fact]
        public void AIWindowShowsLatestPromptAndStepsBack()
        {
            var port = TestData.FreePort();
            using (LocalLLM.ChatServer.Start(port))
            {
                var data = StartBattle(port, "local-a", "local-b");
                // After the second answer the database holds exactly two request rows, which the
                // paging checks below step between.
                RunToAnswer(2);
                Do("click _showAiCommunicationButton");
                // Opening the AI communication window sets Time.timeScale to 0, which pauses the
                // battle while the window is open.
                Assert.Equal(0f, Time.timeScale);

                // Rows are sorted by Id so requests[1] is the latest record, which the window
                // shows first.
                var requests = Rows<AIRequestResponse>(data).OrderBy(r => r.Id).ToList();
                Assert.Equal(2, requests.Count);
                // Polled because the displayed prompt can appear only after some frames have run.
                Assert.True(EngineHost.RunUntil(() => Text("_promptDisplayText") == requests[1].RequestPrompt, 10f));
                Assert.Equal(requests[1].ParsedResponse, Text("_responseDisplayText"));
                Assert.Equal(requests[1].PlayerName, Text("_aiNameDisplayText"));

                // A user's click comes frames later, after the window's Start has added the paging
                // listeners (a quick query can show the latest record before any frame ran).
                Do("wait 0.1");
                // Previous shows the older record together with its player's name, and Next
                // returns to the latest one.
                Do("click _prevButton");
                Assert.True(EngineHost.RunUntil(() => Text("_promptDisplayText") == requests[0].RequestPrompt, 10f));
                Assert.Equal(requests[0].PlayerName, Text("_aiNameDisplayText"));
                Do("click _nextButton");
                Assert.True(EngineHost.RunUntil(() => Text("_promptDisplayText") == requests[1].RequestPrompt, 10f));
                Leave();
            }
        }

        [Fact]
        public void StatusToggleShowsPanelsAndStopsTime()
        {
            var port = TestData.FreePort();
            using (LocalLLM.ChatServer.Start(port))
            {
                StartBattle(port, "local-a", "local-b");
                // After the first answer the cards are flying and no request is under way, so the
                // panels are checked on a settled board.
                var game = RunToAnswer(1);
                Do("click _statusToggleButton");
                // Opening the status panels pauses the game by setting the time scale to 0.
                Assert.Equal(0f, Time.timeScale);

                foreach (var character in game.PlayerA.Characters.Concat(game.PlayerB.Characters))
                {
                    var ui = character.CharaUI;
                    // Each character's UI must show an active status panel holding its name, "Lv."
                    // followed by its level, and its HP.
                    Assert.True(((GameObject)SceneParts.Get(ui, "_statusPanel")).activeInHierarchy);
                    Assert.Equal(character.Name, ((TMP_Text)SceneParts.Get(ui, "_nameText")).text);
                    Assert.Equal($"Lv.{character.Level}", ((TMP_Text)SceneParts.Get(ui, "_levelText")).text);
                    Assert.Equal(character.Hp.ToString(), ((TMP_Text)SceneParts.Get(ui, "_hpStatusText")).text);
                }
                // While the panels are open, Find returns null for "_hpText".
                Assert.Null(Program.Find("_hpText"));

                // A second click closes the panels and sets the time scale back to 1.
                Do("click _statusToggleButton");
                Assert.Equal(1f, Time.timeScale);
                Assert.Null(Program.Find("_statusPanel"));

                // Leaving with the panels open does not leave the next scene frozen.
                Do("click _statusToggleButton");
                Leave();
                Assert.Equal(1f, Time.timeScale);
            }
        }

        [Fact]
        public void AreaAttackFlashesForItsDurationInGameTime()
        {
            // This test needs no battle: only a data folder, a fresh run and a VFXManager whose
            // private _muzzleFlashPrefab field is set by hand.
            TestData.NewDataFolder();
            NewRun();
            var vfx = new GameObject("VFXManager").AddComponent<VFXManager>();
            var flash = SceneParts.Prefab(new GameObject("_muzzleFlashPrefab"));
            flash.AddComponent<SpriteRenderer>();
            SceneParts.Set(vfx, "_muzzleFlashPrefab", flash);
            // The character needs only an InstantiatedObject, the position the effect is played
            // at.
            var target = new Character("c", "c", 10, 10, 10, 10) { InstantiatedObject = new GameObject("c") };

            vfx.PlayAreaAttackEffect(new List<Character> { target }); // 1 s of flashes, each shown 0.2 s
            // At 0.5 s the effect is still running, so at least one SpriteRenderer from a flash
            // exists; after a further 1 s (1.5 s in all) every flash has been removed.
            EngineHost.Run(0.5f);
            Assert.NotEmpty(Object.FindObjectsOfType<SpriteRenderer>());
            EngineHost.Run(1f);
            Assert.Empty(Object.FindObjectsOfType<SpriteRenderer>());
        }

        [Fact]
        public void UnansweredHostOpensErrorPopup()
        {
            // FreePort gives a port nothing listens on, so the single model "local-down", used by
            // both sides, cannot be reached.
            var data = StartBattle(TestData.FreePort(), "local-down");
            // Waits for both the popup and the one failed request row, since either may appear
            // first.
            Assert.True(EngineHost.RunUntil(() => Program.Find("_popUp") != null && Rows<AIRequestResponse>(data).Count == 1, 60f));

            var request = Rows<AIRequestResponse>(data).Single();
            Assert.False(request.IsSuccess);
            // The popup text must contain the error message saved with the failed request.
            Assert.Contains(request.ErrorMessage, Text("_popUpTMP"));
            Do("click _popUpOkButton");
            Assert.Null(Program.Find("_popUp"));
            Leave();
        }

        [Fact]
        public void AudioSettersReachSourcesAndAreKept()
        {
            TestData.NewDataFolder();
            NewRun();
            // The managers' sources are looked up only after something has played, through Sources
            // below.
            UnityViewManager.PlayBattleBGM("Diamond");
            UnityViewManager.PlaySE("button_press1");
            var (bgm, se) = Sources();
            Assert.True(bgm.isPlaying);
            Assert.True(se.isPlaying);

            UnityViewManager.SetMasterVolume(0.5f);
            UnityViewManager.SetBGMVolume(0.4f);
            UnityViewManager.SetSEVolume(0.6f);
            // Each source plays at master × own volume: 0.5 × 0.4 = 0.2 for music and 0.5 × 0.6 =
            // 0.3 for sound effects, compared to 4 decimal places.
            Assert.Equal(0.2f, bgm.volume, 4);
            Assert.Equal(0.3f, se.volume, 4);
            UnityViewManager.SetBGMEnabled(false);
            UnityViewManager.SetSEEnabled(false);
            // Turning a channel off sets its source volume to 0.
            Assert.Equal(0f, bgm.volume);
            Assert.Equal(0f, se.volume);

            // The next run reads them back: music turned on again plays at master 0.5 × music 0.4.
            NewRun();
            UnityViewManager.SetBGMEnabled(true);
            UnityViewManager.PlayBattleBGM("Diamond");
            (bgm, se) = Sources();
            Assert.True(bgm.isPlaying);
            Assert.Equal(0.2f, bgm.volume, 4);
            // Sound effects were turned off in the first run and not turned back on, so they stay
            // at 0 after the restart.
            Assert.Equal(0f, se.volume);
        }

        private static (AudioSource bgm, AudioSource se) Sources()
        {
            // Reads each manager's private _source field through SceneParts.Get;
            // FindFirstObjectByType returns the first manager of each type.
            return ((AudioSource)SceneParts.Get(Object.FindFirstObjectByType<BGMManager>(), "_source"),
                (AudioSource)SceneParts.Get(Object.FindFirstObjectByType<SEManager>(), "_source"));
        }
    }
}
