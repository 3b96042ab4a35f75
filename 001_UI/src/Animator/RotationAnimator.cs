/*
 * Spins the object about its own forward axis at a speed given in turns per second. Each fixed
 * step the angle is computed from SpriteOffset.Instance.BaseTime times the multiplier, not added
 * up over time, so changing the speed jumps straight to the new product's phase. The angle is
 * applied on top of the rotation captured in Start, and nothing rotates while no SpriteOffset
 * instance exists.
 */
using UnityEngine;

namespace Animator
{
public class RotationAnimator : MonoBehaviour
{
    public enum RotationDirection
    {
        Clockwise, // 時計回り
        CounterClockwise, // 反時計回り
    }

    [SerializeField] [Tooltip("回転方向")] RotationDirection _rotationDirection;

    [SerializeField]
    [Tooltip("1.0 で 1 回転/秒、2.0 で 2 回転/秒")]
    float _speedMultiplier = 1;

    private Quaternion _initialRotation;

    void Start()
    {
        _initialRotation = transform.rotation;
    }

    /// <summary>
    /// 回転させるときの速度を加算する。負をいれるとアニメーション停止する
    /// </summary>
    public void AddSpeed(float addValue)
    {
        _speedMultiplier += addValue;
    }

    /// <summary>
    /// 回転させるときの速度を設定する。負をいれるとアニメーション停止する
    /// </summary>
    public void SetSpeed(float setValue)
    {
        _speedMultiplier = setValue;
    }

    void FixedUpdate()
    {
        if (!SpriteOffset.Instance)
        {
            return;
        }

        float timeTotal = SpriteOffset.Instance.BaseTime * _speedMultiplier;
        // e.g. BaseTime 2.25 with multiplier 1 leaves 0.25, which is 90°; with multiplier 2 it
        // gives 4.5, leaving 0.5, which is 180°.
        float timeRemainder = timeTotal - Mathf.Floor(timeTotal);
        // Clockwise (enum value 0) uses a negative angle about forward; CounterClockwise uses a
        // positive one.
        float angle = timeRemainder * 360 * ((int)_rotationDirection == 0 ? -1f : 1f);
        transform.rotation = _initialRotation * Quaternion.AngleAxis(angle, Vector3.forward);
    }
}
}
