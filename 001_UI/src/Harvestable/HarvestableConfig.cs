/*
 * Builds the harvestable definitions. Each factory method packs a type, a prefab address and a
 * HarvestableParameters made of toughness, rare drop chance, and a common and a rare
 * DropTableData. Rocks drop their item only from the rare table, while plants drop the same item
 * from both tables. Safes share one prefab address and by default have a rare drop chance of 1.
 * CreateNothingCanHarvest names no item in either table. CreateBigHarvestables derives a copy of
 * any of these with larger drop counts.
 */
using Map.MapObjects.PureClass;
using Unlocks.Perks;

namespace Harvestable
{
    /// <summary>
    /// A record, so CreateBigHarvestables can copy an instance with a with-expression. The private
    /// setters leave these factory methods as the only place the properties are set.
    /// </summary>
    public record HarvestableConfig
    {
        public HarvestableType Type { get; private set; }
        public string PrefabAddress { get; private set; }
        public HarvestableManagerHelper.HarvestableParameters HarvestableParameters { get; private set; }

        private const int DefaultToughness = 3;
        private const float DefaultRareDropChance = 0.2f;
        /// <summary>
        /// Added once when a rock is built with the perk on, so the default 0.2 becomes 0.4.
        /// </summary>
        public const float PerkRockRareDropChanceAddition = 0.2f;
        private const float SafeRareDropChance = 1f;
        private const int DefaultRareDropCountRock = 5;
        private const int DefaultCommonDropCountRock = 0;
        private const int DefaultRareDropCountPlant = 2;
        private const int DefaultCommonDropCountPlant = 1;
        /// <summary>
        /// Scales both drop counts of a big variant. A default rock's rare count of 5 becomes 25,
        /// and its common count of 0 stays 0.
        /// </summary>
        public const int BigHarvestableMultiplier = 5;
        
        public static HarvestableConfig CreateRock(
            HarvestableType type,
            string dropID,
            int toughness = DefaultToughness,
            float rareDropChance = DefaultRareDropChance,
            int rareDropCount = DefaultRareDropCountRock)
        {
            // The perk is read when the config is built, so the bonus is stored in the returned
            // config. The sum is not clamped here: a passed-in chance of 0.9 becomes 1.1.
            if (PerkEffectService.IsFeatureEnabled("UnlockIsCritRateRock"))
                rareDropChance += PerkRockRareDropChanceAddition;
            // The common table holds "None" with count 0, so dropID comes only from the rare
            // table.
            DropTableData commonDrop = new DropTableData("None", DefaultCommonDropCountRock);
            DropTableData rareDrop = new DropTableData(dropID, rareDropCount);
            HarvestableManagerHelper.HarvestableParameters harvestableParameters =
                new HarvestableManagerHelper.HarvestableParameters(type, toughness, rareDropChance, commonDrop, rareDrop);
            return new HarvestableConfig
            {
                Type = type,
                PrefabAddress = type.ToString(),
                HarvestableParameters = harvestableParameters
            };
        }

        public static HarvestableConfig CreatePlant(
            HarvestableType type,
            string dropID,
            int toughness = DefaultToughness,
            float rareDropChance = DefaultRareDropChance,
            int commonDropCount = DefaultCommonDropCountPlant,
            int rareDropCount = DefaultRareDropCountPlant)
        {
            // Plants use dropID in both tables. By default that is a count of 1 as the common drop
            // and 2 as the rare drop.
            DropTableData commonDrop = new DropTableData(dropID, commonDropCount);
            DropTableData rareDrop = new DropTableData(dropID, rareDropCount);
            HarvestableManagerHelper.HarvestableParameters harvestableParameters =
                new HarvestableManagerHelper.HarvestableParameters(type, toughness, rareDropChance, commonDrop, rareDrop);
            return new HarvestableConfig
            {
                Type = type,
                PrefabAddress = type.ToString(),
                HarvestableParameters = harvestableParameters
            };
        }

        /// <summary>
        /// Every safe gets the prefab address "Safe", whatever its type. By default it rolls the
        /// rare table with chance 1 for a single rareDropID, and its common drop is "None" with
        /// count 0.
        /// </summary>
        public static HarvestableConfig CreateSafe(
            HarvestableType type,
            string rareDropID,
            string commonDropID = "None",
            int toughness = DefaultToughness,
            int commonDropCount = DefaultCommonDropCountRock,
            float rareDropChance = SafeRareDropChance,
            int rareDropCount = 1)
        {
            DropTableData commonDrop = new DropTableData(commonDropID, commonDropCount);
            DropTableData rareDrop = new DropTableData(rareDropID, rareDropCount);
            HarvestableManagerHelper.HarvestableParameters harvestableParameters =
                new HarvestableManagerHelper.HarvestableParameters(type, toughness, rareDropChance, commonDrop, rareDrop);
            return new HarvestableConfig
            {
                Type = type,
                PrefabAddress = "Safe",
                HarvestableParameters = harvestableParameters
            };
        }
        
        public static HarvestableConfig CreateNothingCanHarvest(HarvestableType type, int toughness = DefaultToughness)
        {
            DropTableData commonDrop = new DropTableData("None", DefaultCommonDropCountRock);
            // Both tables hold "None" and the rare chance is 0, so neither table names an item.
            DropTableData rareDrop = new DropTableData("None", 0);
            HarvestableManagerHelper.HarvestableParameters harvestableParameters =
                new HarvestableManagerHelper.HarvestableParameters(type, toughness, 0, commonDrop, rareDrop);
            return new HarvestableConfig
            {
                Type = type,
                PrefabAddress = type.ToString(),
                HarvestableParameters = harvestableParameters
            };
        }

        /// <summary>
        /// Keeps the type, prefab address, toughness and rare chance of normal, and multiplies only
        /// the two drop counts. For example, a default plant with common 1 and rare 2 becomes
        /// common 5 and rare 10.
        /// </summary>
        public static HarvestableConfig CreateBigHarvestables(HarvestableConfig normal)
        {
            HarvestableManagerHelper.HarvestableParameters normalParams = normal.HarvestableParameters;
            DropTableData normalCommonDrop = normalParams.CommonDropTable;
            DropTableData commonDrop = new DropTableData(normalCommonDrop.GetItemID, normalCommonDrop.GetDropCount() * BigHarvestableMultiplier);
            DropTableData normalRareDrop = normalParams.RareDropTable;
            DropTableData rareDrop = new DropTableData(normalRareDrop.GetItemID, normalRareDrop.GetDropCount() * BigHarvestableMultiplier);
            int toughness = normalParams.Toughness;
            // The chance is copied as stored, so a perk bonus already added by CreateRock carries
            // over to the big variant.
            float rareDropChance = normalParams.GetRareDropChance();
            HarvestableManagerHelper.HarvestableParameters harvestableParameters =
                new HarvestableManagerHelper.HarvestableParameters(normal.Type, toughness, rareDropChance, commonDrop, rareDrop);
            // The with-expression builds a new record and replaces only the parameters, leaving
            // normal as it was.
            return normal with { HarvestableParameters = harvestableParameters };
        }
    }
}
