namespace Animator
{
    /// <summary>
    /// 回転方向。MoveRotationLoopコンポーネントで使用。
    /// </summary>
    public enum RotationDirection
    {
        /// <summary>時計回り</summary>
        Clockwise,
        /// <summary>反時計回り</summary>
        AntiClockwise,
    }
}
