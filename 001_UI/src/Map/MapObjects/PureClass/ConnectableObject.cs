/*
 * Base for map objects with four directional ports. The constructor resolves a per-direction IO
 * layout from the mapping pattern and facing, and shows it through IOEffectMono. A four-slot
 * connections table, indexed by (int)Direction4, records each neighbour and its IO. Rotating drops
 * every connection, recomputes the layout, publishes the new facing, and then tells the conveyor
 * manager so neighbours can relink. A one-shot footing-flash flag is raised on rotation and read
 * by ConsumeConnectionFootingFlashRequest.
 */
using System;
using Cysharp.Threading.Tasks;
using EditorExtensions;
using Map.MapObjects;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.ConnectionManagerHelpers;
using Map.MapObjects.IOPort.Interfaces;
using Map.MapObjects.Mono;
using Map.MapObjects.Mono.Port;
using Map.MapObjects.PureClass.FamObjects;
using Sounds;
using UnityEngine;
using R3;
using Map.Directions;
using Map.Effect;
using Map.FieldItem;
using Items.ValueCountSettings;

namespace Map.MapObjects.PureClass
{
    public abstract class ConnectableObject : MapObject, IIoPort
    {
        /// <summary>
        /// R3's ReactiveProperty gives subscribers the current facing on subscribe and again on
        /// each change.
        /// </summary>
        public Observable<Direction4> OnDirectionChanged => _currentDirection;
        private readonly ReactiveProperty<Direction4> _currentDirection;
        protected readonly IOEffectMono ioEffect;
        private readonly ConnectionFootingFlashTarget[] _footingFlashTargets;
        private IOPorts _directionals;
        /// <summary>
        /// Slot i holds the neighbour on side (Direction4)i and the IO type passed to Connect.
        /// (null, None) marks an empty side, and Disconnect and AllDisconnect test io for None.
        /// </summary>
        protected readonly (ConnectableObject obj, IOType io)[] connections = new (ConnectableObject, IOType) [4];
        /// <summary>
        /// Filled by SetPullDirections: true where this object's own port on that side is Input.
        /// </summary>
        public bool[] PullDirections { get; } = new bool[4];
        
        protected readonly ItemCount pulledItem = new ItemCount("None", 0);
        protected readonly ConveyorTransportManager conveyorTransportManager;
        /// <summary>
        /// Raised by RotateDirection and cleared by ConsumeConnectionFootingFlashRequest.
        /// </summary>
        private bool _shouldFlashFootingOnNextConnectionUpdate;

        #region Construct & Destruct
        protected ConnectableObject(MapObjectParameters mop, ConnectableObjParams cop)
            : base(mop)
        {
            // All four sides start empty, so AllDisconnect and Disconnect see None until Connect
            // fills a slot.
            for (var i = 0; i < 4; i++)
            {
                connections[i] = (null, IOType.None);
            }
            
            // This must be assigned before SetEffects runs below, because SetEffects reads it.
            _mappingPattern = cop.mappingPattern;
            Direction4 putDir = cop.putDirection;
            // Only a warning here, but ConnectableObjParams already throws for these values, and
            // SetEffects would throw as well.
            if (putDir == Direction4.Invalid || putDir == Direction4.Num)
            {
                Debug.LogWarning("Invalid Direction");
            }

            conveyorTransportManager = cop.conveyorTransportManager;
            _currentDirection = new ReactiveProperty<Direction4>(cop.putDirection);

            // IOEffectMono is required; missing it aborts construction. The footing flash targets
            // may be an empty array.
            ioEffect = pivot.GetComponentInChildren<IOEffectMono>(true);
            if (!ioEffect)
                throw new NullReferenceException("IOEffectMono not found. Attach Component");
            _footingFlashTargets = pivot.GetComponentsInChildren<ConnectionFootingFlashTarget>(true);

            // Runs after ioEffect is found, so the initial layout is both stored and displayed.
            SetEffects(_currentDirection.Value, out _directionals);
        }
        #endregion

        
        /// <summary>
        /// {Read} IOの向きを配列で取得
        /// </summary>
        public IOPorts GetDirections() => _directionals;
        
