/*
 * Forwards pointer enter and exit on the expanded preview to the owning overview view, so that
 * view can keep the preview shown while the pointer moves from a cell onto it. Until Initialize
 * sets an owner, both events do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI.PactHistory
{
    /// <summary>
    /// Overview 内の拡大表示が保留されたままポインターへ到達できるようにする。
    /// </summary>
    public sealed class PactHistoryOverviewPreviewHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private PactHistoryOverviewView _owner;

        /// <summary>
        /// Overview 側からホバー通知を受けるのを可能にする。
        /// </summary>
        public void Initialize(PactHistoryOverviewView owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// 拡大表示にポインターが入ったときに呼ばれる。
        /// </summary>
        /// <param name="eventData">ポインターイベントデータ。</param>
        public void OnPointerEnter(PointerEventData eventData)
        {
            _owner?.OnPreviewEntered();
        }

        /// <summary>
        /// 拡大表示からポインターが出たときに呼ばれる。
        /// </summary>
        /// <param name="eventData">ポインターイベントデータ。</param>
        public void OnPointerExit(PointerEventData eventData)
        {
            _owner?.OnPreviewExited();
        }
    }
}
