/*
 * Wraps one InputActionMap and decides, for each action, whether the InputSystem enables it. The
 * decision combines a map-wide enable request, map-wide operation blocks, per-action explicit
 * requests, per-action blocks and presentation holds. Subclasses register actions through
 * AddAction, which also records command actions and republishes their started events on
 * CommandStarted. Every public or protected change ends in ApplyActionAvailability, so each
 * action's state is recomputed from these values rather than toggled directly. Blocks and holds
 * are counted handles, and each returned IDisposable decrements its counts once even if it is
 * disposed again.
 */
using R3;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace Input
{
    public abstract class InputActionMapBase
    {
        private readonly InputActionMap _inputActionMap;
        /// <summary>
        /// This is the requested state; _isEffectivelyEnabled stays false while any operation block
        /// is held, even when this is true.
        /// </summary>
        private bool _isRequestedEnabled = false;
        private bool _isEffectivelyEnabled = false;
        /// <summary>
        /// While this is nonzero, every action in the map is disabled, including actions under a
        /// presentation hold.
        /// </summary>
        private int _operationBlockCount = 0;
        /// <summary>
        /// Holds only actions added with the Command role; these are the ones that feed
        /// CommandStarted.
        /// </summary>
        private readonly HashSet<InputAction> _commandActions = new();
        private readonly Dictionary<InputAction, ActionAvailability> _actionAvailability = new();
        private readonly Subject<InputAction> _commandStarted = new();

        /// <summary>このマップ内のCommand行動が開始した時だけ通知する。</summary>
        public Observable<InputAction> CommandStarted => _commandStarted;

        protected enum InputActionRole
        {
            Command,
            DeviceActivity,
            Modifier,
            ContinuousControl,
            Presentation,
            Debug
        }

        /// <summary>
        /// ExplicitRequestedEnabled null means the action follows the map-level request. BlockCount
        /// and PresentationRequestCount are reference counts kept by the Acquire methods.
        /// </summary>
        private sealed class ActionAvailability
        {
            public bool? ExplicitRequestedEnabled;
            public int BlockCount;
            public int PresentationRequestCount;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="mapName">マップ名</param>
        protected InputActionMapBase(string mapName)
        {
            _inputActionMap = new InputActionMap(mapName);
        }

        /// <summary>
        /// 行動を追加します。
        /// </summary>
        /// <param name="name">行動名</param>
        /// <param name="type">行動型</param>
        /// <returns>行動</returns>
        protected InputAction AddAction(string name, InputActionType type, InputActionRole role = InputActionRole.Command)
        {
            var action = _inputActionMap.AddAction(name, type);
            _actionAvailability.Add(action, new ActionAvailability());
            if (role == InputActionRole.Command)
            {
                _commandActions.Add(action);
                // Only Command-role actions subscribe here, so actions with other roles never
                // appear on CommandStarted.
                action.started += OnCommandStarted;
            }
            return action;
        }

        private void OnCommandStarted(InputAction.CallbackContext context)
        {
            _commandStarted.OnNext(context.action);
        }

        protected bool IsCommandAction(InputAction action) => _commandActions.Contains(action);

        /// <summary>
        /// 行動マップを取得します。
        /// </summary>
        /// <returns>行動マップ</returns>
        protected InputActionMap GetActionMap()
        {
            return _inputActionMap;
        }

        /// <summary>
        /// 指定した行動マップを有効化します。
        /// </summary>
        public void Enable()
        {
            _isRequestedEnabled = true;
            // Map-level Enable and Disable clear per-action overrides, so they win over earlier
            // SetActionRequestedEnabled calls; blocks and presentation holds are kept.
            ClearExplicitActionRequests();
            ApplyAvailability();
        }

        /// <summary>
        /// 指定した行動マップを無効化します。
        /// </summary>
        public void Disable()
        {
            _isRequestedEnabled = false;
            ClearExplicitActionRequests();
            ApplyAvailability();
        }

        /// <summary>
        /// 行動マップの有効状態を取得します。
        /// </summary>
        public bool IsEnable() => _isEffectivelyEnabled;

        /// <summary>
        /// このマップの全行動を一時的に無効化する。返されたDisposableを破棄すると解除され、可用性が再計算される。
        /// </summary>
        public IDisposable AcquireOperationBlock()
        {
            _operationBlockCount++;
            ApplyAvailability();
            var disposed = false;
            return Disposable.Create(() =>
            {
                if (disposed) return;
                disposed = true;
                // Math.Max stops the counter from going below zero.
                _operationBlockCount = Math.Max(0, _operationBlockCount - 1);
                ApplyAvailability();
            });
        }

        /// <summary>
        /// 行動単位の明示的な有効要求を記録し、可用性を再計算する。
        /// </summary>
        protected void SetActionRequestedEnabled(InputAction action, bool isEnabled)
        {
            if (!_actionAvailability.TryGetValue(action, out var availability))
            {
                throw new ArgumentException("The action does not belong to this map.", nameof(action));
            }

            availability.ExplicitRequestedEnabled = isEnabled;
            ApplyActionAvailability(action, availability);
        }

        protected IDisposable AcquireActionBlock(params InputAction[] actions)
        {
            // Nulls and duplicates are removed, so one handle adds at most one block to each
            // action.
            var targets = actions.Where(action => action != null).Distinct().ToArray();
            foreach (var action in targets)
            {
                if (!_actionAvailability.TryGetValue(action, out var availability))
                {
                    throw new ArgumentException("The action does not belong to this map.", nameof(actions));
                }

                availability.BlockCount++;
                ApplyActionAvailability(action, availability);
            }

            var disposed = false;
            return Disposable.Create(() =>
            {
                if (disposed) return;
                disposed = true;
                foreach (var action in targets)
                {
                    if (_actionAvailability.TryGetValue(action, out var availability))
                    {
                        availability.BlockCount = Math.Max(0, availability.BlockCount - 1);
                        ApplyActionAvailability(action, availability);
                    }
                }
            });
        }

        /// <summary>
        /// 表示保持の原子単位。所有者がDisposeするまで、要求者が離しても行動を閉じない。
        /// </summary>
        protected IDisposable AcquirePresentationRequest(IEnumerable<InputAction> actions)
        {
            // Duplicates are collapsed, so one handle adds at most one hold to each action.
            var targets = actions.Distinct().ToArray();
            foreach (var action in targets)
            {
                if (!_actionAvailability.TryGetValue(action, out var availability))
                {
                    throw new ArgumentException("Presentation source belongs to another map.", nameof(actions));
                }

                availability.PresentationRequestCount++;
                ApplyActionAvailability(action, availability);
            }
            var disposed = false;
            return Disposable.Create(() =>
            {
                if (disposed) return;
                disposed = true;
                foreach (var action in targets)
                {
                    // The indexer is used because this class never removes actions from the
                    // dictionary after AddAction.
                    var availability = _actionAvailability[action];
                    availability.PresentationRequestCount = Math.Max(0, availability.PresentationRequestCount - 1);
                    ApplyActionAvailability(action, availability);
                }
            });
        }

        private void ClearExplicitActionRequests()
        {
            foreach (var availability in _actionAvailability.Values)
            {
                availability.ExplicitRequestedEnabled = null;
            }
        }

        private void ApplyAvailability()
        {
            foreach (var entry in _actionAvailability)
            {
                ApplyActionAvailability(entry.Key, entry.Value);
            }
            // The reported state reflects only the map request and operation blocks, not
            // per-action blocks or holds.
            _isEffectivelyEnabled = _isRequestedEnabled && _operationBlockCount == 0;
        }

        private void ApplyActionAvailability(InputAction action, ActionAvailability availability)
        {
            // Precedence runs presentation hold, then explicit per-action request, then map
            // request. Example: with the map disabled, an explicit false and one presentation
            // hold, requested is true. The action is then enabled only if neither an operation
            // block nor an action block is held.
            var requested = availability.PresentationRequestCount > 0
                ? true
                : availability.ExplicitRequestedEnabled ?? _isRequestedEnabled;
            if (_operationBlockCount == 0 && availability.BlockCount == 0 && requested)
            {
                action.Enable();
            }
            else
            {
                action.Disable();
            }
        }
    }
}
