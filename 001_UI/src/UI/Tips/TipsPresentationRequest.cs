/*
 * Holds one tip's content, the caller's token and whether it is a notification, plus two awaitable
 * results: Presented turns true once shown, and Completion gives the final outcome.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

namespace UI.Tips
{
    internal sealed class TipsPresentationRequest
    {
        public TipsDisplayContent Content { get; }
        public CancellationToken Token { get; }
        public bool IsNotification { get; }
        public UniTaskCompletionSource<bool> Presented { get; } = new();
        public UniTaskCompletionSource<TipsDisplayResult> Completion { get; } = new();

        public TipsPresentationRequest(TipsDisplayContent content, CancellationToken token, bool isNotification)
        {
            Content = content;
            Token = token;
            IsNotification = isNotification;
        }

        /// <summary>
        /// TrySetResult makes the first result final. Later calls do nothing, and Presented turns
        /// false only if it was never set.
        /// </summary>
        public void Finish(TipsDisplayResult result)
        {
            Presented.TrySetResult(false);
            Completion.TrySetResult(result);
        }
    }
}
