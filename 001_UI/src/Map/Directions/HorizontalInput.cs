/*
 * Horizontal input as a sign: -1 is West, 0 is no input, +1 is East.
 */
namespace Map.Directions
{
    /// <summary>
    /// 水平入力用の列挙型
    /// </summary>
    public enum HorizontalInput
    {
        West = -1,
        Neutral = 0,
        East = 1,
    }
}
