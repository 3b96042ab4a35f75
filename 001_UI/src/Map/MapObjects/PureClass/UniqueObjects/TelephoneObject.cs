/*
 * A map object for a placed telephone that sells a fixed reward at a rising cash price. Use has
 * two steps: TryBeginUse checks the lease, game ending, grid ownership and a priced preview, then
 * starts the spine sequence and returns its duration. TryExecute, called later, repeats those
 * checks and commits the exchange through TelephoneCostManager. A failure in either step rolls
 * back the in-progress flag, animation and sound through CancelUse, and destroying the pivot
 * cancels any use and disposes the cost manager.
 */
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Items;
using Items.IRewards;
using Items.Tag;
using Map.MapObjects.Mono;
using RunHistory;
using UnityEngine;
using ValueCountSettings = Items.ValueCountSettings;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class TelephoneObject : MapObject, IUniqueObject
    {
        private readonly TelephoneCostManager _costManager;
        private readonly TelephoneRewardExecutor _rewardExecutor;
        private readonly TelephoneSpineController _spineController;
        private readonly IconSpawner _iconSpawner;
        private readonly Sprite _icon;

        /// <summary>
        /// True from a successful TryBeginUse until the exchange commits or the use is cancelled.
        /// </summary>
        private bool _isUseInProgress;
        /// <summary>
        /// Set only while TryExecute runs, to refuse a nested call.
        /// </summary>
        private bool _isExecuting;

        public TelephoneObject(
            TelephonePropertyDefinition property,
            GameObject pivot,
            TelephoneSpineController spineController,
            IconSpawner iconSpawner)
            : base(new MapObjectParameters("Telephone", pivot, null, () => string.Empty))
        {
            Property = property;
            _spineController = spineController;
            _iconSpawner = iconSpawner;
            _costManager = new TelephoneCostManager(property.CostInitial, property.CostMultiplier);
            _rewardExecutor = new TelephoneRewardExecutor(property);
            _icon = _rewardExecutor.GetRewardSprite();
            UniqueObjectRarities.SetRarity(ID, Rarity);
            InitializeDiscoveryEffect(_spineController);
        }

        public TelephonePropertyDefinition Property { get; }
        public BaseSystem.Rarity Rarity => Property.Rarity;
        public Patron Patron => Property.Patron;
        public string ID => Property.ObjectID;
        public int CurrentCostCount => _costManager.CurrentCostCount;
        public R3.Observable<int> OnCurrentCostChanged => _costManager.OnCurrentCostChanged;

        public bool TryGetRewardValueCount(out ValueCountSettings.ValueCount rewardValueCount)
        {
            return _rewardExecutor.TryCreateRewardValueCount(out rewardValueCount);
        }

        public override Sprite GetIcon()
        {
            return _icon;
        }

        public bool TryBeginUse(out float executionDuration)
        {
            executionDuration = 0f;
            // Refuses a new begin while a use is pending or executing.
            if (_isUseInProgress || _isExecuting || !IsLeaseValid)
            {
                return false;
            }

            if (GameStateManager.Instance && GameStateManager.Instance.IsEndingGame())
            {
                return false;
            }

            // Only an owned parent grid qualifies; a missing grid or parent also fails, because
            // null is not equal to true.
            if (GetAddressGrid()?.ParentGrid?.IsOwn != true)
            {
                MessageSpawner.Instance?.SpawnFailed("HitGridNotOwn").Forget();
                return false;
            }

            if (!_rewardExecutor.TryCreateReward(out AddValueCountReward reward))
            {
                return false;
            }

            // Checks cost and reward room without paying, so the failure message appears before
            // any animation starts.
            EconomyFailure preview = _costManager.Preview(reward);
            if (preview != EconomyFailure.None)
            {
                ShowFailure(preview);
                return false;
            }

            executionDuration = _spineController.PlayExecutionSequence();
            // A non-positive duration means no sequence is playing, so the use does not start and
            // no ringing sound is played.
            if (executionDuration <= 0f)
            {
                return false;
            }

            _isUseInProgress = true;
            Sounds.UISoundPlayer.Instance?.PlayTelephoneSE(true);
            return true;
        }

        public bool TryExecute()
        {
            if (!_isUseInProgress || _isExecuting)
            {
                return false;
            }

            _isExecuting = true;
            // The finally clears the flag even when execution throws, so later calls are not
            // blocked.
            try
            {
                return ExecuteCurrentUse();
            }
            finally
            {
                _isExecuting = false;
            }
        }

        private bool ExecuteCurrentUse()
        {
            // Read before the exchange, because a successful commit raises CurrentCostCount;
            // telemetry needs the price actually paid.
            int consumedCost = CurrentCostCount;
            // Conditions may have changed while the sequence played, so the begin checks are
            // repeated before paying.
            if (!IsLeaseValid
                || (GameStateManager.Instance && GameStateManager.Instance.IsEndingGame())
                || GetAddressGrid()?.ParentGrid?.IsOwn != true
                || !_rewardExecutor.TryCreateReward(out AddValueCountReward reward))
            {
                CancelUse();
                return false;
            }

            // The commit callback clears the in-progress flag during the exchange, so after
            // payment commits a CancelUse call does nothing.
            EconomyExecutionResult execution = _costManager.TryExecuteReward(reward, () => _isUseInProgress = false);
            if (!execution.Succeeded)
            {
                ShowFailure(execution.Failure);
                CancelUse();
                return false;
            }
            RewardGrantResult rewardGrantResult = execution.Reward;

            // The popup shows the cash icon, not the reward icon; the money sound plays only if
            // the popup actually started.
            bool rewardPopupStarted = _iconSpawner && _iconSpawner.TrySpawn(TagParamGetter.GetSprite("Cash"));
            _isUseInProgress = false;
            if (_spineController)
            {
                _spineController.CompleteExecutionSequence();
            }
            var uiSoundPlayer = Sounds.UISoundPlayer.Instance;
            uiSoundPlayer?.StopTelephoneSE();
            if (rewardPopupStarted)
            {
                uiSoundPlayer?.PlayMoneySE(true);
            }
            // Records the pre-use price together with the grant result from the exchange.
            UniqueObjectRunTelemetry.TryRecordResolution(
                UniqueObjectRunTelemetry.TryCapture(() => UniqueObjectTelemetrySnapshotFactory
                    .CreateTelephoneResolution(Property, consumedCost, rewardGrantResult)));
            return true;
        }

        private static void ShowFailure(EconomyFailure failure)
        {
            // Only InventoryFull has its own message; every other failure, including Unavailable,
            // is shown as lacking cost.
            MessageSpawner.Instance?.SpawnFailed(
                failure == EconomyFailure.InventoryFull
                    ? "InventoryFull"
                    : "LackExecuteCost").Forget();
        }

        public void CancelUse()
        {
            // Nothing to roll back unless a use is pending, so repeated calls are harmless.
            if (!_isUseInProgress)
            {
                return;
            }

            _isUseInProgress = false;
            if (_spineController)
            {
                _spineController.CancelExecutionSequence();
            }
            Sounds.UISoundPlayer.Instance?.StopTelephoneSE();
        }

        public override void OnPivotDestruction()
        {
            // Cancel first so the animation and sound stop before the cost manager is disposed and
            // the base teardown runs.
            CancelUse();
            _costManager.Dispose();
            base.OnPivotDestruction();
        }
    }
}
