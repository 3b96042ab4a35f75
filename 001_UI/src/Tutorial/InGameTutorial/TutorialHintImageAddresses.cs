namespace Tutorial.InGameTutorial
{
    //In-game guide hint images are addressable and intentionally named by role only.
    //Keep this path shape in sync with the exact asset keys provided by art assets.
    public static class TutorialHintImageAddresses
    {
        public static string GetAddress(int missionIndex, int pageIndex)
        {
            // Only mission 4 pages after the first get the sale suffix, e.g. (4, 1) gives
            // InGameMission4_item_sale_hint_sprite_p1, while (4, 0) gives
            // InGameMission4_hint_sprite_p0.
            var marketSuffix = missionIndex == 4 && pageIndex > 0 ? "_item_sale" : string.Empty;
            return $"InGameMission{missionIndex}{marketSuffix}_hint_sprite_p{pageIndex}";
        }
    }

    public static class TutorialHintTextKeyResolver
    {
        public const string RepaymentBodyKey = "InGameMission8_hint_p0";
        public const string ExhibitionRepaymentBodyKey = "InGameMission8_hint_p0_exhibit";

        /// <summary>
        /// Only the repayment body key is swapped for exhibition builds; every other key comes back
        /// unchanged.
        /// </summary>
        public static string Resolve(string defaultKey,
            BaseSystem.BuildDefinition.BuildType buildType)
        {
            return buildType == BaseSystem.BuildDefinition.BuildType.Exhibition &&
                   defaultKey == RepaymentBodyKey
                ? ExhibitionRepaymentBodyKey
                : defaultKey;
        }
    }
}
