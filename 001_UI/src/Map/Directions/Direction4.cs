/*
 * Four compass directions numbered 0 to 3 clockwise from West, with Invalid at -1 and Num as the
 * count.
 */
namespace Map.Directions
{
    /// <summary>
    /// 4方向の方角を完結に示すための列挙型
    /// </summary>
    public enum Direction4
    {
        Invalid = -1,
        West = 0,
        North = 1,
        East = 2,
        South = 3,
        Num = 4
    }
}
