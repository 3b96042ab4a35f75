/*
 * Serves as the drop-off point for one or more transporters. Transporters register here and unload
 * into this object's inventory. Items then leave through its output ports to neighbours that are
 * not conveyors, or through conveyor slot pushes. The linked set and the releasing flag work
 * together: when the last transporter unregisters, the pivot destroys itself, and once destruction
 * starts, every remaining transporter is told to drop its reference while further register and
 * unregister calls are ignored.
 */
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Map.Directions;
using Map.FieldItem;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    public class TransporterExitObject : FamObject, IIoPortOut, IConveyorSlotPusher
    {
        private const FamType TypeOfFam = FamType.TransporterExit;
        /// <summary>
        /// Set once release begins and never cleared here. From then on, linking is refused and the
        /// linked set is no longer edited.
        /// </summary>
        private bool _isReleasing;
        private readonly System.Collections.Generic.HashSet<TransporterObject> _linkedTransporters = new();

        public TransporterExitObject(FamObjectArgs args) : base(
            new FamObjectParams(FamType.TransporterExit.ToString(), args.Pivot, args.Inv, FamType.TransporterExit,
                args.CommonParamsOnBoot, args.WorkScheduler),
            new ConnectableObject.ConnectableObjParams(args.CommonParamsOnBoot.IOPattern, args.PutDirection, args.transportManager))
        {
        }

        public void RegisterTransporter(TransporterObject transporter)
        {
            if (transporter == null)
            {
                return;
            }

            if (_isReleasing)
            {
                return;
            }

            _linkedTransporters.Add(transporter);
        }

        public void UnregisterTransporter(TransporterObject transporter)
        {
            if (transporter == null)
            {
                return;
            }

            if (_isReleasing)
            {
                return;
            }

            _linkedTransporters.Remove(transporter);
            // Unregistering the last transporter tears the exit down, so once a transporter has
            // been linked, the exit cannot outlive all of them.
            if (_linkedTransporters.Count <= 0)
            {
                ReleaseIfNoLinkedTransporter();
            }
        }

        public bool CanLinkTransporter()
        {
            return !_isReleasing;
        }

        private void ReleaseIfNoLinkedTransporter()
        {
            if (_isReleasing)
            {
                return;
            }

            if (_linkedTransporters != null && _linkedTransporters.Count > 0)
            {
                return;
            }

            _isReleasing = true;
            DestroyPivot();
        }

        public override void OnPivotDestruction()
        {
            // Raised before the loop so that a transporter reacting to the detach by calling
            // UnregisterTransporter returns early instead of changing the set while it is being
            // iterated.
            _isReleasing = true;
            foreach (var transporter in _linkedTransporters)
            {
                transporter?.DetachExitReference(this);
            }

            _linkedTransporters.Clear();
            base.OnPivotDestruction();
        }

        public bool TryOutputAny(IIoPortIn outPutTo)
        {
            var anyItemID = GetInventory().GetDB();
            SetOutPortPreview(Color.white, anyItemID.ItemSprite(0));
            // Conveyors are refused here because they take items through Push instead. The preview
            // set above still shows the sprite of inventory slot 0.
            if (outPutTo is ConveyorObject)
            {
                return false;
            }

            return ItemTransferHelper.TryOutputAny(GetInventory(), outPutTo);
        }

        public void SetOutPortPreview(Color color, Sprite sprite = null)
        {
            SetPortOutPreviewToAllOut(color, sprite);
        }

        public bool TryOutputByID(IIoPortIn outPutTo, string itemID)
        {
            SetOutPortPreview(Color.white, GetInventory().GetDB().ItemSprite(0));
            return ItemTransferHelper.TryOutputByID(GetInventory(), outPutTo, itemID);
        }


        /// <summary>
        /// Conveyor pull path: only the inventory and the puller's emptiness flag reach the shared
        /// helper.
        /// </summary>
        public PushResult Push(bool isPullerEmpty, float a)
        {
            return ConveyorSlotPushUtil.PushFromInventory(isPullerEmpty, GetInventory());
        }
    }
}
