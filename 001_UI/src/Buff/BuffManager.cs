/*
 * Owns the player's buff state and enforces the order in which it is built. Initialize creates the
 * BuffDict and the BuffTagsRecorder that wraps the dict and the view. CreateBuffInstance then adds
 * an OnIntervalExecutor component, fills the dict through the required BuffInstanceCreator and
 * adds the initial buffs, and StartTimer starts the timers. That order is required:
 * CreateBuffInstance throws before initialization, and StartTimer uses the executor that
 * CreateBuffInstance creates. DisposeRuntime tears down the executor, the dict and the recorder
 * when leaving the scene or on destroy.
 */
using Buff.BuffManagerHelpers;
using Cysharp.Threading.Tasks;
using System;
using UI.ViewWithCells;
using UnityEngine;
using Map.Ownership;
using Items.Orders;
using Buff.Relics;
using Map;
using Unity.VisualScripting;

namespace Buff
{
    [RequireComponent(typeof(BuffInstanceCreator))]
    public class BuffManager : MonoBehaviour, IInitializable
    {
        /// <summary>
        /// Set by CreatePlayerBuffManagerInstance. OnDestroy clears it only when it still points at
        /// the object being destroyed.
        /// </summary>
        public static BuffManager PlayerBuffManager { get; private set; }

        [SerializeField]
        private BuffView _buffView;

        private UpdateBuffCounter _updateBuffCounter;
        private BuffTagsRecorder _buffTagsRecorder;

        private bool _isInitialized = false;
        private BuffInstanceCreator _buffInstanceCreator;
        private BuffDict _buffDict;
        private OnIntervalExecutor _onIntervalExecutor = null;

        public UniTask CreateBuffInstance(GridManager gridManager, OrderManager orderManager)
        {
            if (!_isInitialized)
            {
                throw new System.Exception("BuffManager is not initialized.");
            }

            _buffInstanceCreator = GetComponent<BuffInstanceCreator>();
            _onIntervalExecutor = gameObject.AddComponent<OnIntervalExecutor>();

            // The returned UniTask is not awaited. CreateAllBuffInstance finishes synchronously,
            // so the dict is fully filled before AddInitialBuffs runs.
            _buffInstanceCreator.CreateAllBuffInstance(_buffDict, this.destroyCancellationToken,
                _buffTagsRecorder, gridManager, orderManager, _onIntervalExecutor);

            _buffTagsRecorder.AddInitialBuffs();

            return UniTask.CompletedTask;
        }
        public BuffTagsRecorder GetBuffTagsRecorder()
        {
            if (!_isInitialized) { throw new System.NullReferenceException($"{nameof(BuffManager)} not initialized"); }

            return _buffTagsRecorder;
        }

        public void CreatePlayerBuffManagerInstance()
        {
            // Uses Unity's null check. An older manager gets its runtime disposed and its
            // component destroyed before this one takes over.
            if (PlayerBuffManager && PlayerBuffManager != this)
            {
                PlayerBuffManager.DisposeRuntime();
                Destroy(PlayerBuffManager);
            }

            PlayerBuffManager = this;

            Initialize();
        }
        public void Initialize()
        {
            // A repeat call is ignored, so the dict and recorder are created only once per
            // component.
            if (_isInitialized)
            {
                return;
            }

            _updateBuffCounter = UpdateBuffCounter.instance;

            _buffDict = new BuffDict();
            _buffTagsRecorder = new BuffTagsRecorder(_buffDict, _buffView);

            _isInitialized = true;
        }

        private void OnDestroy()
        {
            DisposeRuntime();

            if (ReferenceEquals(PlayerBuffManager, this))
            {
                PlayerBuffManager = null;
            }
        }

        internal void PrepareForSceneExit()
        {
            DisposeRuntime();
        }

        private void DisposeRuntime()
        {
            // Unity's implicit bool is false once the component has been destroyed, so the
            // executor is never stopped twice.
            if (_onIntervalExecutor)
            {
                _onIntervalExecutor.StopRuntime();
                Destroy(_onIntervalExecutor);
                _onIntervalExecutor = null;
            }

            _buffDict?.DisposeRuntime();
            _buffTagsRecorder?.Dispose();
        }

        /// <summary>
        /// Only valid after CreateBuffInstance, because before that _onIntervalExecutor is null.
        /// </summary>
        public void StartTimer()
        {
            _onIntervalExecutor.StartTimer();
            _updateBuffCounter.StartTimer();
        }
    }
}