        public IOType GetIOByDirection(Direction4 direction) => _directionals[direction];

        private readonly IOPattern _mappingPattern;
        private void SetEffects(Direction4 direction, out IOPorts directionals)
        {
            if(direction == Direction4.Invalid || direction == Direction4.Num)
                throw new InvalidOperationException("Invalid Direction");
            
            // The pattern combined with the facing gives the IO type of each side.
            directionals = IOMappingDistributor.GetIOPorts(_mappingPattern, direction);
            if (ioEffect) ioEffect.SetEffects(directionals);
        }
        
        public virtual void RotateDirection(int clockwiseSteps)
        {
            // An object without a valid lease ignores rotation entirely.
            if (!IsLeaseValid) return;

            var n = (int)Direction4.Num;
            // Steps are reduced modulo n, so 5 becomes 1 and 4 becomes 0, which returns early.
            // Negative steps stay negative here and are normalised below.
            clockwiseSteps %= n;
            if (clockwiseSteps == 0) return;
            
            conveyorTransportManager?.StopTemporaryFlowHint();
            RequestConnectionFootingFlashOnNextUpdate();

            // Connections are dropped while the old layout is still in place. Disconnect then
            // clears the sides that were actually linked.
            AllDisconnect();

            // The double modulo keeps the result in 0..n-1 for negative steps. For example, facing
            // 0 with -1 step gives ((0-1)%4+4)%4 = 3.
            var nextDir = (((int)_currentDirection.Value + clockwiseSteps) % n + n) % n;
            if (nextDir == (int)Direction4.Invalid || nextDir == (int)Direction4.Num) 
                throw new InvalidOperationException("Invalid Direction");
            // The layout is updated before the facing is published, so OnDirectionChanged
            // subscribers calling GetDirections see the new ports.
            SetEffects((Direction4)nextDir, out _directionals);
            _currentDirection.Value = (Direction4)nextDir;

            UISoundPlayer.Instance?.PlayRotateSE();

            var addressGrid = GetAddressGrid();
            // An unplaced object still rotates and plays the sound, but skips the conveyor
            // notification.
            if (addressGrid == null) return;
            
            var pos = addressGrid.GlobalAddress;
            // FactoryFamObject goes through the conveyor-specific path with the new facing.
            // Everything else uses the generic rotate hook.
            if (this is FactoryFamObject factoryFamObject)
            {
                conveyorTransportManager.OnConveyorRotate(pos, (Direction4)nextDir, factoryFamObject);
            }
            else
            {
                conveyorTransportManager.OnOtherRotate(pos, this);
            }
            // Only fams that actually carry a Spine SkeletonAnimation get their sprite facing
            // updated.
            if (this is FamObject fam && fam.pivot && fam.pivot.TryGetComponentInChildren(out Spine.Unity.SkeletonAnimation _))
            {
                fam.SetVisualDirection((Direction4)nextDir);
            }
        }

        public Direction4 GetCurrentDirection() => _currentDirection.Value;

        public void RequestConnectionFootingFlashOnNextUpdate()
        {
            _shouldFlashFootingOnNextConnectionUpdate = true;
        }

        /// <summary>
        /// Read-and-clear: one request yields true exactly once.
        /// </summary>
        public bool ConsumeConnectionFootingFlashRequest()
        {
            if (!_shouldFlashFootingOnNextConnectionUpdate)
                return false;

            _shouldFlashFootingOnNextConnectionUpdate = false;
            return true;
        }

        /// <summary>
        /// Flashes this object's own targets, then any under the grid cube it stands on. Unplaced
        /// objects stop after the first loop.
        /// </summary>
        public void FlashConnectionFooting()
        {
            foreach (var target in _footingFlashTargets)
            {
                target?.Flash();
            }

            var cube = GetAddressGrid()?.cubeMono;
            if (!cube)
                return;

            foreach (var target in cube.GetComponentsInChildren<ConnectionFootingFlashTarget>(true))
            {
                target?.Flash();
            }
        }

