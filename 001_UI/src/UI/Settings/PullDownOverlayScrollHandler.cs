/*
 * Relays mouse wheel input from a pull-down's overlay to the PullDownCell it is bound to. It
 * reports the outcome to the input coordinator and marks the event used when the cell handled it.
 * Bind must be called before wheel input can have any effect.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UI.Interaction;

namespace UI.Settings
{
    internal sealed class PullDownOverlayScrollHandler : MonoBehaviour, IScrollHandler, IUIWheelOperation
    {
        private PullDownCell _owner;

        public void Bind(PullDownCell owner)
        {
            _owner = owner;
        }

        /// <summary>Forwards the wheel delta to the owning PullDownCell.</summary>
        public UIOperationResult TryScroll(PointerEventData eventData)
        {
            // Unity's null check also treats a destroyed owner as missing.
            if (!_owner)
            {
                return UIOperationResult.NotApplicable;
            }

            return _owner.ScrollFromOverlay(eventData.scrollDelta.y);
        }

        public void OnScroll(PointerEventData eventData)
        {
            UIOperationResult result = TryScroll(eventData);
            UIInputCoordinator.Current?.RecordScrollReceipt(eventData, result);
            // Events no owner applies to are left unused, so other handlers can still act on them.
            if (result != UIOperationResult.NotApplicable)
            {
                eventData.Use();
            }
        }
    }
}
