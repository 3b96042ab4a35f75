/*
 * Vertical input as a sign: -1 is South, 0 is no input, +1 is North.
 */
namespace Map.Directions
{
    /// <summary>
    /// 垂直入力用の列挙型
    /// </summary>
    public enum VerticalInput
    {
        South = -1,
        Neutral = 0,
        North = 1,
    }
}
