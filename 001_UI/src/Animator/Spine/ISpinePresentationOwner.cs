namespace Animator.Spine
{
    /// <summary>
    /// Spineキャラの表示を所有するオブジェクト向けIF。
    /// </summary>
    public interface ISpinePresentationOwner
    {
        /// <summary>Spineの表示を紐付ける。</summary>
        void BindSpinePresentation();
    }
}
