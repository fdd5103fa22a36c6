using UnityEngine;

namespace SceneHost
{
    /// <summary>
    /// バトルシーンのオブジェクトを作る（最小限。バトルシーンの担当が中身を書く）
    /// </summary>
    public static class BattleSceneBuilder
    {
        public static void Build()
        {
            new GameObject("BattleScene").AddComponent<BattleScene>();
        }
    }
}
