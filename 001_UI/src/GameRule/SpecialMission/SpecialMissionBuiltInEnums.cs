/*
 * Shared definitions for special missions: mission types, limits on displayed initial-resource and
 * reward cells, kinds of fixed placement, initial-resource kinds, modes for choosing the place
 * point, and fixed rule parameters. The constants are compile-time values, so code that uses them
 * has them baked in.
 */
namespace GameRule.SpecialMission
{
    /// <summary>特殊依頼の種類。</summary>
    public enum MissionType
    {
        Undefined = -1,
        SpreadingWasteland = 0,
        DeliverOrichalcum = 1,
        HardResources = 2,
        CulturePlant = 3,
        SoManyOrders = 4,
        SoManyCalls = 5,
        SlowTransport = 6,
        SoManyFams = 7,
        BlackMonday = 8,
        LineMaster = 9,
        /// <summary>
        /// Num is 10, one past LineMaster, and equals the count of mission types 0 to 9.
        /// </summary>
        Num = 10,
    }

    /// <summary>特殊依頼の表示上限。</summary>
    public static class SpecialMissionDisplayLimits
    {
        public const int MaxInitialResourceCells = 8;
        public const int MaxRewardCells = 2;
    }

    /// <summary>固定配置のtypeId名前空間。</summary>
    public enum SpecialMissionFixedObjectKind
    {
        Harvestable = 0,
        UniqueObject = 1,
        Fam = 2,
    }

    /// <summary>固定初期資源列の資源種別。</summary>
    public enum SpecialMissionInitialResourceType
    {
        Item = 0,
        Tag = 1,
    }

    /// <summary>土地カーソル基準点の選択方式。</summary>
    public enum SpecialMissionPlacePointType
    {
        Random = 0,
        Center = 1,
    }

    /// <summary>特殊依頼ルールの静的固着値。</summary>
    public static class SpecialMissionRuleParameters
    {
        public const int HardResourcesToughnessMultiplier = 5;
        public const int SpreadingWastelandFirstExecutionMinute = 5;
        /// <summary>
        /// If each later run follows the previous one by this interval, runs fall at minutes 5, 10,
        /// 15 and onward.
        /// </summary>
        public const int SpreadingWastelandExecutionIntervalMinute = 5;
        public const int CulturePlantRepaymentMultiplier = 10;
        public const int SlowTransportPenaltyPerFam = 2;
        /// <summary>
        /// If the penalty is 2 per Fam and capped at 100, the cap is reached at 50 Fams.
        /// </summary>
        public const int SlowTransportMaxPenaltyCount = 100;
        public const int LineMasterFuelReplacedCount = 5;
        public const int LineMasterWoodCount = 1;
        public const int LineMasterResultMultiplier = 2;
    }
}
