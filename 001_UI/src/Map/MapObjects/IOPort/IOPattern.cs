/*
 * Named port layouts that combine inputs, outputs and harvest ports across a main side, the back
 * and the other sides.
 */
namespace Map.MapObjects.IOPort
{
    public enum IOPattern
    {
        MainRInOtherOut,
        MainHarvestInBackOut,
        MainHarvestInOtherOut,
        MainInBackOut,
        MainIn,
        ThreeInMainOut,
        ThreeInBackOut,
        
        MainInOtherOut,
        MainOut,
        BackOut,
        BackInThreeOut,
        AllHarvestOut,
        AllIn,
        AllOut,
        
    }
}
