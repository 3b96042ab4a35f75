namespace Harvestable
{
    /// <summary>
    /// ハーベスタブルのタイプ（enum）
    /// </summary>
    public enum HarvestableType
    {
        /// <summary>
        /// なし
        /// </summary>
        Undefined = -1,

        /// <summary>
        /// 植物系
        /// </summary>
        CategoryPlant = 0,

        /// <summary>
        /// 木
        /// </summary>
        Tree = 1,

        /// <summary>
        /// レモンの木
        /// </summary>
        LemonTree = 2,

        /// <summary>
        /// オリーブの木
        /// </summary>
        OliveTree = 3,

        /// <summary>
        /// きのこの木
        /// </summary>
        MushroomTree = 4,

        /// <summary>
        /// 蜂の巣
        /// </summary>
        BeeHive = 5,

        /// <summary>
        /// 金貨のなり木
        /// </summary>
        CoinTree = 6,

        /// <summary>
        /// 岩系
        /// </summary>
        CategoryRock = 7,

        /// <summary>
        /// 金鉱石
        /// </summary>
        GoldRock = 8,

        /// <summary>
        /// 鉄鉱石
        /// </summary>
        IronRock = 9,

        /// <summary>
        /// 辰砂
        /// </summary>
        CinnabarRock = 10,

        /// <summary>
        /// 硫黄
        /// </summary>
        SulfurRock = 11,

        /// <summary>
        /// 岩塩
        /// </summary>
        SaltRock = 12,

        /// <summary>
        /// 翡翠の岩
        /// </summary>
        JadeRock = 13,

        /// <summary>
        /// 紫水晶の岩
        /// </summary>
        AmethystRock = 14,

        /// <summary>
        /// コバルトの岩
        /// </summary>
        CobaltRock = 15,

        /// <summary>
        /// ルビーの岩
        /// </summary>
        RubyRock = 16,

        /// <summary>
        /// 唯一ハーベスタブル系
        /// </summary>
        CategoryUnique = 17,

        /// <summary>
        /// 金庫1
        /// </summary>
        Safe1 = 18,

        /// <summary>
        /// 金庫2
        /// </summary>
        Safe2 = 19,

        /// <summary>
        /// 金庫3
        /// </summary>
        Safe3 = 20,

        /// <summary>
        /// 金庫4
        /// </summary>
        Safe4 = 21,

        /// <summary>
        /// 金庫5
        /// </summary>
        Safe5 = 22,

        /// <summary>
        /// 金庫6
        /// </summary>
        Safe6 = 23,

        /// <summary>
        /// 金庫7
        /// </summary>
        Safe7 = 24,

        /// <summary>
        /// 金庫8
        /// </summary>
        Safe8 = 25,

        /// <summary>
        /// 開かれた金庫
        /// </summary>
        SafeOpened = 26,

        /// <summary>
        /// All is 27, one past SafeOpened. Category entries at 0, 7 and 17 start the plant, rock
        /// and unique groups.
        /// </summary>
        All = 27,
    }
}
