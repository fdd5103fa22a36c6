/*
 * Collects Unity log output for a session and posts JSON events for game start, battle start,
 * battle end and errors to a log server. One instance is created on demand and survives scene
 * loads. Each send needs a user id set through SetUserId first; otherwise it logs an error and
 * sends nothing. Data is serialized with Newtonsoft.Json and posted by a coroutine-driven
 * UnityWebRequest, which a TaskCompletionSource turns into an awaitable Task. Network and
 * serialization failures are logged and never reach the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

namespace GameForLm.Network
{
    /// <summary>
    /// ゲームログサーバーとの通信を行うクライアントクラス
    /// </summary>
    public class GameLogServiceClient : MonoBehaviour
    {
        /// <summary>
        /// Set only by the Instance getter.
        /// </summary>
        private static GameLogServiceClient _instance;
        /// <summary>
        /// Passed to UnityWebRequest.timeout, so a request that has not finished within 10 seconds
        /// ends as a failure.
        /// </summary>
        private const int TIMEOUT_SECONDS = 10;

        private string _userId;
        private DateTime _sessionStartTime;
        /// <summary>
        /// Grows with every Unity log message until SendBattleEndAsync removes the entries it sent;
        /// SendErrorAsync sends it but leaves it in place.
        /// </summary>
        private List<string> _sessionLogs = new List<string>();

        /// <summary>
        /// シングルトンインスタンスを取得
        /// </summary>
        public static GameLogServiceClient Instance
        {
            get
            {
                // Unity's overloaded equality also treats a destroyed component as null, so a new
                // holder object is built if the old one was destroyed. AddComponent runs Awake at
                // once, which starts capturing logs.
                if (_instance == null)
                {
                    GameObject go = new GameObject("GameLogServiceClient");
                    _instance = go.AddComponent<GameLogServiceClient>();
                    // Keeps the client, its log hook and its buffered logs alive across scene
                    // loads.
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        private void Awake()
        {
            // Battle durations are measured from here until SendBattleStartAsync resets the start.
            _sessionStartTime = DateTime.UtcNow;
            // This is paired with the removal in OnDestroy, so a destroyed instance stops
            // receiving log callbacks.
            Application.logMessageReceived += HandleLog;
        }

        private void OnDestroy()
        {
            Application.logMessageReceived -= HandleLog;
        }

        /// <summary>
        /// Produces entries like "[yyyy-MM-dd HH:mm:ss] [Warning] text" in UTC. A stack trace is
        /// attached only for Error and Exception entries that have one.
        /// </summary>
        private void HandleLog(string logString, string stackTrace, LogType type)
        {
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            string logEntry = $"[{timestamp}] [{type}] {logString}";

            if (!string.IsNullOrEmpty(stackTrace) && (type == LogType.Error || type == LogType.Exception))
            {
                logEntry += "\n" + stackTrace;
            }

            _sessionLogs.Add(logEntry);
        }

        /// <summary>
        /// ログを追加
        /// </summary>
        public void AddLog(string message)
        {
            // The message is stored as given, without the timestamp or type prefix that HandleLog
            // adds.
            _sessionLogs.Add(message);
        }

        /// <summary>
        /// ユーザーIDを設定
        /// </summary>
        public void SetUserId(string userId)
        {
            _userId = userId;
        }

        /// <summary>
        /// ゲーム開始ログを送信
        /// </summary>
        public async Task SendGameStartAsync(string version, string platform)
        {
            if (string.IsNullOrEmpty(_userId))
            {
                GameLogic.CustomLogger.LogError("[GameLogServiceClient] ユーザーIDが設定されていません");
                return;
            }

            var data = new
            {
                userId = _userId,
                version = version,
                platform = platform
            };

            await SendJsonRequestAsync("/game_start", data);
        }

        /// <summary>
        /// 対戦開始ログを送信
        /// </summary>
        public async Task SendBattleStartAsync(string model, string character, string opponent)
        {
            // The start time is reset before the user-id check, so a battle start without a user
            // id still restarts the duration clock.
            _sessionStartTime = DateTime.UtcNow;
            if (string.IsNullOrEmpty(_userId))
            {
                GameLogic.CustomLogger.LogError("ユーザーIDが設定されていません");
                return;
            }

            var data = new
            {
                userId = _userId,
                model = model,
                character = character,
                opponent = opponent
            };

            await SendJsonRequestAsync("/battle_start", data);
        }

        /// <summary>
        /// 対戦終了ログを送信
        /// </summary>
        public async Task SendBattleEndAsync(string result)
        {
            if (string.IsNullOrEmpty(_userId))
            {
                GameLogic.CustomLogger.LogError("ユーザーIDが設定されていません");
                return;
            }

            // The cast below drops the fraction, so 12.9 seconds is reported as 12.
            double durationSeconds = (DateTime.UtcNow - _sessionStartTime).TotalSeconds;

            // The logs are copied before awaiting, so entries added during the request are neither
            // sent nor counted in the removal below.
            var data = new
            {
                userId = _userId,
                result = result,
                durationSeconds = (ulong)durationSeconds,
                logs = new List<string>(_sessionLogs)
            };

            await SendJsonRequestAsync("/battle_end", data);
            // Runs after the send finishes whether it succeeded or not, since SendJsonRequestAsync
            // swallows failures. Only the sent entries are removed; those added meanwhile wait for
            // the next send.
            _sessionLogs.RemoveRange(0, data.logs.Count);
        }

        /// <summary>
        /// エラーログを送信
        /// </summary>
        public async Task SendErrorAsync(string errorType, string message)
        {
            if (string.IsNullOrEmpty(_userId))
            {
                GameLogic.CustomLogger.LogError("ユーザーIDが設定されていません");
                return;
            }

            var data = new
            {
                userId = _userId,
                errorType = errorType,
                message = message,
                logs = new List<string>(_sessionLogs)
            };

            await SendJsonRequestAsync("/error", data);
        }

        /// <summary>
        /// The endpoint is appended to a fixed base address. The catch means every public Send
        /// method completes normally even when serialization or sending fails. The bool result of
        /// the request is not examined.
        /// </summary>
        private async Task SendJsonRequestAsync(string endpoint, object data)
        {
            try
            {
                string jsonData = JsonConvert.SerializeObject(data);
                string url = $"https://log.battle-log.example{endpoint}";
                await SendRequestAsync(url, jsonData);
            }
            catch (Exception ex)
            {
                GameLogic.CustomLogger.LogError($"[GameLogServiceClient] ログサーバーへの送信に失敗しました: {ex.Message}");
                GameLogic.CustomLogger.LogError($"[GameLogServiceClient] スタックトレース: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// StartCoroutine needs this component to be active. The returned task completes only when
        /// the coroutine sets its result.
        /// </summary>
        private Task<bool> SendRequestAsync(string url, string jsonData)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            StartCoroutine(SendRequestCoroutine(url, jsonData, tcs));
            return tcs.Task;
        }

        /// <summary>
        /// The body is sent as UTF-8 JSON. Any result other than Success, including timeouts and
        /// HTTP error codes, is logged with the response code and completes the task with false
        /// rather than an exception.
        /// </summary>
        private IEnumerator SendRequestCoroutine(string url, string jsonData, TaskCompletionSource<bool> tcs)
        {
            // The using block disposes the request and its handlers once a result has been
            // recorded.
            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.timeout = TIMEOUT_SECONDS;

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    tcs.SetResult(true);
                }
                else
                {
                    GameLogic.CustomLogger.LogError($"[GameLogServiceClient] ログサーバー通信エラー: {request.error}");
                    GameLogic.CustomLogger.LogError($"[GameLogServiceClient] Response Code: {request.responseCode}");
                    tcs.SetResult(false);
                }
            }
        }
    }
}
