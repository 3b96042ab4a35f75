/*
 * Runs a fixed row of five order slots: it loads order master data, fills each slot through
 * OrderPicker, keeps the summary UI cells in step, and passes completion to OrderCompleter and
 * then OnOrderCompleteExecutor. Every public entry point first asks OrderRunLifecycle whether
 * orders may run. So PrepareForSceneStart must come before Initialize, and Initialize before
 * CreateOrdersFromMasterAsync, or the manager stays hidden and idle. After loading, each
 * OrderTimer reset rebuilds all slots one by one. Disabling, game end and the result screen move
 * the lifecycle out of Active, so later calls return early, including ones resumed after an await.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using BaseSystem;
using Buff;
using GameState;
using Input;
using Items.Orders.OrderManagerHelpers;
using Items.Orders.OrderMasterData;
using R3;
using Tax;
using UI.OrderUI;
using Unity.VisualScripting;
using UnityEngine;
using Utility.SaveData;
using Object = UnityEngine.Object;

namespace Items.Orders
{
    [RequireComponent(typeof(OrderTimer))]
    public class OrderManager: MonoBehaviour, IOrderGameEndHandler
    {
        /// <summary>
        /// Slot count for the slot array, the UI cell count and every refresh loop; valid slot
        /// indexes are 0 to 4.
        /// </summary>
        internal const int OrderSlots = 5;
        private readonly OrderCompleter _orderCompleter = new();
        private readonly OrderRunLifecycle _runLifecycle = new();
        private OrdererSelector _ordererSelector;
        private OrderLevelManager _orderLevelManager;
        private OrderDict _orderDict;
        private NewOrderRoller _newOrderRoller;
        
        
        /// <summary>
        /// Null until CreateOrdersFromMasterAsync builds it and again after DisableOrders; Update,
        /// TryCompleteOrder and GetCurrentOrder treat null as having no orders.
        /// </summary>
        private OrderSlot[] _orderSlots;
        
        private OrderPickType _orderPickType;
        private TutorialOrderRewardLayout _tutorialOrderRewardLayout;
        
        public const string NoOrderName = "NoOrder";

        public Observable<IOrder> OnCompleteOrder => _orderCompleter.OnCompleteOrder;
        public List<Patron> AllPatrons => _ordererSelector.OrdererList;
        public OnOrderCompleteExecutor OnOrderCompleteExecutor { get; private set; }
        [SerializeField] OrderSummaryUIManager _orderSummaryUIManager;
        [SerializeField] Tutorial.InGameTutorial.InGameTutorialManager _inGameTutorialManager;
        public OrderTimer OrderTimer { get; private set; }

        public void PrepareForSceneStart()
        {
            _runLifecycle.PrepareForSceneStart();
            _orderSummaryUIManager.ShowForSceneStart();
        }

        /// <summary>
        /// The level manager, orderer selector and executor are created on every call, but the
        /// tutorial reward layout only in tutorial mode, since PickOnTutorial throws without it.
        /// </summary>
        public void Initialize(GameMode gameMode, OrderPickType orderPickType = OrderPickType.NormalGame)
        {
            _orderPickType = orderPickType;
            if (_orderPickType == OrderPickType.Tutorial)
            {
                _tutorialOrderRewardLayout = new TutorialOrderRewardLayout();
            }
            
            _orderLevelManager = new OrderLevelManager();
            _ordererSelector = new OrdererSelector(gameMode);
            
            OrderTimer = GetComponent<OrderTimer>();
            OnOrderCompleteExecutor = new OnOrderCompleteExecutor();

            // Activation succeeds only from Preparing, so a call after DisableOrders, game end or
            // the result screen leaves the UI hidden and the timer off.
            if (!_runLifecycle.TryActivate())
            {
                _orderSummaryUIManager.Hide();
                OrderTimer.DisableTimer();
                return;
            }

            _orderSummaryUIManager.Initialize(OrderSlots);
            // AwaitOperation.Drop ignores a timer reset that arrives while a refresh is still
            // running, so refreshes never overlap; AddTo ties the subscription to this component's
            // lifetime.
            OrderTimer.OnResetAsObservable
                .SubscribeAwait(async (_, ct) => { await RefreshAllOrders(ct); }, AwaitOperation.Drop, cancelOnCompleted: false)
                .AddTo(this);
        }

        public void DisableOrders()
        {
            _runLifecycle.DisableOrders();
            _orderSlots = null;
            _orderSummaryUIManager.Hide();
            // DisableOrders may run before Initialize has set OrderTimer, so the component is
            // fetched here when missing.
            OrderTimer ??= GetComponent<OrderTimer>();
            OrderTimer.DisableTimer();
        }

        public void StopAcceptingOrdersForGameEnd()
        {
            _runLifecycle.StopForGameEnd();
        }

        public void HideOrderUIForResult()
        {
            _runLifecycle.EnterResult();
            _orderSummaryUIManager.Hide();
        }

        public async UniTask SwitchPickTypeAndRefreshOrders(OrderPickType newPickType)
        {
            if (!_runLifecycle.CanRunOrders) return;

            _orderPickType = newPickType;
            // A manager initialized for a normal game has no tutorial layout yet, so it is created
            // on switching to tutorial picking.
            if (_orderPickType == OrderPickType.Tutorial && _tutorialOrderRewardLayout == null)
            {
                _tutorialOrderRewardLayout = new TutorialOrderRewardLayout();
            }

            await RefreshAllOrders(this.GetCancellationTokenOnDestroy());
        }

        public async UniTask CreateOrdersFromMasterAsync(
            CancellationToken ct,
            BuffManager buffManager,
            Func<(string stageId, int clearedCount)> getCurrentProgress)
        {
            ct.ThrowIfCancellationRequested();
            if (!_runLifecycle.CanRunOrders) return;

#pragma warning disable CS0618
            var orders = await AddressableSystems.OrderCsvLoader.Load("OrderMaster");
#pragma warning restore CS0618
            
            ct.ThrowIfCancellationRequested();
            // The load was awaited, so the component may have been destroyed or the lifecycle may
            // have left Active meanwhile; in either case nothing is built.
            if (!this || !_runLifecycle.CanRunOrders) return;

            // The batch stays open until the method returns, so it covers the discovery records
            // made by each SetInitialOrder call.
            using var discoveryBatch = EncyclopediaDiscoveryService.BeginBatch();
            _orderDict = new OrderDict(buffManager.GetBuffTagsRecorder(), orders);
            var ordererList = _ordererSelector.OrdererList;
            _newOrderRoller = new NewOrderRoller(ordererList, _orderDict);

            _orderSlots = new OrderSlot[OrderSlots];
            for (var i = 0; i < OrderSlots; i++)
            {
                var orderSlot = new OrderSlot(_newOrderRoller, _orderLevelManager, ordererList, getCurrentProgress);
                _orderSlots[i] = orderSlot;
                // Slots are filled in order, so while slot i is picked the later array entries are
                // still null; RecordCurrentOrders skips them.
                SetInitialOrder(i);
            }
        }

        /// <summary>
        /// Polls each slot's current order once per frame, but only while orders run and the slots
        /// exist.
        /// </summary>
        void Update()
        {
            if (!_runLifecycle.CanRunOrders || _orderSlots == null)
            {
                return;
            }

            foreach (var slot in _orderSlots)
            {
                slot.CurrentOrder?.UpdateStatus();
            }
        }

        /// <summary>
        /// Returns false when orders are not running, world input is blocked, no slots exist, or
        /// OrderCompleter rejects the order; index must be 0 to 4. On success, OnCompleteOrder
        /// subscribers hear first, then the executor runs, then the stamp animation is awaited.
        /// </summary>
        public async UniTask<bool> TryCompleteOrder(int index)
        {
            if (!_runLifecycle.CanRunOrders || PlayerAction.GameplayWorldInputPolicy.IsBlocked || _orderSlots == null)
            {
                return false;
            }

            var orderWillBeCompleted = _orderSlots[index].CurrentOrder;
            if (!_orderCompleter.CompleteOrder(orderWillBeCompleted))
            {
                return false;
            }

            OnOrderCompleteExecutor.Execute(orderWillBeCompleted);

            var ct = this.GetCancellationTokenOnDestroy();
            await _orderSummaryUIManager.StampCell(index, ct);
            return true;
        }

        public IOrder GetCurrentOrder(int index)
        {
            // Returns null both before the slots are built and when the slot holds no order.
            return _orderSlots?[index] == null ? null : _orderSlots[index]?.CurrentOrder;
        }

        private async UniTask RefreshAllOrders(CancellationToken token)
        {
            if (!_runLifecycle.CanRunOrders)
            {
                return;
            }

            // Each slot awaits its cell removal before the next slot starts; a cancelled token
            // throws and leaves the remaining slots untouched.
            for (var i = 0; i < OrderSlots; i++)
            {
                await SetNewOrderWithCellRefresh(i, token, OrderSummaryUIManager.DestroyReason.Delete);
            }
        }

        private async UniTask DeleteOrder(int index, CancellationToken token, OrderSummaryUIManager.DestroyReason reason)
        {
            token.ThrowIfCancellationRequested();
            await _orderSummaryUIManager.DestroyCell(index, token, reason);
        }

        private async UniTask SetNewOrderWithCellRefresh(int index, CancellationToken token,
            OrderSummaryUIManager.DestroyReason reason)
        {
            token.ThrowIfCancellationRequested();
            await _orderSummaryUIManager.DestroyCell(index, token, reason);
            token.ThrowIfCancellationRequested();
            // Checked again after the awaited removal, because the component may be destroyed, the
            // run stopped or the slots cleared while the removal played.
            if (!this || !_runLifecycle.CanRunOrders || _orderSlots == null)
            {
                return;
            }

            SetNewOrderInternal(index);
            _orderSummaryUIManager.CreateCell(index);
            RecordCurrentOrders();
        }

        /// <summary>
        /// Used during the first build: it picks an order, creates the cell and records discovery,
        /// with no removal to await.
        /// </summary>
        private void SetInitialOrder(int index)
        {
            SetNewOrderInternal(index);
            _orderSummaryUIManager.CreateCell(index);
            RecordCurrentOrders();
        }

        /// <summary>
        /// Reports the demand and reward of every filled slot to the encyclopedia in one batch;
        /// empty or not yet created slots are skipped.
        /// </summary>
        private void RecordCurrentOrders()
        {
            using var discoveryBatch = EncyclopediaDiscoveryService.BeginBatch();
            foreach (var order in _orderSlots)
            {
                var currentOrder = order?.CurrentOrder;
                if (currentOrder == null) continue;
                EncyclopediaDiscoveryService.Demand(currentOrder.Demand);
                EncyclopediaDiscoveryService.Reward(currentOrder.Reward);
            }
        }

        private IOrder SetNewOrderInternal(int index)
        {
            var pickerArgs = new OrderPickerArgs(
                _ordererSelector,
                index,
                _orderSlots,
                _tutorialOrderRewardLayout);

            // The picker asks the slot at index for its new order; any pick type other than
            // NormalGame or Tutorial throws.
            var newOrder = _orderPickType switch
            {
                OrderPickType.NormalGame => OrderPicker.PickOnNormalGame(pickerArgs),
                OrderPickType.Tutorial => OrderPicker.PickOnTutorial(pickerArgs),
                _ => throw new InvalidOperationException()
            };

            return newOrder;
        }
        
        
    }

    /// <summary>
    /// Tracks the phase of the order run; orders run only in Active, and only Preparing can become
    /// Active.
    /// </summary>
    internal sealed class OrderRunLifecycle
    {
        private enum State
        {
            Preparing,
            Active,
            Disabled,
            Finalizing,
            Result
        }

        /// <summary>
        /// Starts as Preparing, the enum's default value, so a fresh instance can activate even
        /// without PrepareForSceneStart.
        /// </summary>
        private State _state;

        internal bool CanRunOrders => _state == State.Active;

        internal void PrepareForSceneStart()
        {
            _state = State.Preparing;
        }

        /// <summary>
        /// Returns false without changing state unless in Preparing, so activation happens once per
        /// preparation.
        /// </summary>
        internal bool TryActivate()
        {
            if (_state != State.Preparing)
            {
                return false;
            }

            _state = State.Active;
            return true;
        }

        internal void DisableOrders()
        {
            _state = State.Disabled;
        }

        internal void StopForGameEnd()
        {
            _state = State.Finalizing;
        }

        internal void EnterResult()
        {
            _state = State.Result;
        }
    }
}
