/*
 * An AIModel whose provider name is given at construction instead of being fixed by the class.
 */
namespace GameLogic.AI
{
    // 設定ファイルから読み込んだAIモデル
    public class GenericAIModel : AIModel
    {
        private readonly string _provider;

        public override string Provider => _provider;

        public GenericAIModel(string name, string provider) : base(name)
        {
            _provider = provider;
        }
    }
}
