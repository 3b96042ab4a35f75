/*
 * Builds and owns the trade window during gameplay. Initialize resolves the controller, creates
 * one TradeRewardExecutionService, passes it to both the controller and a new TradeWindow, then
 * closes the controller. OpenTrade forwards to that window only after the gameplay open policy and
 * initialization checks pass. Re-initializing disposes the previous window, and destroying the
 * component disposes the current one.
 */
using Input.PlayerAction;
using Map;
using Map.MapObjects.PureClass.UniqueObjects;
using Pact;
using System;
using UnityEngine;

namespace UI.Trade
{
    /// <summary>
    /// TradeUI の Gameplay 参加境界だけを担当する。
    /// 表示、署名消費、報酬確定、Execution 失敗の Cancel/Close 判断は TradeWindow に置く。
    /// </summary>
    public sealed class TradeUIManager : MonoBehaviour
    {
        [SerializeField] private TradeUIController _controller;

        private TradeWindow _window;
        private bool _isInitialized;

        private void Awake()
        {
            // Falls back to a controller on the same GameObject when none is assigned.
            if (!_controller)
            {
                TryGetComponent(out _controller);
            }
        }

        /// <summary>
        /// 初期化入口で受け取った参照を Window へ渡す。
        /// 入力所有権などの生成と Close 遷移は Window 側へ集約する。
        /// </summary>
        public void Initialize(
            LandPurchaseInputManager landPurchaseInputManager,
            PactManager pactManager,
            GridManager gridManager)
        {
            if (!_controller)
            {
                TryGetComponent(out _controller);
            }

            if (!_controller)
            {
                Debug.LogWarning("[TradeUIManager] TradeUIController is not found.");
                return;
            }

            // The old window is disposed before it is replaced, so repeated initialization keeps
            // only one live window.
            _window?.Dispose();
            var rewardExecutionService = new TradeRewardExecutionService(
                TradeObjectMaster.GetRepository(),
                pactManager,
                gridManager);
            // The same service instance is shared by the controller's preview and the window's
            // execution.
            _controller.Initialize(rewardExecutionService);
            _window = new TradeWindow(_controller, landPurchaseInputManager, rewardExecutionService);
            // Starts with the controller hidden.
            _controller.Close();
            _isInitialized = true;
        }

        /// <summary>
        /// Trade 操作 Action から呼ぶ Window Open の Application 導線。
        /// 必要なキャッシュ値、署名消費、入力所有権は Window へ渡す。
        /// </summary>
        public void OpenTrade(TradeObject tradeObject)
        {
            // Window・入力所有権・署名処理の生成/disposeを始める前に条件を参照する。
            // 拒否した開始試行では要求によって保持された他の所有権も解除しない。
            if (!InGameWindowOpenPolicy.CanOpenGameplayWindow())
                return;
            // Opening is ignored with a warning until Initialize has succeeded.
            if (!_isInitialized || _window == null)
            {
                Debug.LogWarning("[TradeUIManager] TradeUIManager is not initialized.");
                return;
            }

            _window.OpenTrade(tradeObject);
        }

        private void OnDestroy()
        {
            _window?.Dispose();
            _window = null;
        }

        /// <summary>
        /// Window が開いているか、Controller が表示中の間は true。
        /// </summary>
        public bool IsVisible => (_window?.IsOpen ?? false) || (_controller && _controller.IsVisible);
    }
}
