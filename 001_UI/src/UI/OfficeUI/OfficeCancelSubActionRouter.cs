/*
 * Routes the cancel sub-action in the office scene to whichever UI panel is currently open. Panels
 * call SetActive to register or unregister. Each registration becomes a cancel handler on the
 * panel's UIInputView through the scene UIInputCoordinator, gated by the guard and by the panel
 * still being active. A static Current points at the router for the latest scene, and
 * CreateForScene clears the previous one. TryHandleCancelSubAction and CaptureCancelSubAction
 * dispatch a synthetic shortcut request through the coordinator's router. The capture is taken
 * when the action is created, and it does nothing if conditions have changed by the time it runs.
 */
using System;
using System.Collections.Generic;
using Input;
using UI.Interaction;
using UnityEngine;

namespace UI.OfficeUI
{
    public sealed class OfficeCancelSubActionRouter : ICancelSubActionHandler
    {
        public static OfficeCancelSubActionRouter Current
        {
            get; private set;
        }

        private readonly Dictionary<IOfficeCancelSubActionTarget, IDisposable>
            _registrations = new();
        private readonly IOfficeCancelSubActionGuard _guard;

        public bool CanHandle => _guard.CanHandleCancelSubAction;
        /// <summary>
        /// This is true when the guard refuses cancel, so callers treat the input as owned here
        /// even though nothing will run.
        /// </summary>
        public bool HasInputTarget => !CanHandle || HasCancelableTarget;

        public OfficeCancelSubActionRouter(IOfficeCancelSubActionGuard guard)
        {
            _guard = guard ?? throw new ArgumentNullException(nameof(guard));
        }

        public static OfficeCancelSubActionRouter CreateForScene(
            IOfficeCancelSubActionGuard guard)
        {
            Current?.Clear();
            var router = new OfficeCancelSubActionRouter(guard);
            Current = router;
            return router;
        }

        public bool HasCancelableTarget
        {
            get
            {
                // The loop iterates over a copy because stale entries are disposed and removed
                // from the dictionary while it runs. It stops at the first live target, so entries
                // after that one are not pruned on this call.
                foreach (var target in new List<IOfficeCancelSubActionTarget>(
                             _registrations.Keys))
                {
                    if (target is MonoBehaviour behaviour && behaviour &&
                        behaviour.isActiveAndEnabled)
                    {
                        return true;
                    }
                    _registrations[target].Dispose();
                    _registrations.Remove(target);
                }

                return false;
            }
        }

        public void SetActive(IOfficeCancelSubActionTarget target, bool enabled)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            // Any existing registration is disposed first, so calling with true twice replaces the
            // handler instead of stacking a second one.
            if (_registrations.TryGetValue(target, out var previous))
                previous.Dispose();
            _registrations.Remove(target);
            if (!enabled) return;
            if (target is not MonoBehaviour owner || !owner)
                throw new InvalidOperationException(
                    "Office Cancel requires an authored UI owner.");
            var coordinator = UIInputCoordinator.Current;
            if (!coordinator)
                throw new InvalidOperationException(
                    "Office Cancel requires the scene coordinator.");
            UIInputView ownerView =
                coordinator.GetOwnerView(owner.transform);
            _registrations.Add(target,
                ownerView.RegisterCancel(
                    target.HandleCancelSubAction,
                    () => owner && owner.isActiveAndEnabled,
                    _ => CanHandle));
        }

        public Action CaptureCancelSubAction()
        {
            var coordinator = UIInputCoordinator.Current;
            if (!coordinator)
                throw new InvalidOperationException(
                    "Office Cancel requires the scene coordinator.");
            var router = coordinator.Router;
            var capture = router.Capture(GameActions.CancelSubAction);
            // This snapshot is taken at capture time, and the returned action rechecks the same
            // conditions when it runs. A capture made while input was suppressed never fires, even
            // after suppression ends.
            var allowed = CanHandle &&
                !KeyConfigInputCapturePolicy.IsInputSuppressed;
            return () =>
            {
                if (!allowed || !CanHandle ||
                    KeyConfigInputCapturePolicy.IsInputSuppressed ||
                    UIInputCoordinator.Current != coordinator)
                {
                    return;
                }
                var request = new UIOperationRequest(
                    GameActions.CancelSubAction,
                    null,
                    UIOperationPhase.Performed,
                    default,
                    UIOperationKind.Shortcut,
                    default,
                    default(UIPointerSample));
                router.Dispatch(capture, in request);
            };
        }

        public bool TryHandleCancelSubAction()
        {
            // A blocked or suppressed cancel reports true, meaning handled, so the input is
            // consumed without reaching other handlers.
            if (!CanHandle || KeyConfigInputCapturePolicy.IsInputSuppressed)
                return true;
            if (!HasCancelableTarget) return false;
            CaptureCancelSubAction().Invoke();
            return true;
        }

        public void Clear()
        {
            foreach (var registration in _registrations.Values)
                registration.Dispose();
            _registrations.Clear();
            // Current is reset only when it still points at this router, so clearing an old router
            // never unsets a newer scene's router.
            if (ReferenceEquals(Current, this)) Current = null;
        }
    }
}
