/*
 * Sends game and battle events as JSON POSTs to a fixed log server through one lazily created
 * instance. That instance holds the user Id, a battle start time and buffered log lines. SetUserId
 * must be called first; every send without it logs an error and sends nothing. AddLog buffers
 * lines, SendBattleEndAsync ships and then drops them along with the battle duration, and
 * SendErrorAsync ships a copy without dropping. Network failures are logged, never thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GameLogic {

public class GameLogClient
{
    private static GameLogClient _instance;
    private readonly HttpClient _httpClient;
    private string _userId;
    private DateTime _sessionStartTime;
    private List<string> _sessionLogs = new List<string>();

    /// <summary>
    /// Created on first access and shared afterwards.
    /// </summary>
    public static GameLogClient Instance => _instance ?? (_instance = new GameLogClient());

    private GameLogClient()
    {
        // A request taking over 10 seconds fails and is handled as a send failure below.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _sessionStartTime = DateTime.UtcNow;
    }

    public void SetUserId(string userId)
    {
        _userId = userId;
    }

    public void AddLog(string message)
    {
        // Timestamps are UTC, unlike CustomLogger's local times.
        string formattedMessage = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] {message}";
        _sessionLogs.Add(formattedMessage);
    }

    public async Task SendGameStartAsync(string version, string platform)
    {
        if (string.IsNullOrEmpty(_userId))
        {
            CustomLogger.LogError("ユーザーIDが設定されていません");
            return;
        }

        var data = new
        {
            user_id = _userId,
            version = version,
            platform = platform
        };

        await SendJsonRequestAsync("/game_start", data);
    }

    public async Task SendBattleStartAsync(string model, string character, string opponent)
    {
        // The start time is reset before the user check, so it moves even when nothing is sent.
        _sessionStartTime = DateTime.UtcNow;
        if (string.IsNullOrEmpty(_userId))
        {
            CustomLogger.LogError("ユーザーIDが設定されていません");
            return;
        }

        var data = new
        {
            user_id = _userId,
            model = model,
            character = character,
            opponent = opponent
        };

        await SendJsonRequestAsync("/battle_start", data);
    }

    public async Task SendBattleEndAsync(string result)
    {
        if (string.IsNullOrEmpty(_userId))
        {
            CustomLogger.LogError("ユーザーIDが設定されていません");
            return;
        }

        // Measured from the last SendBattleStartAsync. The cast drops fractions, so 12.9 s is
        // sent as 12.
        var sessionDuration = (DateTime.UtcNow - _sessionStartTime).TotalSeconds;
        var data = new
        {
            user_id = _userId,
            result = result,
            session_duration = (ulong)sessionDuration,
            logs = new List<string>(_sessionLogs)
        };

        // The logs were copied into the payload, and those entries are removed afterwards whether
        // or not the send succeeded; lines added during the send are kept.
        await SendJsonRequestAsync("/battle_end", data);
        _sessionLogs.RemoveRange(0, data.logs.Count);
    }

    public async Task SendErrorAsync(string errorType, string message)
    {
        if (string.IsNullOrEmpty(_userId))
        {
            CustomLogger.LogError("ユーザーIDが設定されていません");
            return;
        }

        var data = new
        {
            user_id = _userId,
            error_type = errorType,
            error_message = message,
            logs = new List<string>(_sessionLogs)
        };

        // The buffer is copied but kept, so the same lines go out again with the next battle end.
        await SendJsonRequestAsync("/error", data);
    }

    /// <summary>
    /// Newtonsoft turns the anonymous object's property names into the JSON keys, such as user_id.
    /// </summary>
    private async Task SendJsonRequestAsync(string endpoint, object data)
    {
        try
        {
            var content = new StringContent(
                JsonConvert.SerializeObject(data),
                Encoding.UTF8,
                "application/json"
            );

            string baseUrl = "https://telemetry.example";
            var requestUrl = baseUrl + endpoint;
            var response = await _httpClient.PostAsync(requestUrl, content);
            
            // A non-success status is only logged; callers cannot tell a failed send from a
            // successful one.
            if (!response.IsSuccessStatusCode)
            {
                CustomLogger.LogError($"ログサーバー通信エラー: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            CustomLogger.LogError($"ログサーバーへの送信に失敗しました: {ex.Message}");
        }
    }
}
}
