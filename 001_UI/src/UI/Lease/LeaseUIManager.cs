/*
 * Manages the lease window. Initialize wires the open button and the optional close button, and
 * TryOpen is the one path that opens the window, whether from the button with the Manual reason or
 * from code with another reason. The LeaseWindow is created lazily on the first open once a
 * switcher is set. The dialogue text is then pointed at the key for the reason, and OnOpened
 * publishes the reason to subscribers. CanOpen adds one rule to the base check: a
 * ConveyorDepletionGuide open is allowed only while the switcher's current window is the inventory
 * window.
 */
using UnityEngine;
using UI.SelectableWindow.Managers;
using Utility.Localization;


using UI.SelectableWindow;
using Input.PlayerAction;
using R3;
using UnityEngine.UI;
using Lease;

namespace UI.Lease
{
    
    public class LeaseUIManager : WindowWithCellUIManager
    {
        [SerializeField] Button _openButton;
        [SerializeField] CanvasGroup _layoutCanvasGroup;
        [SerializeField] OpenButtonActivator _openButtonActivator;
        [SerializeField] Button _closeButton;
        [SerializeField] UnityEngine.Localization.Components.LocalizeStringEvent _dialogueLocalizer;

        LeaseManager _leaseManager;
        LandPurchaseInputManager _landPurchaseInputManager;
        readonly Subject<LeaseWindowOpenReason> _onOpened =
            new();

        public Observable<LeaseWindowOpenReason> OnOpened =>
            _onOpened;

        public void Initialize(LeaseManager leaseManager, WindowSwitcher switcher,
                               LandPurchaseInputManager landPurchaseInputManager)
        {
            _leaseManager = leaseManager;
            _landPurchaseInputManager = landPurchaseInputManager;
            SetSwitcher(switcher);
            _openButton.onClick.AddListener(OpenUI);
            // The close button is optional. Closing also deactivates this manager's object, and
            // TryOpen reactivates it.
            _closeButton?.onClick.AddListener(() =>
            {
                window?.Close();
                gameObject.SetActive(false);
            });
        }

        void OpenUI()
        {
            TryOpen(LeaseWindowOpenReason.Manual);
        }

        public bool TryOpen(LeaseWindowOpenReason reason)
        {
            if (!CanOpen(reason))
            {
                return false;
            }

            if (window == null)
            {
                CreateLeaseWindow();
            }
            // Creation does nothing until a switcher is set. Without a dialogue localizer only
            // Manual opens go ahead, so guide opens return false.
            if (window == null || !TryApplyDialogue(reason))
            {
                return false;
            }

            gameObject.SetActive(true);
            OpenWindow(_leaseManager.ChoiceCount);
            // Raised after OpenWindow, so subscribers such as the depletion guide see the window
            // already open.
            _onOpened.OnNext(reason);
            return true;
        }

        public bool CanOpen(LeaseWindowOpenReason reason)
        {
            if (!CanOpenWindow())
            {
                return false;
            }

            return reason != LeaseWindowOpenReason.ConveyorDepletionGuide ||
                   windowSwitcher.GetCurrent() is ISelectableWindows
                       .InventoryWindow;
        }

        bool TryApplyDialogue(LeaseWindowOpenReason reason)
        {
            // Unity's truth check: a missing or destroyed localizer counts as absent.
            if (!_dialogueLocalizer)
            {
                return reason == LeaseWindowOpenReason.Manual;
            }

            // Points the localized dialogue at the entry for the open reason and refreshes it
            // right away.
            _dialogueLocalizer.StringReference.TableEntryReference =
                LeaseWindowDialogueKeys.GetMessageKey(reason);
            _dialogueLocalizer.RefreshString();
            return true;
        }

        void CreateLeaseWindow()
        {
            if (!isSetSwitcher)
            {
                return;
            }
            // The `as` cast passes null when the assigned cell components are not
            // LeaseCellComponents.
            window = new LeaseWindow(_leaseManager, windowSwitcher, _layoutGroup,
                                     _layoutCanvasGroup, _leaseManager.ChoiceCount,
                                     _cellComponents as LeaseCellComponents,
                                     _openButtonActivator, this, _landPurchaseInputManager);
        }
    }
}
