/*
 * Shows the startup windows the title screen requires, one after another. The presenter walks a
 * table of definitions from highest to lowest priority and skips any whose condition is false. For
 * each remaining window, it instantiates the addressable prefab under the given parent, wires the
 * prefab's input view to the current coordinator and the owner's canvas and raycaster, publishes
 * it, and waits for it to close before moving on. TitleStartupWindow is the base each such prefab
 * must carry; subclasses decide when WaitUntilClosedAsync completes and switch input presentation
 * through SetInputPresented.
 */
using System;
using System.Linq;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Telemetry;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace Scene.TitleScene
{
    /// <summary>
    /// Title画面に一時ロードされ、Inputのモーダル生成を所有する起動時専用UI。
    /// </summary>
    public abstract class TitleStartupWindow : MonoBehaviour
    {
        [SerializeField] private UIInputView _inputView;

        public abstract UniTask WaitUntilClosedAsync(CancellationToken cancellationToken);

        public void InitializeInput(
            UIInputCoordinator coordinator,
            Canvas canvas,
            GraphicRaycaster raycaster)
        {
            // The input view must be set on the prefab. A missing one throws, and the presenter
            // logs that and moves on to the next window.
            if (!_inputView)
            {
                throw new InvalidOperationException("Startup input view must be authored.");
            }

            _inputView.Initialize(coordinator.Router, canvas, raycaster);
            _inputView.BeginPresentation();
        }

        protected void SetInputPresented(bool visible)
        {
            // Does nothing until InitializeInput has given the view a router.
            if (!_inputView || _inputView.Router == null)
            {
                return;
            }

            if (visible)
            {
                // Showing starts a new presentation session and marks it visible; hiding marks the
                // current session hidden without starting a new one.
                _inputView.SetPresentation(
                    _inputView.BeginPresentation(),
                    UIPresentationPhase.Visible);
                return;
            }

            _inputView.SetPresentation(
                _inputView.Session,
                UIPresentationPhase.Hidden);
        }
    }

    /// <summary>
    /// 優先度の高い順に、必要な起動時ウィンドウを一つずつ表示する。
    /// </summary>
    public static class TitleStartupWindowPresenter
    {
        private const string AllowSendDataWindowAddress = "Title/AllowSendDataWindow";

        private readonly struct TitleStartupWindowDefinition
        {
            internal int Priority { get; }
            internal string Address { get; }
            internal Func<bool> ShouldShow { get; }

            internal TitleStartupWindowDefinition(
                int priority,
                string address,
                Func<bool> shouldShow)
            {
                Priority = priority;
                Address = address;
                ShouldShow = shouldShow;
            }
        }

        /// <summary>
        /// Higher Priority values are shown first. The table holds one entry, shown while telemetry
        /// consent still needs a decision.
        /// </summary>
        private static readonly TitleStartupWindowDefinition[] WINDOW_DEFINITIONS =
        {
            new(100, AllowSendDataWindowAddress,
                () => TelemetryConsentProvider.RequiresDecision),
        };

        public static async UniTask ShowRequiredWindowsAsync(
            UIInputOwner generationOwner,
            Transform parent,
            CancellationToken cancellationToken)
        {
            if (generationOwner == null)
            {
                throw new ArgumentNullException(nameof(generationOwner));
            }
            generationOwner.Validate();
            if (!parent) throw new ArgumentNullException(nameof(parent));

            // OrderByDescending is stable, so equal priorities keep table order. Each condition is
            // checked just before its window, not up front.
            foreach (var definition in WINDOW_DEFINITIONS.OrderByDescending(window => window.Priority))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!definition.ShouldShow()) continue;

                GameObject instance = null;
                try
                {
                    instance = await UIInputFactory.CreateAddressableAsync(
                        generationOwner,
                        definition.Address,
                        parent,
                        cancellationToken);
                    if (!instance.TryGetComponent<TitleStartupWindow>(out var window))
                    {
                        throw new InvalidOperationException(
                            "A title startup Prefab has no TitleStartupWindow component. Address=" +
                            definition.Address);
                    }

                    var coordinator = UIInputCoordinator.Current;
                    var view = generationOwner.View;
                    window.InitializeInput(coordinator, view.Canvas, view.Raycaster);

                    UIInputFactory.Publish(generationOwner, instance);
                    await window.WaitUntilClosedAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the whole sequence; any other failure is logged and the
                    // loop continues with the next window.
                    throw;
                }
                catch (Exception exception)
                {
                    Debug.LogError(
                        $"Failed to show a title startup window. Address={definition.Address}\n{exception}");
                }
                finally
                {
                    // Released whether the window closed, failed or was cancelled. If
                    // instantiation itself failed, instance is still null and nothing is released.
                    if (instance)
                    {
                        AddressablesLoader.ReleaseInstance(instance);
                    }
                }
            }
        }
    }
}
