/*
 * Role of a single port side; Num counts the kinds, None included.
 */
namespace Map.MapObjects.IOPort
{
    public enum IOType
    {
        None,
        Input,
        Output,
        HarvestableInput,
        HarvestableOutput,
        Num
    }
}
