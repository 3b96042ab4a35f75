/*
 * Passes mouse-wheel events that this object receives on to the ScrollRect, only while that
 * ScrollRect is active and enabled; otherwise the event is dropped.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// ページ名だけのレイヤーで本文ScrollRectのマウスホイールを受け取る。
    /// 本文と配置境界をComponentを変えて分け直さない。
    /// </summary>
    public sealed class ScrollRectWheelForwarder : MonoBehaviour, IScrollHandler
    {
        [SerializeField] private ScrollRect _scrollRect;

        public void OnScroll(PointerEventData eventData)
        {
            if (_scrollRect && _scrollRect.isActiveAndEnabled)
                _scrollRect.OnScroll(eventData);
        }
    }
}
