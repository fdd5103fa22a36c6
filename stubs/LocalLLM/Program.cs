// Stands in for a local chat-model server (an Ollama-style POST /api/chat endpoint), since no model
// can be had here. The reply is computed from the prompt the game sends: its character status lines
// and action card lines, which look the same in the Japanese and the English prompt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LocalLLM
{
    public static class Program
    {
        /// <summary>LOCAL_LLM_PORT (既定 11434) で待ち受け、Ctrl+C かプロセス終了まで動く</summary>
        public static void Main()
        {
            string setting = Environment.GetEnvironmentVariable("LOCAL_LLM_PORT");
            int port = string.IsNullOrEmpty(setting) ? 11434 : int.Parse(setting);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();

            using (ChatServer.Start(port))
            {
                Console.WriteLine($"LocalLLM listening on http://127.0.0.1:{port}/api/chat");
                stop.Wait();
            }
        }
    }

    /// <summary>
    /// Answers every POST with {"model", "message": {"role": "assistant", "content"}, "done": true},
    /// the content being the battle JSON that Answer computes from the last message.
    /// </summary>
    public class ChatServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        private ChatServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            // The title screen's add-model panel proposes http://localhost:11434/api/chat.
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        /// <summary>待ち受けを始めて、すぐに返す</summary>
        public static ChatServer Start(int port)
        {
            var server = new ChatServer(port);
            server._listener.Start();
            Task.Run(server.ServeAsync);
            return server;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closed by Dispose.
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                var request = JObject.Parse(body);
                string prompt = request["messages"]?.Last?["content"]?.ToString() ?? "";
                var reply = new JObject
                {
                    ["model"] = request["model"],
                    ["message"] = new JObject { ["role"] = "assistant", ["content"] = Answer(prompt) },
                    ["done"] = true
                };

                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private class Unit
        {
            public string Name;
            public string Id;
            public int Hp;
            public int MaxHp;
            public int Mp;
        }

        private class Card
        {
            public string Id;
            public int MpCost;
            public string Target;
            public bool Heals;
        }

        // Player.GetStatusForAI: "{Name} Id:{Id} (Lv.{Level}) HP:{Hp}/{MaxHp} MP:{Mp} 攻撃力|Attack:..."
        private static readonly Regex UnitLine = new Regex(@"^(?<name>.*?) ?Id:(?<id>\S+) \(Lv\.\d+\) HP:(?<hp>\d+)/(?<max>\d+) MP:(?<mp>\d+) ");

        // BaseAction.GetDescription: "Id:{Id} {Name}: 消費MP{MpCost} {desc}" or "Id:{Id} {Name}: MP Cost:{MpCost} {desc}"
        private static readonly Regex CardLine = new Regex(@"^Id:(?<id>\S+) .*?: (?<jp>消費MP)?(MP Cost:)?(?<mp>\d+) (?<desc>.*)$");

        // The target tag at the start of each card description in ActionCards.csv / ActionCards_EN.csv.
        private static readonly Dictionary<string, string> TargetTags = new Dictionary<string, string>
        {
            { "敵単体", "enemy" }, { "One enemy", "enemy" },
            { "敵全体", "enemies" }, { "All enemies", "enemies" },
            { "味方単体", "ally" }, { "One ally", "ally" },
            { "味方全体", "allies" }, { "All allies", "allies" },
            { "倒れた味方単体", "fallen" }, { "One fallen ally", "fallen" },
            { "自分以外の味方全体", "avoid" }, { "All other allies", "avoid" },
            { "敵味方全体", "avoid" }, { "Everyone", "avoid" }
        };

        /// <summary>
        /// Builds the reply JSON from a prompt. The first block of status lines is the asking side,
        /// the second the opponent (the order of {my_characters} and {opponent_characters} in the
        /// prompt files). Each living character of the asking side gets the affordable card that
        /// fits best: revive a fallen ally, heal a badly hurt one, hit several enemies, a stronger
        /// attack or a buff, else normal_attack; every card but normal_attack is used once.
        /// </summary>
        public static string Answer(string prompt)
        {
            var teams = new List<List<Unit>>();
            var cards = new List<Card>();
            bool japanese = false;
            bool inBlock = false;

            foreach (string line in prompt.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                Match unit = UnitLine.Match(line);
                if (unit.Success)
                {
                    if (!inBlock)
                    {
                        teams.Add(new List<Unit>());
                    }
                    inBlock = true;
                    teams[teams.Count - 1].Add(new Unit
                    {
                        Name = unit.Groups["name"].Value,
                        Id = unit.Groups["id"].Value,
                        Hp = int.Parse(unit.Groups["hp"].Value),
                        MaxHp = int.Parse(unit.Groups["max"].Value),
                        Mp = int.Parse(unit.Groups["mp"].Value)
                    });
                    continue;
                }
                inBlock = false;

                Match card = CardLine.Match(line);
                if (card.Success)
                {
                    japanese |= card.Groups["jp"].Success;
                    string desc = card.Groups["desc"].Value;
                    Match tag = Regex.Match(desc, @"^[【\[](?<tag>[^】\]]+)[】\]]");
                    cards.Add(new Card
                    {
                        Id = card.Groups["id"].Value,
                        MpCost = int.Parse(card.Groups["mp"].Value),
                        Target = tag.Success && TargetTags.TryGetValue(tag.Groups["tag"].Value, out string kind) ? kind : "enemy",
                        Heals = desc.Contains("HP")
                    });
                }
            }

            List<Unit> mine = teams.Count > 0 ? teams[0] : new List<Unit>();
            List<Unit> enemies = (teams.Count > 1 ? teams[1] : new List<Unit>()).Where(u => u.Hp > 0).ToList();
            var fallen = mine.Where(u => u.Hp == 0).ToList();
            Unit focus = enemies.OrderBy(u => u.Hp).FirstOrDefault();
            var used = new HashSet<string>();
            var actions = new JArray();

            foreach (Unit actor in mine.Where(u => u.Hp > 0))
            {
                if (focus == null)
                {
                    break;
                }
                Unit weakest = mine.Where(u => u.Hp > 0).OrderBy(u => (double)u.Hp / u.MaxHp).First();
                bool badlyHurt = weakest.Hp * 2 < weakest.MaxHp;
                bool anyHurt = mine.Any(u => u.Hp > 0 && u.Hp < u.MaxHp);

                Card best = null;
                int bestScore = 0;
                foreach (Card card in cards.Where(c => c.MpCost <= actor.Mp && (c.Id == "normal_attack" || !used.Contains(c.Id))))
                {
                    int score;
                    switch (card.Target)
                    {
                        case "fallen": score = fallen.Count > 0 ? 100 : 0; break;
                        case "ally": score = card.Heals ? (badlyHurt ? 80 : 0) : 25; break;
                        case "allies": score = anyHurt ? 60 : 0; break;
                        case "enemies": score = enemies.Count > 1 ? 40 + enemies.Count * 5 : 25; break;
                        case "enemy": score = card.Id == "normal_attack" ? 20 : 30 + card.MpCost; break;
                        default: score = 0; break;
                    }
                    if (score > bestScore)
                    {
                        best = card;
                        bestScore = score;
                    }
                }
                if (best == null)
                {
                    continue;
                }

                Unit target;
                switch (best.Target)
                {
                    case "fallen": target = fallen[0]; fallen.RemoveAt(0); break;
                    case "ally": target = best.Heals ? weakest : actor; break;
                    case "allies": target = actor; break;
                    default: target = focus; break;
                }
                used.Add(best.Id);
                actions.Add(new JObject
                {
                    ["character_id"] = actor.Id,
                    ["action_id"] = best.Id,
                    ["target_id"] = target.Id
                });
            }

            string strategy = focus == null
                ? (japanese ? "攻撃できる敵がいない。" : "No enemy left to attack.")
                : japanese
                    ? $"HPが最も低い{focus.Name}を集中して狙い、倒れた味方や傷ついた味方を支える。"
                    : $"Focus on {focus.Name} (lowest HP) and support fallen or hurt allies.";
            var answer = new JObject { ["strategy"] = strategy, ["actions"] = actions };
            return answer.ToString(Formatting.None);
        }
    }
}
