/*
 * Shakes the transform left and right along local X with a shrinking amplitude, then puts it back
 * at rest. Each ShakePosition call links its own token source to the caller's token, cancels the
 * previous shake and increments _shakeVersion. Only the newest call's finally block restores the
 * position. The rest position is captured on the first call only, so a shake started in the middle
 * of another still returns to the original spot.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using Utility;

namespace Animator
{
/// <summary>
///     HPが減った時にキャラクターの立ち絵を揺らす処理。
/// </summary>
public class TransformShaker : MonoBehaviour
{
    [SerializeField] private float _shakeMoveDistance = 0.5f;
    [SerializeField] private float _shakeDurationOneWay = 0.05f;
    // 往復回数。1往復=2.0f*_shakeMoveDistance (1往復の移動距離)。
    [SerializeField] private int _shakeLoopCount = 5;
    // 1往復ごとに移動距離にかける割合（減衰率）。1で減衰しない。
    [SerializeField] private float _shakeDamping = 0.8f;

    private CancellationTokenSource _shakeCts;
    private Vector3 _originalLocalPosition;
    private bool _hasCachedOriginalPosition;
    /// <summary>
    /// Increments on every call; a run whose captured version no longer matches has been replaced
    /// and must not reset the position.
    /// </summary>
    private int _shakeVersion;

    public async UniTask ShakePosition(CancellationToken token)
    {
        if (!_hasCachedOriginalPosition)
        {
            // Captured only once, so a later call made while the transform is off center does not
            // record the shifted position.
            _originalLocalPosition = transform.localPosition;
            _hasCachedOriginalPosition = true;
        }

        int version = ++_shakeVersion;
        var previousShakeCts = _shakeCts;
        var shakeCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        _shakeCts = shakeCts;
        // The previous source is cancelled after the new one is stored, so the old run's finally
        // sees a different _shakeCts and leaves the field alone.
        previousShakeCts?.Cancel();

        try
        {
            if (previousShakeCts != null)
            {
                // Waits until the end of the frame so the cancelled shake can unwind before a new
                // tween starts on the same transform.
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            }

            shakeCts.Token.ThrowIfCancellationRequested();
            await ZalraliaTweenRunner.RunAsync(this, shakeCts.Token, () =>
            {
                var t = transform;
                var originalLocalPosition = _originalLocalPosition;
                var sequence = DOTween.Sequence();
                var moveDistance = _shakeMoveDistance;
                // With the defaults the amplitudes are 0.5, 0.4, 0.32, 0.256 and 0.2048, giving
                // ten 0.05 s moves and 0.5 s in total. The shake ends left of rest until the
                // finally block snaps it back.
                for (int i = 0; i < _shakeLoopCount; i++)
                {
                    float distancePositiveX = originalLocalPosition.x + moveDistance;
                    float distanceNegativeX = originalLocalPosition.x - moveDistance;
                    sequence.Append(t.DOLocalMoveX(distancePositiveX, _shakeDurationOneWay))
                        .Append(t.DOLocalMoveX(distanceNegativeX, _shakeDurationOneWay));
                    moveDistance *= _shakeDamping;
                }

                return sequence.SetEase(Ease.Linear);
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            Debug.LogException(e, this);
        }
        finally
        {
            if (_shakeCts == shakeCts)
            {
                _shakeCts = null;
            }

            shakeCts.Dispose();

            // `this` guards against a destroyed component; a replaced call skips the reset so it
            // does not jump a newer shake.
            if (this && version == _shakeVersion && _hasCachedOriginalPosition)
            {
                transform.localPosition = _originalLocalPosition;
            }
        }
    }
}
}
