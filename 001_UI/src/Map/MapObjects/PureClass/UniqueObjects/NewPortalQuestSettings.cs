/*
 * Collects fixed quest tuning numbers and ID lists, with no logic or state of its own. The int
 * values are const, so the compiler copies them into any code that uses them, and changing one
 * means rebuilding that code. The ID lists are static readonly fields and are read at run time.
 */
using System;
using System.Collections.Generic;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public static class NewPortalQuestSettings
    {
        public const int SawmillWoodDemandCount = 500;
        public const int SawmillPriceAddCount = 1;

        public const int BioplantCompostDemandCount = 20;
        public const int BioplantChemicalAddCount = 1;
        /// <summary>
        /// Array.AsReadOnly wraps the array so holders of the IReadOnlyList cannot replace its
        /// elements; the array itself is never exposed, so the three IDs stay fixed in this order.
        /// </summary>
        public static readonly IReadOnlyList<string> BioplantTargetItemIDs =
            Array.AsReadOnly(new[] { "Lemon", "Mushroom", "Wax" });

        public const int PigmentGemPowderDemandCount = 20;
        public const int PigmentChemicalAddCount = 1;
        public static readonly IReadOnlyList<string> PigmentTargetItemIDs =
            Array.AsReadOnly(new[] { "Salt", "Sulfur", "Cinnabar" });

        public const int BrawlingShopIronDemandCount = 20;
        public const int BrawlingShopCrafterRewardCount = 2;

        public const int SecurityCashDemandCount = 10;
        public const int SecurityTransporterRewardCount = 5;

        public const int GemBettingMagicDemandCount = 500;
        public const int GemBettingMagicAddCount = 3;

        public const int MiningIronDemandCount = 20;
        public const int MiningCashAddCount = 5;

        public const int AmalgamMercuryDemandCount = 20;
        public const int AmalgamCashAddCount = 5;

        public const int StockExchangeGoldDemandCount = 20;
        public const int StockExchangeRewardCount = 60;

        public const int FormerManagerGemDemandCount = 500;
        public const int FormerManagerRelicGemRewardCount = 2000;
        public static readonly IReadOnlyList<string> RelicGemRewardTagIDs =
            Array.AsReadOnly(new[]
            {
                "RelicJade",
                "RelicAmethyst",
                "RelicCobalt",
                "RelicRuby"
            });
    }
}
