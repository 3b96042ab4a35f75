/*
 * Keeps a registry of operation targets and fullscreen blockers and decides which target receives
 * an action. Capture collects presented, visible, unblocked candidates and SelectCapture picks the
 * one drawn in front of every competitor, or returns a rejected capture when no order can be
 * established. Each registration carries a generation that InvalidateCapturesUnder can bump, so
 * IsValid, checked by Dispatch, refuses captures whose generation, session, context or surface no
 * longer match. Blockers hide overlapping surfaces they are drawn over, and draw-order problems
 * are reported through Diagnostics.
 */
using GameActions = Input.GameActions;
using R3;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UI.Interaction
{
    /// <summary>登録された操作対象から、見え・登録世代・session・描画順をもとにActionの受け手を裁定する。描画順を比較できない場合は実行せず拒否する。</summary>
    public sealed class UIShortcutRouter : IDisposable
    {
        public UIShortcutRouter()
        {
            _order = new UIVisualOrderService();
            // _diagnostics is a field initializer, so it already exists when its OnNext is handed
            // to the viewport validation service.
            _viewportValidation = new UIViewportValidationService(_order, _diagnostics.OnNext);
        }

        public UIOperationCapture CaptureNavigation(IUIOperationTarget target)
        {
            // Iterates a copy of the registry. Navigation capture does not check IsCandidate and
            // leaves Action at its default.
            foreach (var registration in _targets.ToArray())
                if (ReferenceEquals(registration.Target, target) && target.IsPresented &&
                    target.Surface.IsVisibleForOperation && !IsBlocked(target.Surface))
                    return new UIOperationCapture(
                        target, registration.Generation, target.Session);
            return null;
        }

        public IReadOnlyList<UIOperationCapture> CaptureAll(GameActions action)
        {
            // Cancel actions are arbitrated down to one capture, which may itself be a rejected
            // one; other actions return every candidate unarbitrated, in registration order.
            if (action is GameActions.CancelAction or GameActions.CancelSubAction)
            {
                var cancelCandidate = Capture(action);
                return cancelCandidate == null ? Array.Empty<UIOperationCapture>() : new[] { cancelCandidate };
            }

            var candidates = new List<UIOperationCapture>();
            foreach (var registration in _targets.ToArray())
            {
                var target = registration.Target;
                // Destroyed Unity targets are skipped before their properties are read.
                if (target is UnityEngine.Object unityObject && !unityObject) continue;
                if (target.IsPresented && target.Surface.IsVisibleForOperation && target.IsCandidate(action) &&
                    !IsBlocked(target.Surface))
                    candidates.Add(new UIOperationCapture(target, registration.Generation, target.Session, false, action));
            }
            return candidates;
        }

        public UIOperationCapture Capture(GameActions action)
        {
            var candidates = new List<UIOperationCapture>();
            // Unlike CaptureAll, this iterates the live list and has no destroyed-object check.
            foreach (var registration in _targets)
            {
                var target = registration.Target;
                if (!target.IsPresented || !target.Surface.IsVisibleForOperation || !target.IsCandidate(action) ||
                    IsBlocked(target.Surface)) continue;
                candidates.Add(new UIOperationCapture(target, registration.Generation, target.Session, false, action));
            }
            // A dedicated close/cancel target owns every hardware cancel action it publishes. The menu
            // fallback is only eligible when no candidate claims the action; otherwise keyboard cancel
            // would mix a dedicated session-context close with a menu save/rollback over a shared target.
            if (candidates.Exists(capture =>
                    capture.Target is not UICancelTarget cancel || !cancel.IsMenuFallback))
                candidates.RemoveAll(capture =>
                    capture.Target is UICancelTarget cancel && cancel.IsMenuFallback);
            return SelectCapture(candidates);
        }

        public UIOperationCapture SelectCapture(IReadOnlyList<UIOperationCapture> candidates)
        {
            var filtered = new List<UIOperationCapture>();
            // A menu-fallback cancel target is dropped whenever any other target is present, even
            // one that is not a UICancelTarget, so callers passing their own list get the same
            // filtering as Capture.
            var hasDedicatedCancel = false;
            foreach (var candidate in candidates)
            {
                if (candidate?.Target != null &&
                    (candidate.Target is not UICancelTarget cancel || !cancel.IsMenuFallback))
                    hasDedicatedCancel = true;
            }
            foreach (var candidate in candidates)
            {
                if (hasDedicatedCancel && candidate?.Target is UICancelTarget cancel &&
                    cancel.IsMenuFallback) continue;
                filtered.Add(candidate);
            }
            candidates = filtered;
            // No candidates yields null; every other outcome is a non-null capture.
            if (candidates.Count == 0) return null;
            // The winner must be in front of every competing candidate. Rejected entries are still
            // comparable and must mask a lower actionable target, but they never become the command winner.
            foreach (var candidate in candidates)
            {
                // Null or rejected candidates can never win.
                if (candidate == null || candidate.Rejected) continue;
                var inFrontOfEveryCompetitor = true;
                // Competitors are all entries with a different target, plus entries with the same
                // target but another action unless that target is a UICancelTarget. Example: a
                // single candidate has no competitors and wins; with A and B, A wins only if
                // Compare(A, B) is InFront.
                foreach (var other in candidates)
                    if (!ReferenceEquals(candidate.Target, other?.Target) ||
                        (candidate.Action != other.Action && candidate.Target is not UICancelTarget)) {
                        // A null or rejected competitor disqualifies the candidate outright, as
                        // does any comparison other than InFront.
                        if (other == null || other.Rejected ||
                            Compare(candidate, other) != UIVisualComparison.InFront) {
                            inFrontOfEveryCompetitor = false;
                            break;
                        }
                    }
                if (inFrontOfEveryCompetitor) return candidate;
            }

            // With no winner, a PendingRender comparison between any pair yields a rejection
            // without a diagnostic; only other failures are reported.
            foreach (var candidate in candidates)
            {
                foreach (var other in candidates)
                {
                    if (Compare(candidate, other) != UIVisualComparison.PendingRender) continue;
                    // A rejected capture carries no target, so Dispatch answers ConsumedRejected
                    // and the input is consumed without executing.
                    return new UIOperationCapture(null, 0, 0, true);
                }
            }
            _diagnostics.OnNext("Competing commands have no unique visual order or selection context.");
            return new UIOperationCapture(null, 0, 0, true);
        }

        public UIVisualComparison Compare(UIOperationCapture candidate, UIOperationCapture current)
        {
            // A missing target on either side makes the pair incomparable.
            if (candidate?.Target == null || current?.Target == null) return UIVisualComparison.Unknown;
            return _order.Compare(candidate.Surface, current.Surface);
        }

        public bool IsValid(UIOperationCapture capture, in UIOperationRequest request)
        {
            // IsRegistered requires the same target with the same generation, so unregistering or
            // InvalidateCapturesUnder voids the capture.
            if (capture?.Target == null || capture.Rejected || !IsRegistered(capture)) return false;
            var target = capture.Target;
            if (target is UnityEngine.Object unityObject && !unityObject) return false;
            // Context uses object ==, which is reference equality unless the type overloads it;
            // the surface is compared with the snapshot taken at capture.
            var targetValid = target.Context == capture.Context && target.Surface.Matches(capture.Surface) &&
                target.IsPresented && target.Session == capture.Session && !IsBlocked(target.Surface);
            // Held targets must also agree to continue under the captured generation and session.
            return targetValid &&
                (capture.Target is not IUIHeldOperationTarget held || held.CanContinue(request.Capture(capture.Generation, capture.Session)));
        }

        public UIOperationResult Dispatch(UIOperationCapture capture, in UIOperationRequest request)
        {
            if (capture == null) return UIOperationResult.NotApplicable;
            // Invalid or non-executable captures are still consumed, returning ConsumedRejected
            // instead of NotApplicable.
            return IsValid(capture, request) &&
                capture.Target.CanExecute(request.Capture(capture.Generation, capture.Session))
                ? capture.Target.Execute(request.Capture(capture.Generation, capture.Session))
                : UIOperationResult.ConsumedRejected;
        }

        public void End(UIOperationCapture capture, in UIOperationRequest request)
        {
            // Skips destroyed targets and rejected captures with no target, and passes the
            // request's phase unchanged to Cancel.
            if (capture?.Target is UnityEngine.Object unityObject && !unityObject) return;
            capture?.Target?.Cancel(request.Capture(capture.Generation, capture.Session));
        }

        public void Cancel(UIOperationCapture capture, in UIOperationRequest request)
        {
            // Same as End with the phase forced to Aborted.
            End(capture, request.WithPhase(UIOperationPhase.Aborted));
        }

        private sealed class Registration
        {
            public IUIOperationTarget Target;
            /// <summary>
            /// Mutable so InvalidateCapturesUnder can reassign it.
            /// </summary>
            public long Generation;
        }
        private readonly List<Registration> _targets = new List<Registration>();
        private readonly List<UIFullscreenBlocker> _blockers = new List<UIFullscreenBlocker>();
        private readonly UIVisualOrderService _order;
        private readonly UIViewportValidationService _viewportValidation;
        private readonly Subject<string> _diagnostics = new Subject<string>();
        /// <summary>
        /// Shared by Register and InvalidateCapturesUnder and only incremented, so each issued
        /// generation differs from all earlier ones.
        /// </summary>
        private long _nextGeneration;
        public Observable<string> Diagnostics => _diagnostics;
        public long ViewportValidationCount => _viewportValidation.ValidationCount;

        /// <summary>Canvas更新後にviewport検証を処理する。</summary>
        public void ProcessViewportValidationAfterCanvas() => _viewportValidation.ProcessAfterCanvas();

        /// <summary>操作対象を新しい世代で登録し、破棄で登録を外すIDisposableを返す。</summary>
        public IDisposable Register(IUIOperationTarget target)
        {
            // Targets with a null or unconfigured surface are refused at registration.
            if (target?.Surface == null || !target.Surface.IsConfigured)
                throw new ArgumentException("An explicit, configured operation surface is required.", nameof(target));
            var registration = new Registration { Target = target, Generation = ++_nextGeneration };
            _targets.Add(registration);
            // Disposal removes this exact registration object, so registering the same target
            // twice yields two independent entries.
            return Disposable.Create(() => _targets.Remove(registration));
        }

        public void InvalidateCapturesUnder(Transform root)
        {
            foreach (var registration in _targets)
            {
                var surface = registration.Target.Surface;
                var graphic = surface.Graphic;
                // World surfaces have no Graphic and are never invalidated here; IsChildOf also
                // matches root itself.
                if (graphic && graphic.transform.IsChildOf(root))
                    registration.Generation = ++_nextGeneration;
            }
        }

        public IDisposable RegisterBlocker(UIFullscreenBlocker blocker)
        {
            if (!blocker) throw new ArgumentNullException(nameof(blocker));
            _blockers.Add(blocker);
            // The blocker is registered for viewport validation as well; disposing removes both.
            var validation = _viewportValidation.Register(blocker);
            return Disposable.Create(() =>
            {
                _blockers.Remove(blocker);
                validation.Dispose();
            });
        }

        public bool IsBlocked(UIOperationSurface surface)
        {
            // A missing or invisible surface counts as blocked, so it cannot be operated.
            if (surface == null || !surface.IsVisibleForOperation) return true;
            foreach (var blocker in _blockers)
            {
                // Only presented blockers on the same display with an overlapping viewport are
                // compared.
                if (!blocker || !blocker.IsPresented || !blocker.Surface.Overlaps(surface)) continue;
                var comparison = _order.Compare(blocker.Surface, surface);
                // A blocker behind, level with or unrelated to the surface does not block it;
                // PendingRender, Unknown and any other result, such as InFront, all block.
                if (comparison is UIVisualComparison.Unrelated or UIVisualComparison.Equal or UIVisualComparison.Behind) continue;
                if (comparison == UIVisualComparison.PendingRender) return true;
                if (comparison == UIVisualComparison.Unknown)
                    _diagnostics.OnNext(
                        "Background and operation draw order cannot be compared. " +
                        $"Background={Describe(blocker.Surface)}; operation={Describe(surface)}");
                return true;
            }
            return false;
        }

        /// <summary>閉じる操作を受けられる専用のcancel対象が、遮られずに表示されているかどうか。</summary>
        public bool HasCancelableTarget
        {
            get
            {
                foreach (var registration in _targets)
                {
                    // Menu-fallback cancel targets do not count.
                    if (registration.Target is not UICancelTarget cancel || cancel.IsMenuFallback ||
                        !cancel.IsPresented) continue;
                    if ((cancel.IsCandidate(GameActions.CancelAction) ||
                         cancel.IsCandidate(GameActions.CancelSubAction)) && !IsBlocked(cancel.Surface))
                        return true;
                }
                return false;
            }
        }

        public void Dispose()
        {
            _viewportValidation.Dispose();
            _targets.Clear();
            _blockers.Clear();
            _diagnostics.Dispose();
        }

        private bool IsRegistered(UIOperationCapture capture) => _targets.Exists(
            registration => registration.Generation == capture.Generation && ReferenceEquals(registration.Target, capture.Target));

        private static string Describe(UIOperationSurface surface)
        {
            return surface.IsWorld
                ? $"WorldCamera={surface.Camera}, viewport={surface.Viewport}"
                : $"Graphic={surface.Graphic}, depth={surface.Graphic.depth}, Canvas={surface.Canvas}, rootRaycaster={surface.Raycaster.rootRaycaster}";
        }
    }
}
