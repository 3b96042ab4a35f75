/*
 * Decides whether two port types may be joined. Only Input with Output, or HarvestableInput with
 * HarvestableOutput, in either order, return true; every other pair is rejected, including None or
 * two ports of the same type.
 */
namespace Map.MapObjects.IOPort.ConnectionManagerHelpers
{
    public static class IOCompatibilityChecker
    {
        public static bool AreCompatible(IOType typeA, IOType typeB)
        {
            if (typeA == IOType.Input && typeB == IOType.Output)
                return true;
            if (typeA == IOType.Output && typeB == IOType.Input)
                return true;
            if (typeA == IOType.HarvestableInput && typeB == IOType.HarvestableOutput)
                return true;
            return typeA == IOType.HarvestableOutput &&
                   typeB == IOType.HarvestableInput;
        }
    }
}
