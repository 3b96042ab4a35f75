/*
 * Runs one key-configuration capture at a time by polling devices directly. The host refuses to
 * start while a session is still active, input is already suppressed, or the EventSystem is
 * missing, disabled or not registered with the gate. Otherwise the new session takes input
 * suppression, operation blocks on four action maps and a block on the EventSystem. It moves from
 * Arming to Capturing once a later frame shows no held controls, then to Draining on commit or
 * cancel. A per-frame loop ends the session only after watched controls read as released at both
 * Update and the end of the frame; it then releases the blocks and notifies the host. A lost
 * EventSystem or an explicit abort moves the session to TerminalDraining, which disables all maps
 * and abandons the EventSystem block instead of disposing it.
 */
using Cysharp.Threading.Tasks;
using Input.CameraMoverAction;
using Input.PermanentAction;
using Input.PlayerAction;
using Input.UIAction;
using R3;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Input
{
    /// <summary>キー設定専用のpolling。PlayerInput/RebindingOperationへ依存しない。</summary>
    public sealed class KeyConfigInputCaptureHost : IKeyConfigInputCaptureHost, IDisposable
    {
        /// <summary>
        /// The host tracks one session; OnSessionEnded clears it only when that same session ends.
        /// </summary>
        private KeyConfigInputCaptureSession _activeSession;
        private int _nextSessionId;

        public bool TryBegin(UnityEngine.Object owner, out IKeyConfigInputCaptureSession session)
        {
            return TryBegin(owner, EventSystem.current, out session);
        }

        public bool TryBegin(
            UnityEngine.Object owner,
            EventSystem eventSystem,
            out IKeyConfigInputCaptureSession session)
        {
            session = null;
            // A session that is still draining counts as active, so a new capture cannot begin
            // until draining finishes.
            if (!owner || _activeSession is { IsActive: true } || KeyConfigInputCapturePolicy.IsInputSuppressed) return false;
            if (!eventSystem || !eventSystem.enabled || !EventSystemInputGate.IsRegistered(eventSystem)) return false;

            var captureSession = new KeyConfigInputCaptureSession(
                ++_nextSessionId,
                owner,
                eventSystem,
                OnSessionEnded);
            // The session is recorded before Start, so the host can still cancel or abort it if
            // Start throws or leaves it draining.
            _activeSession = captureSession;
            captureSession.Start();
            // When Start leaves the session outside Arming, the caller gets false. The session
            // stays recorded until its lifetime loop completes it.
            if (!captureSession.IsArming)
            {
                return false;
            }
            session = captureSession;
            return true;
        }

        public void CancelActiveAndDrain()
        {
            _activeSession?.CancelAndDrain();
        }

        public void AbortForTerminalTransition()
        {
            _activeSession?.AbortForTerminalTransition();
        }

        public void Dispose()
        {
            AbortForTerminalTransition();
        }

        private void OnSessionEnded(KeyConfigInputCaptureSession session)
        {
            if (ReferenceEquals(_activeSession, session)) _activeSession = null;
        }
    }

    internal sealed class KeyConfigInputCaptureSession : IKeyConfigInputCaptureSession
    {
        private enum CaptureState
        {
            Arming,
            Capturing,
            Draining,
            TerminalDraining,
            Ended
        }

        private readonly UnityEngine.Object _owner;
        private readonly EventSystem _eventSystem;
        private readonly Action<KeyConfigInputCaptureSession> _onEnded;
        /// <summary>
        /// TryEnterCapturing refuses to move to Capturing during this same frame.
        /// </summary>
        private readonly int _startedFrame;
        /// <summary>
        /// These controls come from commit. They are watched for release even when their device
        /// type is not among those scanned below.
        /// </summary>
        private readonly List<ButtonControl> _releaseControls = new();
        private readonly List<IDisposable> _actionMapBlocks = new();
        private IDisposable _capturePolicyBlock;
        private IEventSystemInputBlock _eventSystemBlock;
        private CaptureState _state;

        public bool IsActive => _state != CaptureState.Ended;
        public bool IsArming => _state == CaptureState.Arming;
        public int SessionId { get; }

        public KeyConfigInputCaptureSession(
            int sessionId,
            UnityEngine.Object owner,
            EventSystem eventSystem,
            Action<KeyConfigInputCaptureSession> onEnded)
        {
            SessionId = sessionId;
            _owner = owner;
            _eventSystem = eventSystem;
            _onEnded = onEnded;
            _startedFrame = Time.frameCount;
        }

        public void Start()
        {
            try
            {
                // Suppression is taken before the gate refresh below, so the refresh sees it.
                _capturePolicyBlock = KeyConfigInputCapturePolicy.AcquireSuppression();
                _actionMapBlocks.Add(PlayerActionMap.Instance.AcquireOperationBlock());
                _actionMapBlocks.Add(UIActionMap.Instance.AcquireOperationBlock());
                _actionMapBlocks.Add(CameraMoverActionMap.Instance.AcquireOperationBlock());
                _actionMapBlocks.Add(PermanentActionMap.Instance.AcquireOperationBlock());
                EventSystemInputGate.RefreshInputSuppression();
                _eventSystemBlock = EventSystemInputGate.AcquireBlock(_eventSystem);
                if (_state == CaptureState.TerminalDraining)
                {
                    _eventSystemBlock.Abandon();
                    _eventSystemBlock = null;
                }
            }
            catch
            {
                // On failure the session drains instead of arming, and the exception still
                // propagates. Anything already acquired is released later by Complete.
                CancelAndDrain();
                throw;
            }
            finally
            {
                // The lifetime loop starts even when Start throws, so a failed start still reaches
                // Complete.
                RunLifetimeAsync().Forget();
            }
        }

        public bool TryEnterCapturing()
        {
            if (_state == CaptureState.Capturing) return true;
            if (_state != CaptureState.Arming || !_owner || !_eventSystem) return false;
            // Example: a session started at frame 100 fails this check during frame 100; at frame
            // 101 it passes only if nothing is pressed.
            if (Time.frameCount <= _startedFrame || HasActiveControls()) return false;
            _state = CaptureState.Capturing;
            return true;
        }

        /// <summary>
        /// Commit is allowed only from Capturing, and the captured controls join the release watch
        /// list.
        /// </summary>
        public bool TryBeginCommit(IEnumerable<ButtonControl> capturedControls = null)
        {
            if (_state != CaptureState.Capturing) return false;
            BeginDrain(capturedControls);
            return true;
        }

        public void BeginDrain(IEnumerable<ButtonControl> capturedControls = null)
        {
            // Once draining or ended, a later call changes neither the state nor the watch list.
            if (_state is CaptureState.Draining or CaptureState.TerminalDraining or CaptureState.Ended) return;
            _state = CaptureState.Draining;
            if (capturedControls == null) return;
            foreach (var control in capturedControls)
            {
                if (control != null && !_releaseControls.Contains(control))
                {
                    _releaseControls.Add(control);
                }
            }
        }

        public void CancelAndDrain()
        {
            BeginDrain();
        }

        public void AbortForTerminalTransition()
        {
            if (_state is CaptureState.TerminalDraining or CaptureState.Ended) return;
            _state = CaptureState.TerminalDraining;
            // Disables every map through the switcher, on top of the operation blocks, and
            // abandons the EventSystem block so Complete does not dispose it.
            ActionMapSwitcher.Instance.DisableAllMaps();
            _eventSystemBlock?.Abandon();
            _eventSystemBlock = null;
        }

        private async UniTask RunLifetimeAsync()
        {
            while (IsActive)
            {
                await UniTask.Yield(PlayerLoopTiming.Update);
                // A lost EventSystem forces the terminal path, while a lost owner only cancels, so
                // normal release waiting still applies.
                if (!_eventSystem)
                {
                    AbortForTerminalTransition();
                }
                else if (!_owner)
                {
                    CancelAndDrain();
                }

                if (_state is CaptureState.Draining or CaptureState.TerminalDraining)
                {
                    if (!HasActiveControls())
                    {
                        // Controls read as released at Update are checked again at the end of the
                        // same frame. A press seen there keeps the session draining.
                        await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                        if (!_eventSystem)
                        {
                            AbortForTerminalTransition();
                        }
                        if (!HasActiveControls())
                        {
                            Complete();
                        }
                    }
                }
            }
        }

        private void Complete()
        {
            if (!IsActive) return;
            _state = CaptureState.Ended;
            // Action map blocks are released in the reverse of their acquisition order.
            for (var i = _actionMapBlocks.Count - 1; i >= 0; i--)
            {
                _actionMapBlocks[i]?.Dispose();
            }
            _actionMapBlocks.Clear();
            _eventSystemBlock?.Dispose();
            _eventSystemBlock = null;
            _capturePolicyBlock?.Dispose();
            _capturePolicyBlock = null;
            // The host is told last, after every block has been released.
            _onEnded?.Invoke(this);
        }

        private bool HasActiveControls()
        {
            foreach (var releaseControl in _releaseControls)
            {
                // A watched control counts only while its device is still added and enabled.
                if (releaseControl.device != null && releaseControl.device.added &&
                    releaseControl.device.enabled && releaseControl.isPressed)
                {
                    return true;
                }
            }

            foreach (var device in InputSystem.devices)
            {
                // 無効化されたデバイスと、キーボード・マウス・ゲームパッド以外は監視しない。
                if (!device.enabled || device is not (Keyboard or Mouse or Gamepad)) continue;
                foreach (var control in device.allControls)
                {
                    // Synthetic buttons are skipped. Any real pressed button on a keyboard, mouse
                    // or gamepad blocks entering Capturing and keeps draining from finishing.
                    if (control is ButtonControl { synthetic: false, isPressed: true }) return true;
                }
                // Sticks and the scroll wheel are not button controls, so any nonzero value is
                // checked separately.
                if (device is Gamepad gamepad &&
                    (gamepad.leftStick.ReadValue() != Vector2.zero ||
                     gamepad.rightStick.ReadValue() != Vector2.zero))
                {
                    return true;
                }
                if (device is Mouse mouse && mouse.scroll.ReadValue() != Vector2.zero) return true;
            }
            return false;
        }
    }
}
