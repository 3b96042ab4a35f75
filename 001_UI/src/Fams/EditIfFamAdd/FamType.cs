/*
 * Fam kinds with gapped values: None is 0, Worker to Crafter are 2 to 8, conveyor and splitter
 * kinds are 101 to 104, and TransporterExit is 410.
 */
namespace Fams.EditIfFamAdd
{
    /// <summary>
    /// Famの種別
    /// </summary>
    public enum FamType
    {
        None = 0,
        Worker = 2,
        Caretaker = 3,
        Transporter = 4,
        Farmer = 5,
        Smelter = 6,
        Summoner = 7,
        Crafter = 8,
        Conveyor = 101,
        Conveyor2 = 102,
        Splitter = 103,
        Splitter2 = 104,
        TransporterExit = 410,
    }
}
