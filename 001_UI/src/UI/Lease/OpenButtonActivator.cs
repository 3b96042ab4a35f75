/*
 * Shows and hides the lease window's open button through its CanvasGroup. Initialize leaves the
 * object active but invisible and non-interactive; Activate makes it visible and interactable,
 * plays a money sound and pops its first child in from above; Deactivate disables interaction and
 * the GameObject.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Sounds;
using Animator;
using UnityEngine;
using Utility;

namespace UI.Lease
{
    [RequireComponent(typeof(CanvasGroup))]
    public class OpenButtonActivator : MonoBehaviour
    {
        CanvasGroup _canvasGroup;
        Vector3 _defaultPosition;

        public void Initialize()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            _canvasGroup.alpha = 0;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
            // The object is kept active while hidden, so Activate can show it by changing only the
            // CanvasGroup.
            gameObject.SetActive(true);
            _defaultPosition = _canvasGroup.transform.localPosition;
        }

        public async UniTask Activate(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.alpha = 1;
            UISoundPlayer.Instance?.PlayMoneySE();

            // Requires the button to have at least one child; that child is what animates.
            var popupTarget = _canvasGroup.transform.GetChild(0);
            await ZalraliaTweenRunner.RunAsync(popupTarget, ct, () => UIAnimator.PopupFromAbove(popupTarget, Vector3.zero, 0.6f, 300));
        }

        public void Deactivate()
        {
            // Fetches the CanvasGroup itself, so it works even if Initialize never ran;
            // RequireComponent guarantees the component is present.
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();

            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
            gameObject.SetActive(false);
        }
    }
}
