/*
 * Mutable row filled by CharacterCSVLoader from the master CSV. Localization may overwrite Name,
 * and PrefabName keys the prefab map.
 */
using UnityEngine;

namespace GameLogic
{
    /// <summary>
    /// CSVから読み込むキャラクターのマスターデータ
    /// </summary>
    public class CharacterData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int MaxHp { get; set; }
        public int MaxMp { get; set; }
        public int Power { get; set; }
        public int Defence { get; set; }
        public string PrefabName { get; set; }
    }
}
