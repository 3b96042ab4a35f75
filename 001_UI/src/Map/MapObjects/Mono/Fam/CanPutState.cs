/*
 * Outcome of a placement check: none, placeable, shareable or blocked.
 */
namespace Map.MapObjects.Mono.Fam
{
    public enum CanPutState
    {
        None,
        CanPut,
        CanShare,
        CannotPut
    }
}
