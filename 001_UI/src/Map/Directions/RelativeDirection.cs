/*
 * Values step clockwise from Forward, so (value + turns) % Num gives the side after that many
 * quarter turns; for example, Left (3) plus 1 wraps to Forward (0).
 */
namespace Map.Directions
{
    /// <summary>
    /// 相対方角の4種
    /// Direction4とは違ってCWでの数値計算が非常にしやすく設計されているのが特徴
    /// </summary>
    public enum RelativeDirection
    {
        Invalid = -1, // 無効な相対方向
        
        Forward = 0,
        Right = 1,
        Back = 2,
        Left = 3,
        
        Num = 4,
    }
}