        public void NotifyConnectionFootingFlashedWith(ConnectableObject neighborObj)
        {
            conveyorTransportManager?.NotifyConnectionFootingFlashed(this, neighborObj);
        }

        #region Connections
        /// <summary>
        /// Overwrites the slot for myDir and lights that side on the cube. Invalid sides are
        /// ignored. The task is already complete, so overrides can await it and continue at once.
        /// </summary>
        public virtual UniTask Connect(Direction4 myDir, ConnectableObject neighbourObj, IOType neighbourIo)
        {
            if (myDir == Direction4.Invalid || myDir == Direction4.Num) return UniTask.CompletedTask;
           
            connections[(int)myDir] = (neighbourObj, neighbourIo);

            UISoundPlayer.Instance?.PlayConnectedSE();

            var cube = GetAddressGrid()?.cubeMono;
            if (cube)
            {
                cube.SetConnection(myDir, true);
            }
            return UniTask.CompletedTask;
        }
        /// <summary>
        /// Checks this object's port on the side opposite neighbourDir. For example, East checks
        /// this object's West port against neighbourIO.
        /// </summary>
        public bool CanConnect(Direction4 neighbourDir, IOType neighbourIO)
        {
            return IOCompatibilityChecker.AreCompatible(
                GetIOByDirection(neighbourDir.GetOpposite()), neighbourIO);
        }
        /// <summary>
        /// Only an occupied side is cleared and unlit on the cube; an empty side is left as it is.
        /// </summary>
        public virtual void Disconnect(Direction4 dir)
        {
            if (dir == Direction4.Invalid || dir == Direction4.Num) return;
            
            if (connections[(int)dir].io != IOType.None)
            {
                connections[(int)dir] = (null, IOType.None);
                var cube = GetAddressGrid()?.cubeMono;
                if (cube)
                {
                    cube.SetConnection(dir, false);
                }
            }
        }
        private async UniTask<LineRenderSystem> RenderConnection(Vector3 from, Vector3 to)
        {
            LineRenderSystem lrs = new();
            await lrs.Render(pivot?.transform, from, to, 0.02f);
            return lrs;
        }
        
        public override void OnPivotDestruction()
        {
            // The conveyor manager learns of the removal before the links are cleared. The cube is
            // then emptied, and base teardown runs last.
            conveyorTransportManager?.OnMapObjectRemoved(this);
            AllDisconnect();
            var cube = GetAddressGrid()?.cubeMono;
            if (cube)
            {
                cube.SetObject(ChildGridCubeMono.CubeSetObj.None);
            }
            base.OnPivotDestruction();
        }
        private void AllDisconnect()
        {
            // Goes through the virtual Disconnect, so subclass overrides run for every linked
            // side.
            for (var i = 0; i < 4; i++)
            {
                var dir = (Direction4)i;
                if (connections[i].io != IOType.None)
                {
                    Disconnect(dir);
                }
            }
        }
        #endregion

        /// <summary>
        /// 各方向のIOがInputの場合trueとする
        /// </summary>
        public void SetPullDirections()
        {
            for (var i = 0; i < 4; i++)
            {
                var dir = (Direction4)i;
                // Output, None and harvest types all give false.
                PullDirections[i] = GetIOByDirection(dir) == IOType.Input;
            }
        }
        
        protected struct ConnectableObjParams
        {
            public readonly IOPattern mappingPattern;
            public readonly Direction4 putDirection;
            public readonly ConveyorTransportManager conveyorTransportManager;

            public ConnectableObjParams(IOPattern p, Direction4 d, ConveyorTransportManager f)
            {
                // Rejects the two non-side values so no object is built without a real facing.
                if(d == Direction4.Invalid || d == Direction4.Num)
                    throw new InvalidOperationException("Invalid Direction");
                mappingPattern = p;
                putDirection = d;
                conveyorTransportManager = f;
            }
        }
        
    }
}
