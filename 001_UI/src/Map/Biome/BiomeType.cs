/*
 * Biome identifiers, with Undefined at -1 for an unset value and the real biomes numbered 0
 * through 6.
 */
namespace Map.Biome
{
    /// <summary>ゲーム内バイオームを表す。</summary>
    public enum BiomeType
    {
        /// <summary>未確定・未設定。</summary>
        Undefined = -1,
        /// <summary>フォレスト。</summary>
        Forest = 0,
        /// <summary>リゾート。</summary>
        Resort = 1,
        /// <summary>崖地。</summary>
        Cliff = 2,
        /// <summary>草原。</summary>
        Grassland = 3,
        /// <summary>沼地。</summary>
        Swamp = 4,
        /// <summary>針葉樹。</summary>
        Taiga = 5,
        /// <summary>火山。</summary>
        Volcano = 6,
        
        /// <summary>
        /// Count of real biomes, usable as an array size or loop bound because they run from 0 to
        /// 6.
        /// </summary>
        Num = 7
    }
}
