/*
 * Draws each conveyor flow edge from the transport manager as a two-point line, but enables the
 * lines only while the show-flow input is held; holding it also stops temporary hints. A route
 * change requests a rebuild that waits for PreLateUpdate and copies the edge list. The rebuild
 * then tops up a pool of Addressables line instances, returns the previous lines to the pool and
 * assigns one pooled line per edge. A rebuild version discards the results of superseded rebuilds
 * or rebuilds that finish after destruction, and pooled instances are released on destroy.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Input;
using Map.FieldItem;
using UnityEngine;
using UnityEngine.InputSystem;
using AddressableSystems;

namespace Map.Effect
{
    /// <summary>
    /// 按住显示流向键时，用线段表达当前输送网络产出的可达流向。
    /// </summary>
    public class ConveyorFlowOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Addressables key of the line prefab; an instance without a LineRenderer is released
        /// instead of pooled.
        /// </summary>
        private const string Address = "Assets/Prefab/Effect/Line/TransportLine.prefab";
        /// <summary>
        /// Lines are raised 0.04 above each endpoint's world position.
        /// </summary>
        private const float YOffset = 0.04f;

        /// <summary>
        /// Inactive, disabled instances ready for reuse; lines in use sit in the two lists below,
        /// which are filled together in the same order.
        /// </summary>
        private readonly Stack<GameObject> _pooledLineObjects = new();
        private readonly List<GameObject> _activeLineObjects = new();
        private readonly List<LineRenderer> _activeLineRenderers = new();
        private ConveyorTransportManager _transportManager;
        private Transform _root;
        private InputAction _showAction;
        /// <summary>
        /// The last applied visibility; new lines copy it, so a rebuild while the key is held shows
        /// its lines at once.
        /// </summary>
        private bool _isVisible;
        private bool _isDestroyed;
        private bool _isRebuildScheduled;
        private int _rebuildVersion;

        /// <summary>
        /// 由 ConveyorTransportManager 创建时调用。
        /// </summary>
        public void Initialize(ConveyorTransportManager transportManager)
        {
            _transportManager = transportManager;
            _showAction = PlayerAction.PlayerActionMap.Instance.GetShowConveyorFlowAction();
            // All line instances are created under this root, which is parented to this object
            // keeping its local transform.
            _root = new GameObject("ConveyorFlowOverlayRoot").transform;
            _root.SetParent(transform, false);

            if (_transportManager != null)
            {
                _transportManager.RoutesChanged += OnRoutesChanged;
            }

            // The first rebuild runs even without a manager, in which case it draws nothing.
            RequestRebuild();
        }

        /// <summary>
        /// 更新显示热键状态。
        /// </summary>
        private void Update()
        {
            bool isVisible = PlayerAction.PlayerMapInteractionInputRouter.Instance
                .GetHeldValue(GameActions.ShowConveyorFlowAction) > 0f;
            if (isVisible)
            {
                // Holding the key stops temporary hints every frame it is held.
                _transportManager?.StopTemporaryFlowHint();
            }

            // Called every frame, but renderers are touched only when the state flips.
            SetVisible(isVisible);
        }

        private void OnRoutesChanged()
        {
            RequestRebuild();
        }

        private void RequestRebuild()
        {
            // Repeated route changes before the yield collapse into one rebuild.
            if (_isDestroyed || _isRebuildScheduled)
            {
                return;
            }

            _isRebuildScheduled = true;
            RebuildAfterDelayAsync().Forget();
        }

        // 连接建立往往先发出连接事件，再统一刷新路线；延后到下一帧能避开半完成状态。
        private async UniTaskVoid RebuildAfterDelayAsync()
        {
            await UniTask.Yield(PlayerLoopTiming.PreLateUpdate);
            if (_isDestroyed)
            {
                return;
            }

            _isRebuildScheduled = false;
            // Each rebuild takes a new version, so an older rebuild still awaiting instantiation
            // drops its work when it resumes.
            int version = ++_rebuildVersion;
            RebuildAsync(version).Forget();
        }

        // 先复制当前边集，再按边数补足可见线段池，不销毁旧实例；每次重建都把本次使用的对象重新归还进栈。
        private async UniTaskVoid RebuildAsync(int version)
        {
            IReadOnlyList<ConveyorFlowEdge> sourceEdges = _transportManager?.GetFlowEdges();
            // Copying fixes the edge set at this moment even if the manager's list changes during
            // the await below.
            IReadOnlyList<ConveyorFlowEdge> edges = sourceEdges != null
                ? new List<ConveyorFlowEdge>(sourceEdges)
                : System.Array.Empty<ConveyorFlowEdge>();
            await EnsureLineCountAsync(edges.Count, version);
            // A superseded rebuild leaves the current lines untouched.
            if (_isDestroyed || version != _rebuildVersion)
            {
                return;
            }

            ReturnActiveLinesToPool();

            for (int i = 0; i < edges.Count; i++)
            {
                GameObject lineObject = RentPreparedLineObject();
                // With fewer instances than edges, for example after a load failure, the remaining
                // edges go undrawn.
                if (!lineObject)
                {
                    break;
                }

                // An instance without a renderer is skipped; it is neither drawn nor tracked.
                if (!lineObject.TryGetComponent(out LineRenderer line))
                {
                    continue;
                }

                ApplyLine(line, edges[i]);
                line.enabled = _isVisible;
                lineObject.SetActive(true);

                _activeLineObjects.Add(lineObject);
                _activeLineRenderers.Add(line);
            }
        }

        // Instantiate 时先挂在根节点，准备完成后再停用归池，避免把半成品线段暴露给显示循环。
        private async UniTask EnsureLineCountAsync(int requiredCount, int version)
        {
            // Active lines count too because they go back to the pool before reuse; with 3 active
            // lines, 1 pooled line and 6 edges, 2 new instances load.
            int availableCount = _activeLineObjects.Count + _pooledLineObjects.Count;
            while (availableCount < requiredCount)
            {
                GameObject instance;
                try
                {
                    instance = await AddressablesLoader.InstantiateAsync(Address, _root);
                }
                catch (System.Exception exception)
                {
                    Debug.LogException(exception);
                    // A load failure stops the top-up, and the rebuild draws as many edges as it
                    // has instances.
                    break;
                }

                if (_isDestroyed || version != _rebuildVersion)
                {
                    // A superseded or destroyed rebuild releases what it just loaded, and the
                    // newer rebuild does its own loading.
                    AddressablesLoader.ReleaseInstance(instance);
                    return;
                }

                instance.name = "ConveyorFlowLine";
                if (!instance.TryGetComponent(out LineRenderer line))
                {
                    AddressablesLoader.ReleaseInstance(instance);
                    // The instance is released and the loop tries again without counting it.
                    continue;
                }

                line.positionCount = 0;
                line.enabled = false;
                instance.SetActive(false);
                _pooledLineObjects.Push(instance);
                availableCount++;
            }
        }

        private GameObject RentPreparedLineObject()
        {
            // Instances destroyed elsewhere are popped and skipped.
            while (_pooledLineObjects.Count > 0)
            {
                GameObject instance = _pooledLineObjects.Pop();
                if (instance)
                {
                    return instance;
                }
            }

            return null;
        }

        private void ReturnActiveLinesToPool()
        {
            for (int i = 0; i < _activeLineObjects.Count; i++)
            {
                GameObject instance = _activeLineObjects[i];
                if (!instance)
                {
                    continue;
                }

                if (instance.TryGetComponent(out LineRenderer line))
                {
                    line.positionCount = 0;
                    line.enabled = false;
                }

                instance.SetActive(false);
                _pooledLineObjects.Push(instance);
            }

            _activeLineObjects.Clear();
            _activeLineRenderers.Clear();
        }

        private void SetVisible(bool isVisible)
        {
            if (_isVisible == isVisible)
            {
                return;
            }

            _isVisible = isVisible;
            for (int i = 0; i < _activeLineRenderers.Count; i++)
            {
                LineRenderer line = _activeLineRenderers[i];
                if (line)
                {
                    line.enabled = isVisible;
                }
            }
        }

        private static void ApplyLine(LineRenderer line, ConveyorFlowEdge edge)
        {
            line.positionCount = 2;
            line.SetPosition(0, GetLinePosition(edge.From.WorldPosition));
            line.SetPosition(1, GetLinePosition(edge.To.WorldPosition));
        }

        private static Vector3 GetLinePosition(Vector3 center)
        {
            return new Vector3(center.x, center.y + YOffset, center.z);
        }

        private void OnDestroy()
        {
            _isDestroyed = true;
            // Bumping the version makes any in-flight rebuild release the instances it loads after
            // this point.
            _rebuildVersion++;

            if (_transportManager != null)
            {
                _transportManager.RoutesChanged -= OnRoutesChanged;
            }

            // Active lines move to the pool first, so the loop below releases every instance.
            ReturnActiveLinesToPool();
            while (_pooledLineObjects.Count > 0)
            {
                GameObject instance = _pooledLineObjects.Pop();
                if (instance)
                {
                    AddressablesLoader.ReleaseInstance(instance);
                }
            }
        }
    }
}
