/*
 * A user-added AIModel holding a display name and the chat API URL to send to; its provider is
 * always reported as "Ollama".
 */
namespace GameLogic.AI
{
    // ユーザーが追加したローカルAIモデル（Ollama形式のチャットAPIへ送信する）
    public class UserCreatedModel : AIModel
    {
        public string DisplayName { get; }

        /// <summary>
        /// 送信先のチャットAPIの完全なURL
        /// </summary>
        public string Host { get; }

        public override string Provider => "Ollama";

        public UserCreatedModel(string name, string displayName, string host) : base(name)
        {
            DisplayName = displayName;
            Host = host;
        }
    }
}
