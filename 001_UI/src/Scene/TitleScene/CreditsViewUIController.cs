/*
 * Shows and hides the credits panel by setting its CanvasGroup's alpha, interactability and
 * raycast blocking together, driven by the open and close buttons wired in Initialize. While the
 * panel is open it holds a registration with the shared cancel-input handler at window layer, so a
 * cancel press closes it; closing the panel or destroying the component disposes that
 * registration. Initialize must run before use, and it starts with both the credits panel and the
 * third-party notices panel hidden.
 */
using System;
using ObservableCollections;
using R3;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace Scene.TitleScene
{
    [RequireComponent(typeof(CanvasGroup))]
    public class CreditsViewUIController : MonoBehaviour
    {
        [SerializeField] private Button _buttonOpenCreditsView;
        [SerializeField] private Button _buttonCloseCreditsView;
        
        [SerializeField]
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Registration that routes cancel input to closing this panel; it is non-null only while
        /// the panel is open.
        /// </summary>
        private IDisposable _cancelTarget;

        [SerializeField]
        private CanvasGroup _canvasGroupThirdPartyNotices;

        /// <summary>
        /// Throws if the CanvasGroup is unassigned, before any listener is added.
        /// </summary>
        public void Initialize()
        {
            if (!_canvasGroup)
            {
                throw new InvalidOperationException("Credits CanvasGroup is missing.");
            }

            _buttonOpenCreditsView.onClick.AddListener(() =>
            {
                EnableCreditsView(true);
            });
            _buttonCloseCreditsView.onClick.AddListener(() =>
            {
                EnableCreditsView(false);
            });
            
            EnableCreditsView(false);
            HideThirdPartyNoticesView();
        }


        private void EnableCreditsView(bool isEnable)
        {
            _canvasGroup.interactable = isEnable;
            _canvasGroup.blocksRaycasts = isEnable;
            _canvasGroup.alpha = isEnable ? 1f : 0f;

            // Disposing the previous registration before assigning a new one means only one cancel
            // handler exists at a time, even when the panel is opened twice in a row.
            _cancelTarget?.Dispose();
            _cancelTarget = isEnable
                ? Input.PlayerAction.PlayerActionMap.Instance.CancelInput.Register(
                    _canvasGroup.transform,
                    IsCreditsViewVisible,
                    () => EnableCreditsView(false),
                    Input.PlayerAction.CancelTargetLayer.Window)
                : null;
        }

        /// <summary>
        /// Returns true only when the panel was visible and has now been closed, so the caller
        /// knows the cancel press was consumed.
        /// </summary>
        public bool TryHandleCancelSubAction()
        {
            if (!IsCreditsViewVisible())
            {
                return false;
            }

            EnableCreditsView(false);
            return true;
        }

        private void OnDestroy()
        {
            _cancelTarget?.Dispose();
        }

        private bool IsCreditsViewVisible()
        {
            // Visible means alpha above zero and blocking raycasts; a missing or destroyed group
            // returns false.
            return _canvasGroup != null && _canvasGroup.alpha > 0f && _canvasGroup.blocksRaycasts;
        }


        private void HideThirdPartyNoticesView()
        {
            _canvasGroupThirdPartyNotices.interactable = false;
            _canvasGroupThirdPartyNotices.blocksRaycasts = false;
            _canvasGroupThirdPartyNotices.alpha = 0f;
        }
    }
}
