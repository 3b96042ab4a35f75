/*
 * Eight directions numbered 0 to 7 clockwise from East, with Invalid at -1 and Num as the count.
 */
namespace Map.Directions
{
    public enum Direction8
    {
        Invalid = -1,
        East = 0,
        SouthEast = 1,
        South = 2,
        SouthWest = 3,
        West = 4,
        NorthWest = 5,
        North = 6,
        NorthEast = 7,
        Num = 8,
    }
}
