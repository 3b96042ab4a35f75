/*
 * Plays completion and clearing effects for an order cell. Complete stamps the cell and then fades
 * it out over 0.2 s, while Clear fades it out with zero duration.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UI.SelectableWindow.Cell.Order;
using UnityEngine;

namespace Animator
{
    public class OrderSummaryAnimator : MonoBehaviour
    {
        private const float ClearFadeDuration = 0f;
        private const float FadeDuration = 0.2f;
        
        public async UniTask Complete(OrderSummaryCellComponents cell, CancellationToken token, Action onComplete = null)
        {
            // A token that is already cancelled throws here instead of returning.
            token.ThrowIfCancellationRequested();

            // onComplete fires after the stamp finishes, before the fade-out starts.
            await ConfirmationStampAnimator.Animate(cell.StampImage, cell.transform, token, onComplete);
            await cell.FadeOut(token, FadeDuration);
        }

        public async UniTask Clear(OrderSummaryCellComponents cell, CancellationToken token, Action onComplete = null)
        {
            token.ThrowIfCancellationRequested();

            await cell.FadeOut(token, ClearFadeDuration);
        }
    }
}
