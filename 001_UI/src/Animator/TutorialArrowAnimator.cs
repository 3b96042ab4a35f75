/*
 * Bobs a tutorial arrow 20 world units up and back in an endless loop, taking 0.25 s each way with
 * InSine easing. The world position captured in Awake is restored on every OnEnable before a new
 * looping tween starts. OnDisable kills that tween, so enabling again does not stack loops.
 */
using DG.Tweening;
using UnityEngine;

namespace Animator
{
public class TutorialArrowAnimator : MonoBehaviour
{
    private const float AnimationTime = 0.25f;
    private const float MoveY = 20f;
    private const Ease Ease = DG.Tweening.Ease.InSine;

    Vector3 _startPosition;
    Tween _tween;

    void Awake()
    {
        _startPosition = this.transform.position;
    }

    void OnEnable()
    {
        this.transform.position = _startPosition;

        Vector3 newPos = _startPosition;
        newPos.y += MoveY;
        // SetLink also kills the tween if the GameObject is destroyed.
        _tween = transform.DOMove(newPos, AnimationTime)
            .SetEase(Ease)
            .SetLoops(-1, LoopType.Yoyo)
            .SetLink(gameObject);
    }

    void OnDisable()
    {
        _tween.Kill();
    }
}
}
