/*
 * Shows a target object only while the pointer is over this UI element. The target is hidden on
 * Awake, on pointer exit and when this component is disabled, so it does not stay visible after
 * the element goes inactive. A missing target turns every call into a no-op.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI.Information.Hover
{
    /// <summary>
    /// ホバー中に指定オブジェクトをアクティブ/非アクティブする共通切り替え制御。
    /// </summary>
    public sealed class PointerHoverActiveState : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private GameObject _target;

        public GameObject Target => _target;

        private void Awake()
        {
            SetTargetActive(false);
        }

        private void OnDisable()
        {
            SetTargetActive(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            SetTargetActive(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SetTargetActive(false);
        }

        private void SetTargetActive(bool active)
        {
            if (_target)
            {
                _target.SetActive(active);
            }
        }
    }
}
