/*
 * Manages a message window that callers await. PresentAsync aborts any earlier presentation,
 * starts a new input-view session, shows the window and waits for a completion source. Closing
 * takes two steps: TryBeginClose enters the Closing phase and hands out a token and lifetime
 * linked to the object's destruction, then TryCompleteConfirmation with the same session resolves
 * Confirmed. AbortPresentation, also run on disable and destroy, hides input, cancels the close
 * token, deactivates the object and resolves Aborted.
 */
using Cysharp.Threading.Tasks;
using TMPro;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Localization.Components;

namespace UI
{
    public sealed class OfficeEntryMessageWindow : MonoBehaviour
    {
        [SerializeField] private UIInputView _inputView;
        [SerializeField] private TextMeshProUGUI _headerText;
        [SerializeField] private TextMeshProUGUI _bodyText;
        [SerializeField] private TextMeshProUGUI _buttonText;
        [SerializeField] private LocalizeStringEvent _headerLocalizer;
        [SerializeField] private LocalizeStringEvent _bodyLocalizer;
        [SerializeField] private LocalizeStringEvent _buttonLocalizer;
        private UniTaskCompletionSource<OfficeEntryMessageResult> _completion;
        private System.Threading.CancellationTokenSource _presentationCancellation;
        private long _session;
        private bool _closing;

        public UIInputView InputView => _inputView;

        /// <summary>
        /// Hides the object unless a presentation is already pending, so a window authored as
        /// active starts hidden.
        /// </summary>
        private void Awake()
        {
            if (_completion == null)
            {
                gameObject.SetActive(false);
            }
        }

        public void InitializeHidden()
        {
            if (!_inputView || _inputView.Router == null)
            {
                throw new System.InvalidOperationException(
                    "Office entry message requires an initialized, authored input view.");
            }

            AbortPresentation();
            _inputView.SetPresentation(_inputView.Session, UIPresentationPhase.Hidden);
            gameObject.SetActive(false);
        }

        public void Configure(string header, string body, string button)
        {
            // Resets any pending presentation to hidden before the texts are replaced.
            InitializeHidden();
        // 既定文言のローカライズを停止し、渡された文言を直接設定する。
            _headerLocalizer.enabled = false;
            _bodyLocalizer.enabled = false;
            _buttonLocalizer.enabled = false;
            _headerText.text = header;
            _bodyText.text = body;
            _buttonText.text = button;
        }

        public async UniTask<OfficeEntryMessageResult> PresentAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_inputView || _inputView.Router == null || !enabled)
            {
                throw new System.InvalidOperationException(
                    "Office entry message input view is not initialized or the message is disabled.");
            }

            // Any earlier pending call resolves Aborted before the new completion source takes
            // over.
            AbortPresentation();
            var completion = new UniTaskCompletionSource<OfficeEntryMessageResult>();
            _completion = completion;
        _closing = false;
            _session = _inputView.BeginPresentation();
            gameObject.SetActive(true);
            _inputView.SetPresentation(_session, UIPresentationPhase.Visible);
            try
            {
                // With a cancelable token, the completion status is polled at LastPostLateUpdate
                // so cancellation can interrupt the wait.
                if (cancellationToken.CanBeCanceled)
                {
                    await UniTask.WaitUntil(() => completion.Task.Status != UniTaskStatus.Pending,
                        PlayerLoopTiming.LastPostLateUpdate, cancellationToken);
                }
                return await completion.Task;
            }
            finally
            {
                // Aborts only if the presentation still belongs to this call, leaving a newer
                // presentation untouched.
                if (cancellationToken.IsCancellationRequested && _completion == completion)
                {
                    AbortPresentation();
                }
            }
        }

        /// <summary>
        /// Fails when nothing is pending, a close is already under way, or the object is inactive;
        /// session is set in every case.
        /// </summary>
        public bool TryBeginClose(out long session, out System.Threading.CancellationToken cancellationToken,
            out System.IDisposable closeLifetime)
        {
            session = _session;
            cancellationToken = default;
            closeLifetime = null;
            if (_completion == null || _closing || !isActiveAndEnabled)
            {
                return false;
            }

            _presentationCancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                this.GetCancellationTokenOnDestroy());
            cancellationToken = _presentationCancellation.Token;
            closeLifetime = _presentationCancellation;
            _closing = true;
            _inputView.SetPresentation(session, UIPresentationPhase.Closing);
            return true;
        }

        public void HideInput(long session)
        {
            if (_completion != null && _session == session)
            {
                _inputView.SetPresentation(session, UIPresentationPhase.Hidden);
            }
        }

        /// <summary>
        /// Requires the same session, the closing state and an uncancelled close token. The fields
        /// are cleared before the result is set, so continuations see an idle window.
        /// </summary>
        public bool TryCompleteConfirmation(long session)
        {
            if (_completion == null || !_closing || _session != session || !isActiveAndEnabled
                || _presentationCancellation.IsCancellationRequested)
            {
                return false;
            }

            var completion = _completion;
            _completion = null;
            _presentationCancellation = null;
            completion.TrySetResult(OfficeEntryMessageResult.Confirmed);
            return true;
        }

        public void AbortPresentation(long session)
        {
            if (_session == session)
            {
                AbortPresentation();
            }
        }

        public void AbortPresentation()
        {
            // The completion is captured and cleared first, so the OnDisable call triggered by
            // SetActive(false) finds nothing pending and cannot resolve it a second time.
            var completion = _completion;
            _completion = null;
            _closing = false;
            if (_inputView)
            {
                _inputView.SetPresentation(_inputView.Session, UIPresentationPhase.Hidden);
            }
            if (_presentationCancellation != null)
            {
                _presentationCancellation.Cancel();
                _presentationCancellation = null;
            }
            // The this check skips deactivation when the object is already destroyed.
            if (completion != null && this && gameObject.activeInHierarchy)
            {
                gameObject.SetActive(false);
            }
            if (completion != null)
            {
                completion.TrySetResult(OfficeEntryMessageResult.Aborted);
            }
        }

        private void OnDisable()
        {
            AbortPresentation();
        }

        private void OnDestroy()
        {
            AbortPresentation();
        }
    }
}
