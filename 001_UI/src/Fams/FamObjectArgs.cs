/*
 * Bundles the objects a fam object receives when it is created: its pivot GameObject, the
 * inventory, boot-time common parameters, the placement direction, the conveyor transport manager
 * and the work scheduler.
 */
using Items.Inventory;
using Player;
using Map;
using Map.Directions;
using Map.FieldItem;
using Fams;
using Fams.ParamModification;
using UnityEngine;
namespace Fams
{
    /// <summary>
    /// Because this is a struct with get-only properties, the constructor fixes every value, and
    /// each assignment or by-value pass hands over a copy.
    /// </summary>
    public struct FamObjectArgs
    {
        public FamObjectArgs(GameObject pivot, InventoryManager inv, FamCommonParamsOnBoot commonParamsOnBoot, Direction4 putDirection, ConveyorTransportManager transportManager, FamWorkScheduler workScheduler)
        {
            Pivot             = pivot;
            Inv               = inv;
            CommonParamsOnBoot      = commonParamsOnBoot;
            PutDirection      = putDirection;
            this.transportManager = transportManager;
            WorkScheduler     = workScheduler;
        }
        
        public GameObject      Pivot             { get; }
        public InventoryManager     Inv               { get; }
        public FamCommonParamsOnBoot CommonParamsOnBoot      { get; }
        public Direction4      PutDirection      { get; }
        public ConveyorTransportManager transportManager { get; }
        public FamWorkScheduler WorkScheduler     { get; }
    }
}
