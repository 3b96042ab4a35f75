/*
 * Represents a conveyor tile on the map. It builds its factory and connection parameters from
 * FamObjectArgs and, if the pivot has one, keeps the ConveyorConnectionMono found there. Item
 * intake and output go to ItemTransferHelper, which works on this object's inventory. Connect and
 * Disconnect run the base logic first and then update the connection visual. The visual is
 * switched on only when an output port feeds one of this conveyor's input sides.
 */
using Cysharp.Threading.Tasks;
using Fams;
using Items.ValueCountSettings;
using Map.Directions;
using Map.FieldItem;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using Map.MapObjects.Mono.Fam;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    public class ConveyorObject : FactoryFamObject, IIoPortIn, IConveyorSlotPullerIOConnection
    {
        private const Fams.EditIfFamAdd.FamType TypeOfFam = Fams.EditIfFamAdd.FamType.Conveyor;
        /// <summary>
        /// Stays null when the pivot has no ConveyorConnectionMono, so every use below checks it
        /// first.
        /// </summary>
        private readonly ConveyorConnectionMono _connectionMono;

        public override Fams.EditIfFamAdd.FamType GetFamType() => base.GetFamType();

        /// <summary>
        /// Lets subclasses such as Conveyor2Object supply their own fam type, which is used both as
        /// the object name and as its type. Unlike the public constructor, this one does not log
        /// when the connection component is missing.
        /// </summary>
        protected ConveyorObject(FamObjectArgs args, Fams.EditIfFamAdd.FamType famType)
            : base(
                   new FamObjectParams(
                       famType.ToString(),
                       args.Pivot,
                       args.Inv,
                       famType,
                       args.CommonParamsOnBoot,
                       args.WorkScheduler),
                   new ConnectableObjParams(
                       args.CommonParamsOnBoot.IOPattern,
                       args.PutDirection,
                       args.transportManager))
        {
            args.Pivot.TryGetComponent(out _connectionMono);
        }
        
        public ConveyorObject(FamObjectArgs args)
            : base(
                   new FamObjectParams(
                       TypeOfFam.ToString(),
                       args.Pivot,
                       args.Inv,
                       TypeOfFam,
                       args.CommonParamsOnBoot,
                       args.WorkScheduler),
                   new ConnectableObjParams(
                       args.CommonParamsOnBoot.IOPattern,
                       args.PutDirection,
                       args.transportManager))
        {
            // A missing component only logs a warning. The conveyor still works, just without
            // connection visuals.
            if (!args.Pivot.TryGetComponent(out _connectionMono))
            {
                Debug.LogWarning("No connection mono");
            }
        }

        /// <summary>
        /// Accepts the item count into this conveyor's inventory through the shared transfer helper
        /// and reports whether it fit.
        /// </summary>
        public bool TryReceive(ItemCount itemCount)
        {
            return ItemTransferHelper.TryReceive(GetInventory(),itemCount);
        }

        /// <summary>
        /// Moves whatever item the helper picks from this inventory into the target port.
        /// </summary>
        public bool TryOutputAny(IIoPortIn outPutTo)
        {
            return ItemTransferHelper.TryOutputAny(GetInventory(),outPutTo);    
        }

        public bool TryOutputByID(IIoPortIn outPutTo,string itemID)
        {
            return ItemTransferHelper.TryOutputByID(GetInventory(),outPutTo,itemID); 
        }

        public void SetOutPortPreview(Color color, Sprite sprite = null)
        {
            
        }

        public override async UniTask Connect(Direction4 myDir, ConnectableObject neighbourObj,IOType neighbourIo)
        {
            // The base connection is completed before the visual check below runs.
            await base.Connect(myDir, neighbourObj, neighbourIo);
            // All four conditions must hold: the neighbour is an output port, it is connected by
            // its output side, this conveyor's side facing it is an input, and both the pivot and
            // the connection component still exist.
            if (neighbourObj is IIoPortOut && neighbourIo == IOType.Output 
                                           && GetIOByDirection(myDir) == IOType.Input
                                           && pivot && _connectionMono)
            {
                _connectionMono.SetConnection(myDir, true);
            }
        }

        public override void Disconnect(Direction4 dir)
        {
            base.Disconnect(dir);
            // Both checks use their implicit bool conversion, so a missing pivot or connection
            // component skips the visual update without failing the disconnect.
            if (pivot && _connectionMono)
            {
                _connectionMono.SetConnection(dir, false);
            }
        }
        
        public void Pull(IConveyorSlotPusher pullSource, float pullDistance = 1f)
        {
            throw new System.NotSupportedException();
        }

        public PushResult Push(bool isPullerEmpty ,float movementAmount)
        {
            throw new System.NotSupportedException();
        }
    }
}
