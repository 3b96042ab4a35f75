/*
 * Connects an authored Button to one command that can fire through two paths: the Button's
 * onClick, gated by the input coordinator, presentation, interactability and an optional
 * predicate, and a router-dispatched shortcut bound to the authored action. Initialize must run
 * before either path works; it checks the authored Button and Graphic, wires both paths and starts
 * a new presentation session. SetCommand swaps the command for both paths and replaces the
 * operation context.
 */
using R3;
using GameActions = Input.GameActions;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace UI.Interaction
{
    /// <summary>ボタンのpointer押下とshortcut操作の副作用を1つのcommandへ集める判定•副作用部品。</summary>
    public sealed class UIShortcutButton : UIActionTarget, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] private Button _button;
        [SerializeField] private GameActions _action;
        public Button Button => _button;
        public GameActions ActionId => _action;

        private Action _command;
        private Func<bool> _canExecute;
        private bool _pointerSubscribed;
        /// <summary>
        /// Counter for presentation sessions; each Initialize passes the next value.
        /// </summary>
        private long _nextSession;

        public override bool IsPresented => base.IsPresented && _button && _button.IsActive();

        public override bool IsCandidate(GameActions action) => base.IsCandidate(action);

        public override bool CanExecute(in UIOperationRequest request) =>
            base.CanExecute(request) &&
            _button && _button.IsInteractable() && (_canExecute == null || _canExecute());

        /// <summary>Authoring契約を固定した上で、観測と副作用を注入する。Unityイベントの登録もここに集める。</summary>
        public void Initialize(
            UIShortcutRouter router,
            Action command,
            Func<bool> canExecute = null,
            Func<bool> candidate = null,
            bool hasShortcut = true)
        {
            // The surface Graphic must be the Button's target graphic, so pointer hit-testing and
            // router arbitration refer to the same drawn element.
            if (!_button || Surface.Graphic != _button.targetGraphic)
                throw new InvalidOperationException("Shortcut button must reference its authored Button and target Graphic.");
            // Re-initialization removes the earlier listener first, so onClick never holds two
            // copies.
            if (_pointerSubscribed) _button.onClick.RemoveListener(OnPointerClick);
            _command = command ?? throw new ArgumentNullException(nameof(command));
            _canExecute = canExecute;
            ClearCommands();
            base.Initialize(router, this, candidate);
            if (_button is UIOperationButton operationButton)
                operationButton.InitializeTarget(this);
            // With hasShortcut false only the pointer path exists; the lambda reads _command at
            // call time, so SetCommand also changes what the shortcut runs.
            if (hasShortcut)
                Bind(_action, UIOperationPhase.Performed, _ =>
                {
                    _command();
                    return UIOperationResult.Executed;
                });
            _button.onClick.AddListener(OnPointerClick);
            _pointerSubscribed = true;
            // Pre-increment yields 1 on the first Initialize and 2 on the next, so each call
            // presents under a new session.
            SetPresentation(++_nextSession, true);
        }

        public void SetCommand(Action command)
        {
            _command = command ?? throw new ArgumentNullException(nameof(command));
            // A new object equals no previously recorded context by reference.
            SetOperationContext(new object());
        }

        private void OnPointerClick()
        {
            // The click path bypasses router arbitration: it checks the coordinator's pointer
            // gate, then presentation, interactability and the predicate directly.
            if (UIInputCoordinator.Current && !UIInputCoordinator.Current.CanDispatchPointer(Surface)) return;
            if (!IsPresented || !_button.IsInteractable() || _canExecute != null && !_canExecute()) return;
            _command?.Invoke();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Press and release are both reported to ConsumePointer; the click itself arrives
            // through onClick.
            UIInputCoordinator.Current?.ConsumePointer(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            UIInputCoordinator.Current?.ConsumePointer(eventData);
        }

        protected override void OnDestroy()
        {
            // Only unsubscribes when Initialize made a subscription.
            if (_button && _pointerSubscribed) _button.onClick.RemoveListener(OnPointerClick);
            _command = null;
            base.OnDestroy();
        }
    }
}
