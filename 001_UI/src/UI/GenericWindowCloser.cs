/*
 * Closes a window when its button is clicked. It hides the canvas group, waits for the click sound
 * to finish, emits OnClosed and destroys a target object. It has two modes. When an
 * OfficeEntryMessageWindow is assigned, every reference must be set in the inspector, and each
 * close is a session handshake: TryBeginClose, HideInput, then TryCompleteConfirmation or
 * AbortPresentation. Without a message window, Awake fills missing references from this GameObject
 * and the close runs unconditionally. _isClosing makes a click after a close has started do
 * nothing. Only InitializeMessageWindow clears it, so outside message mode an instance closes
 * once.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using Sounds;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UI.Interaction;

namespace UI
{
    public class GenericWindowCloser : MonoBehaviour
    {
        [SerializeField]
        private Button _button;
        [SerializeField]
        private CanvasGroup _canvasGroup;
        [SerializeField]
        private AudioSource _buttonClickAudioSource;
        [SerializeField]
        private GameObject _destroyTarget;
        [SerializeField]
        private OfficeEntryMessageWindow _messageWindow;
        
        private readonly Subject<Unit> _onClosed = new ();
        public Observable<Unit> OnClosed => _onClosed;
        /// <summary>
        /// Both properties expose the same subject, so subscribers to either see the same single
        /// close event.
        /// </summary>
        public Observable<Unit> OnCloseButtonClick => _onClosed;

        private bool _isClosing;
        private bool _buttonListenerRegistered;

        public void ConfigureMessage(string header, string body, string button)
        {
            if (!_messageWindow)
            {
                throw new System.InvalidOperationException("Message window view is not assigned.");
            }

            InitializeMessageWindow();
            _messageWindow.Configure(header, body, button);
        }

        public void InitializeMessageWindow()
        {
            // The button must be a UIOperationButton. Unlike Awake's fallback path, message mode
            // never looks up substitutes.
            if (!_messageWindow || _button is not UIOperationButton || !_canvasGroup || !_destroyTarget || !_buttonClickAudioSource)
            {
                throw new System.InvalidOperationException("Office message close dependencies must be explicitly assigned.");
            }

            RegisterButtonListener();
            _messageWindow.InitializeHidden();
            SetHiddenAndNotInteractable();
            // Resetting here lets a reused message window be closed again after a previous close.
            _isClosing = false;
        }

        public UniTask<OfficeEntryMessageResult> ShowMessageAsync(CancellationToken cancellationToken)
        {
            // Initialization hides the window first, so a cancelled token leaves it hidden before
            // the throw.
            InitializeMessageWindow();
            cancellationToken.ThrowIfCancellationRequested();
            _button.interactable = true;
            _canvasGroup.alpha = 1f;
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;

            // The returned task is the message window's own result, not this closer's destruction.
            return _messageWindow.PresentAsync(cancellationToken);
        }

        private void RegisterButtonListener()
        {
            // ConfigureMessage and ShowMessageAsync both reach this through
            // InitializeMessageWindow. The flag stops the click handler being added more than
            // once.
            if (!_button || _buttonListenerRegistered)
            {
                return;
            }

            _button.onClick.AddListener(OnClick);
            _buttonListenerRegistered = true;
        }

        private void OnDisable()
        {
            if (_messageWindow)
            {
                _messageWindow.AbortPresentation();
            }
        }

        private void Awake()
        {
            // Message mode skips the fallback lookups; InitializeMessageWindow validates the
            // references later.
            if (_messageWindow)
            {
                RegisterButtonListener();
                return;
            }

            // The implicit bool check also treats the editor's placeholder for an unassigned
            // field as missing, so the lookup runs for every empty reference.
            if (!_button)
            {
                _button = GetComponent<Button>();
            }

            if (!_canvasGroup)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            if (!_destroyTarget)
            {
                _destroyTarget = gameObject;
            }

            if (!_buttonClickAudioSource)
            {
                // The audio source is looked up on the button only when a button was found or
                // assigned.
                _buttonClickAudioSource = _button ? _button.GetComponent<AudioSource>() : null;
            }

            RegisterButtonListener();
        }

        private void OnDestroy()
        {
            if (_messageWindow)
            {
                _messageWindow.AbortPresentation();
            }

            if (_button)
            {
                _button.onClick.RemoveListener(OnClick);
            }

            // Completing before disposing lets subscribers see the stream end.
            _onClosed.OnCompleted();
            _onClosed.Dispose();
        }

        private void OnClick()
        {
            if (_isClosing)
            {
                return;
            }

            // These defaults serve the fallback mode. In message mode TryBeginClose overwrites the
            // session, token and lifetime.
            long session = default;
            var cancellationToken = this.GetCancellationTokenOnDestroy();
            IDisposable closeLifetime = null;

            // A refused begin means the message window will not close now, so the click is
            // ignored.
            if (_messageWindow && !_messageWindow.TryBeginClose(out session, out cancellationToken, out closeLifetime))
            {
                return;
            }

            CloseAsync(cancellationToken, session, closeLifetime).Forget();
        }

        private async UniTaskVoid CloseAsync(CancellationToken cancellationToken, long session, IDisposable closeLifetime)
        {
            try
            {
                // This is set before the first await, so clicks arriving while the sound plays are
                // ignored.
                _isClosing = true;
                // The window is hidden at once; destruction waits for the sound.
                SetHiddenAndNotInteractable();
                if (_messageWindow)
                {
                    _messageWindow.HideInput(session);
                }
                await WaitForClickSoundAsync(cancellationToken);
                // A cancelled token stops the close silently: no event is emitted and nothing is
                // destroyed.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (!_destroyTarget)
                {
                    // With nothing to destroy, the message session is aborted instead of
                    // confirmed, and OnClosed is not raised.
                    if (_messageWindow)
                    {
                        _messageWindow.AbortPresentation(session);
                    }

                    return;
                }

                // If confirmation is refused for this session, the close ends without the event or
                // destruction.
                if (_messageWindow && !_messageWindow.TryCompleteConfirmation(session))
                {
                    return;
                }

                // The event fires before Destroy is requested, so subscribers run while the target
                // still exists.
                _onClosed.OnNext(Unit.Default);
                Destroy(_destroyTarget);
            }
            catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            finally
            {
                // The lifetime from TryBeginClose is disposed on every path: completion, early
                // return or cancellation.
                closeLifetime?.Dispose();
            }
        }

        private void SetHiddenAndNotInteractable()
        {
            if (_button)
            {
                _button.interactable = false;
            }

            if (!_canvasGroup)
            {
                return;
            }

            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
        }

        private async UniTask WaitForClickSoundAsync(CancellationToken cancellationToken)
        {
            // A local copy lets the wait checks notice if this source is destroyed mid-wait.
            AudioSource audioSource = _buttonClickAudioSource;
            if (!audioSource)
            {
                return;
            }

            // Waiting one Update frame lets playback begun in the click's frame show up in
            // isPlaying before it is checked.
            await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            if (!audioSource || !audioSource.isPlaying)
            {
                return;
            }

            // The wait ends when the sound stops or its source is destroyed. Cancellation surfaces
            // as OperationCanceledException, which CloseAsync swallows.
            await UniTask.WaitUntil(() => !audioSource || !audioSource.isPlaying, PlayerLoopTiming.Update, cancellationToken);
        }
    }
}
