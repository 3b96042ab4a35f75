namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// 抽選在庫の1件。PlacementData は種別ごとの配置元（ポータル実体、金庫の HarvestableType、
    /// 交易・電話の定義）を持つ。
    /// </summary>
    public sealed class UniqueObjectSpawnCandidate
    {
        public UniqueObjectSpawnCandidate(
            UniqueObjectSpawnType type,
            string objectID,
            BaseSystem.Rarity rarity,
            object placementData)
        {
            Type = type;
            ObjectID = objectID;
            Rarity = rarity;
            PlacementData = placementData;
        }

        public UniqueObjectSpawnType Type { get; }
        public string ObjectID { get; }
        /// <summary>
        /// The stock bucket the provider files this candidate under.
        /// </summary>
        public BaseSystem.Rarity Rarity { get; }
        public object PlacementData { get; }
    }
}
