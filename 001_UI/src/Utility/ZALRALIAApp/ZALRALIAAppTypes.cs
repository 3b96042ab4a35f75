/*
 * Holds shared enums and constants: comparison operators with Undefined at -1, ways to combine a
 * value by adding, multiplying or overriding, and Unity sorting layer names.
 */
namespace Utility.ZALRALIAApp
{
    public enum ComparisonType
    {
        Undefined = -1,
        Equal,
        NotEqual,
        GreaterEqual,
        Greater,
        LessEqual,
        Less
    }

    public enum MathType
    {
        Add,
        Multiply,
        Override
    }

    public static class SortingLayers
    {
        public const string Current = "Current";
        public const string Tilemap = "Tilemap";
        public const string Default = "Default";
        public const string MapObject = "MapObject";
    }
}
