/*
 * Shows or hides the land-summary panel of a special mission by setting the alpha, interactivity
 * and raycast blocking of its CanvasGroup, rather than by deactivating the object. While shown,
 * the panel is registered with the office cancel router. Every time a land becomes visible,
 * through Enable(true) or through new data on a visible panel, it is recorded with the
 * encyclopedia discovery service.
 */
using System.Collections.Generic;
using Map.Initializer;
using UnityEngine;
using UnityEngine.UI;
using UI.OfficeUI.Cell;

namespace UI.OfficeUI
{
    [RequireComponent(typeof(CanvasGroup))]
    public class SpecialMissionCheckLandUIController : MonoBehaviour, IOfficeCancelSubActionTarget
    {

        [SerializeField] private List<Button> _buttonClose;
        private CanvasGroup _canvasGroup;

        [SerializeField] private InitialGridSummary _gridSummary;
        private OfficeCancelSubActionRouter _cancelSubActionRouter;
        private bool _isInitialized;
        private InitialPointData _initialPointData;

        private void Start()
        {
            // Initialize also runs from SetInitialPointData, which may be called before Start;
            // later calls only update the router.
            Initialize(OfficeCancelSubActionRouter.Current);
        }

        public void Initialize(OfficeCancelSubActionRouter cancelSubActionRouter = null)
        {
            // A null argument keeps the router already set, so a call without a router does not
            // remove it.
            _cancelSubActionRouter = cancelSubActionRouter ?? _cancelSubActionRouter;
            if (_isInitialized) return;

            _canvasGroup = GetComponent<CanvasGroup>();

            // With no close buttons it returns before marking itself initialized, so the summary
            // is not initialized and later calls repeat these steps.
            if (_buttonClose.Count <= 0)
                return;

            foreach (var button in _buttonClose)
            {
                // Removes any listeners already on the button before adding the close handler.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => Enable(false));
            }

            _gridSummary?.Initialize();
            // Starts hidden but active, so later visibility changes go through the CanvasGroup
            // alone.
            Enable(false);
            gameObject.SetActive(true);

            _isInitialized = true;
        }

        /// <summary>
        /// Toggles visibility and input together, and registers or unregisters with the cancel
        /// router to match.
        /// </summary>
        public void Enable(bool isEnable)
        {
            _canvasGroup.interactable = isEnable;
            _canvasGroup.blocksRaycasts = isEnable;
            _canvasGroup.alpha = isEnable ? 1 : 0;
            _cancelSubActionRouter?.SetActive(this, isEnable);
            if (isEnable)
                RecordDisplayedLand();
        }

        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            Enable(false);
        }
        
        public void SetInitialPointData(InitialPointData initialPointData)
        {
            Initialize();
            _gridSummary.SetByInitialPointData(initialPointData);
            _initialPointData = initialPointData;
            // Alpha above zero means the panel is shown, so new data seen while it is open is
            // recorded at once.
            if (_canvasGroup.alpha > 0f)
                RecordDisplayedLand();
        }

        private void RecordDisplayedLand()
        {
            // Records nothing until data has been set and the summary is active in the hierarchy.
            if (!_gridSummary || !_gridSummary.gameObject.activeInHierarchy || _initialPointData == null)
                return;

            Utility.SaveData.EncyclopediaDiscoveryService.InitialLandSummary(_initialPointData);
        }

        private void OnDisable()
        {
            _cancelSubActionRouter?.SetActive(this, false);
        }

        private void OnDestroy()
        {
            _cancelSubActionRouter?.SetActive(this, false);
        }
    }
}
