/*
 * Drives a worker on the map that repeatedly attacks the harvestable neighbour it is connected to.
 * Connecting to a neighbour exposing IIoPortHarvestOut records the direction and target and starts
 * work. TickWork, called on each work tick, first runs a fixed start-up phase and then repeats
 * attack cycles whose pace follows the current work speed. Work stops when the working direction
 * is disconnected, when the target is no longer the live connection there, on lease or pivot loss,
 * or on a tick exception. Items move through ItemTransferHelper, while conveyors pull items
 * through Push rather than receiving them from TryOutputAny.
 */
using System;
using Animator.Spine;
using Cysharp.Threading.Tasks;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Items;
using Items.Craft;
using Items.Delivery;
using Items.Inventory.Crafting;
using Items.ValueCountSettings;
using Map.Directions;
using Map.FieldItem;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using Map.MapObjects.Mono.Fam;
using Sounds;
using Stats;
using UI.SelectableWindow.Managers;
using UnityEngine;
using UnityEngine.Tilemaps;


namespace Map.MapObjects.PureClass.FamObjects
{
    public class WorkerObject : FamObject, IIoPortHarvestIn, IConveyorSlotPusher,
        IFamWorkTickable
    {
        /// <summary>
        /// InitialStart runs once per start at a fixed speed; AttackWait then repeats for each
        /// attack.
        /// </summary>
        private enum WorkState
        {
            InitialStart,
            AttackWait
        }
        private readonly Animator.Spine.WorkerAnimationController _animController;
        private Direction4 _workingDirection;
        private IIoPortHarvestOut _attackTarget;
        private readonly WorkingProgressUI _workingProgressUI;
        /// <summary>
        /// Upper bound applied to fillTimes in RefreshWorkingProgress.
        /// </summary>
        private const int FillTimesMax = 10;
        private bool _isWorking;
        private FamWorkProgress _workProgress;
        private WorkState _workState = WorkState.InitialStart;

        /// <summary>
        /// Virtual so that subclasses can report their own type.
        /// </summary>
        protected virtual FamType TypeOfFam => FamType.Worker;

        public WorkerObject(FamObjectArgs args) : this(args, FamType.Worker)
        {
        }

        /// <summary>
        /// Workers cannot be rotated; the call only plays the failure sound.
        /// </summary>
        public override void RotateDirection(int clockwiseSteps)
        {
            UISoundPlayer.Instance?.PlayFailedSE(true);
        }

        /// <summary>
        /// Protected so that subclasses can pass a different FamType, which is also used as the
        /// object's name.
        /// </summary>
        protected WorkerObject(FamObjectArgs args, FamType famType) : base(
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
            _animController = args.Pivot.GetComponentInChildren<WorkerAnimationController>(includeInactive: true);
            if (_animController is null)
            {
                Debug.LogError("Missing Animation Controller");
            }

            _workingProgressUI = args.Pivot.GetComponentInChildren<WorkingProgressUI>(includeInactive: true);
            _workingProgressUI.HideSprite();
        }

        /// <summary>
        /// NaN compares unequal to every value, so the first SetAnimationSpeed after construction
        /// or StopWorking always pushes the time scale.
        /// </summary>
        private float _lastAnimationSpeed = float.NaN;


        public virtual void AttackOnce(IIoPortHarvestOut attackTo)
        {
            // A worker without an AttackDamage parameter does nothing on attack.
            if (!GetParamBundle().TryGetParam(FamParamName.AttackDamage, out var runtimeParam))
            {
                return;
            }
            float damage = runtimeParam.GetCurrentValue();
            Direction4 sourceDir = GetCurrentDirection();

            attackTo.GotAttack(sourceDir, damage);
        }

        public bool TryReceive(ItemCount itemCount)
        {
            var inv = GetInventory();
            return ItemTransferHelper.TryReceive(inv, itemCount);
        }

        public bool TryOutputAny(IIoPortIn outPutTo)
        {
            // Returning false leaves conveyor transfer to Push, which runs on the conveyor's own
            // item tick.
            if (outPutTo is ConveyorObject)
            {
                // コンベア転送は、コンベア側のアイテムtickのあるフレームでやらないとめっちゃ遅い。
                return false;
            }

            var inv = GetInventory();
            return ItemTransferHelper.TryOutputAny(inv, outPutTo);
        }

        public bool TryOutputByID(IIoPortIn outPutTo, string itemID)
        {
            var inv = GetInventory();
            return ItemTransferHelper.TryOutputByID(inv, outPutTo, itemID);
        }

        public override async UniTask Connect(Direction4 myDir, ConnectableObject neighbourObj, IOType neighbourIo)
        {
            await base.Connect(myDir, neighbourObj, neighbourIo);

            // State can change during the await, so the lease, the pivot and the connection are
            // re-checked before work starts.
            if (!IsLeaseValid || IsPivotDestroyed || !IsCurrentConnection(myDir, neighbourObj))
            {
                return;
            }

            if (neighbourObj is IIoPortHarvestOut attackTarget)
            {
                _workingDirection = myDir;
                _attackTarget = attackTarget;
                StartWorking();
            }
        }

        public override void Disconnect(Direction4 dir)
        {
            base.Disconnect(dir);


            // Only a disconnection in the working direction stops work; other sides are ignored.
            if (_workingDirection == dir)
            {
                StopWorking();
            }
        }

        private void StartWorking()
        {
            // Ignored while already working or once the object is no longer valid, so repeated
            // connects do not restart progress.
            if (_isWorking || !IsLeaseValid || IsPivotDestroyed)
            {
                return;
            }

            _isWorking = true;
            _workState = WorkState.InitialStart;
            _workProgress.Reset();
            SetAnimationSpeed(1);
            _animController?.SetAnimWorking();

            // If BeginWorking reports failure, the flag is cleared so a later connect can try
            // again.
            if (BeginWorking())
            {
                return;
            }

            _isWorking = false;
        }

        public void TickWork(float deltaTime)
        {
            // Any invalid state ends in StopWorking, which also clears the target and progress.
            if (!_isWorking || IsPivotDestroyed || !IsLeaseValid)
            {
                StopWorking();
                return;
            }

            if (_workState == WorkState.InitialStart)
            {
                // The start-up phase uses a fixed speed of 1 regardless of work speed, then
                // switches to AttackWait with fresh progress.
                if (!_workProgress.Advance(deltaTime, 1f, 0.5f))
                {
                    return;
                }

                _workProgress.Reset();
                _workState = WorkState.AttackWait;
                return;
            }

            // The animation time scale follows the same speed that drives progress, so the
            // animation and the attack cycle stay in step.
            float workSpeed = GetWorkSpeedForProgress();
            SetAnimationSpeed(workSpeed);

            if (!_workProgress.Advance(deltaTime, workSpeed, 2f))
            {
                return;
            }

            _workProgress.Reset();

            // The target is re-validated at each completed cycle instead of relying on Disconnect
            // alone.
            if (!HasCurrentAttackTarget())
            {
                StopWorking();
                return;
            }

            AttackOnce(_attackTarget);

            // The entry conditions are checked again before updating the port preview, because
            // AttackOnce runs code on the target.
            if (!_isWorking || IsPivotDestroyed || !IsLeaseValid)
            {
                return;
            }
            SetOutPortPreview(Color.white, GetInventory().GetDB().ItemSprite(0));
        }

        public void OnWorkTickException()
        {
            StopWorking();
        }

        private bool HasCurrentAttackTarget()
        {
            int directionIndex = (int)_workingDirection;
            if (directionIndex < 0 || directionIndex >= connections.Length || _attackTarget == null)
            {
                return false;
            }

            // The target counts only while it is still the object connected in the working
            // direction and its lease is valid.
            if (connections[directionIndex].Item1 != _attackTarget)
            {
                return false;
            }

            var connected = connections[directionIndex].Item1;
            return connected != null && connected.IsLeaseValid;
        }

        private bool IsCurrentConnection(Direction4 direction, ConnectableObject expected)
        {
            int directionIndex = (int)direction;
            return directionIndex >= 0 && directionIndex < connections.Length &&
                   connections[directionIndex].Item1 == expected;
        }

        private void SetAnimationSpeed(float workSpeed)
        {
            if (_lastAnimationSpeed == workSpeed) return;
            _lastAnimationSpeed = workSpeed;
            _animController?.SetTimeScale(workSpeed);
        }

        private void SetWorkingEndAnimation()
        {
            // Uses Unity's object truth test, so a destroyed controller is treated as missing.
            if (!_animController)
            {
                return;
            }

            // A zero, negative, NaN or infinite last speed would leave the end animation stalled
            // or undefined, so it is reset to 1 first.
            if (_lastAnimationSpeed <= 0f || float.IsNaN(_lastAnimationSpeed) || float.IsInfinity(_lastAnimationSpeed))
            {
                _animController.SetTimeScale(1f);
                _lastAnimationSpeed = 1f;
            }

            _animController.SetAnimWorkingEnd();
        }

        public void SetOutPortPreview(Color color, Sprite sprite = null)
        {
            SetPortOutPreviewToAllOut(color, sprite);
        }

        public bool TryGetWorkingHarvestable(out HarvestableObject harvestable)
        {
            harvestable = null;
            int directionIndex = (int)_workingDirection;
            if (directionIndex < 0 || directionIndex >= connections.Length)
            {
                return false;
            }

            // Null when the connection in the working direction is not a HarvestableObject.
            harvestable = connections[directionIndex].Item1 as HarvestableObject;
            return harvestable != null;
        }

        public override void StopWorking()
        {
            bool wasWorking = _isWorking;
            _isWorking = false;
            _attackTarget = null;
            _workProgress.Reset();
            
            // The end animation and progress UI reset run only for a worker that was actually
            // working and is still valid.
            if (wasWorking && !IsPivotDestroyed && IsLeaseValid)
            {
                SetWorkingEndAnimation();
                _workingProgressUI?.Reset();
            }
            // Reset to NaN so the next start always applies its speed.
            _lastAnimationSpeed= float.NaN;
            base.StopWorking();
        }

        public void RefreshWorkingProgress(float progress, int fillTimes, float animDuration)
        {
            // Clamps the count, so for example 14 becomes 10.
            if (fillTimes > FillTimesMax)
            {
                fillTimes = FillTimesMax;
            }
            _workingProgressUI?.SetProgress(progress, fillTimes, animDuration);
        }

        public PushResult Push(bool isPullerEmpty, float a)
        {
            // Pushes from this worker's inventory for a conveyor pulling on its item tick.
            return ConveyorSlotPushUtil.PushFromInventory(isPullerEmpty, GetInventory());
        }
    }
}
