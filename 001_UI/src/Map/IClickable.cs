/*
 * Layered click contracts. The base is a plain click, and the next layer also classifies its
 * effect as none, view-only or map-changing. A hold variant then adds per-update elapsed time and
 * a cancel call.
 */
namespace Map
{
    /// <summary>
    /// 最も基本的な、クリック挙動をできる型を示す
    /// </summary>
    public interface IClickable
    {
        public void Clicked();
    }

    public enum MapInteractionResult
    {
        None,
        ViewOnly,
        MapChanged
    }

    /// <summary>クリック時のインタラクション結果を示す。</summary>
    public interface IClassifiedClickable : IClickable
    {
        public MapInteractionResult InteractionResult { get; }
    }

    public interface IHoldClickable : IClassifiedClickable
    {
        public void HoldUpdated(float deltaTime);
        public void HoldCanceled();
    }
}
