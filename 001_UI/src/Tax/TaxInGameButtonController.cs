/*
 * Drives the in-game tax button. It shows either the button group or a not-unlocked label,
 * depending on whether the current game mode has unlocked taxes. When gameplay windows may open,
 * it also shows the name of the next tax slot's effect and that slot's start time. Initialize
 * finds the parts by name under the parent, wires the click and refreshes once. After that, Update
 * refreshes at most every 0.2 seconds of unscaled time, and each slot change triggers an extra
 * refresh.
 */
using Cysharp.Threading.Tasks;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace Tax
{
    public sealed class TaxInGameButtonController : MonoBehaviour
    {
        private TaxWindowController _window;
        private Button _button;
        private GameObject _buttonVisualRoot;
        private GameObject _notUnlockedRoot;
        private TextMeshProUGUI _taxNameTMP;
        private TextMeshProUGUI _nextTimeTMP;
        /// <summary>
        /// Unscaled time of the next polled refresh. It starts at 0, so the first Update refreshes
        /// at once.
        /// </summary>
        private float _nextRefreshAt;
        private const float RefreshInterval = 0.2f;
        private bool _initialized;

        public void Initialize(TaxWindowController window)
        {
            _window = window;
            // Inactive children are included, so a hidden button is still found.
            _button = GetComponentInChildren<Button>(true);
            _buttonVisualRoot = _button != null ? _button.gameObject : null;
            // Searching from the parent finds labels that are siblings of this object, and this
            // transform is used when there is no parent.
            var root = transform.parent != null ? transform.parent : transform;
            _notUnlockedRoot = TaxUIUtility.FindChildRecursive(root, "TMPNotUnlocked")?.gameObject;
            _taxNameTMP = TaxUIUtility.FindTMP(root, "ButtonTextTaxName");
            _nextTimeTMP = TaxUIUtility.FindTMP(root, "ButtonTextNextTime");
            // Refresh sets the text of these labels, so their localization events are turned off.
            TaxUIUtility.DisableLocalizeStringEvents(_taxNameTMP != null ? _taxNameTMP.transform : null);
            TaxUIUtility.DisableLocalizeStringEvents(_nextTimeTMP != null ? _nextTimeTMP.transform : null);
            // Unlock is checked again at click time because it may change between refreshes.
            // Removing the listeners first keeps a repeated Initialize from stacking click
            // handlers.
            if (_button != null) { _button.onClick.RemoveAllListeners(); _button.onClick.AddListener(() => { if (TaxUnlockPolicy.CanShowWindow(GameState.StaticStateHolders.CurrentGameMode.Get)) _window?.OpenInGameAsync().Forget(); }); }
            Refresh();
            // Subscribes only on the first Initialize. AddTo ties the subscription to the lifetime
            // of this component.
            if (!_initialized) { TaxSlotService.OnSlotsChanged.Subscribe(_ => Refresh()).AddTo(this); }
            _initialized = true;
        }

        private void Update()
        {
            // Unscaled time keeps the polling running while Time.timeScale is 0.
            if (Time.unscaledTime < _nextRefreshAt) return;
            _nextRefreshAt = Time.unscaledTime + RefreshInterval;
            Refresh();
        }

        private void Refresh()
        {
            var unlocked = TaxUnlockPolicy.CanShowWindow(GameState.StaticStateHolders.CurrentGameMode.Get);
            // The button is interactable only when taxes are unlocked and the gameplay-window
            // policy allows opening. When unlocked but blocked, the method returns below, so the
            // labels keep their previous text.
            var openInGame = unlocked && UI.InGameWindowOpenPolicy.CanOpenGameplayWindow();
            if (_notUnlockedRoot != null) _notUnlockedRoot.SetActive(!unlocked);
            if (_buttonVisualRoot != null) _buttonVisualRoot.SetActive(unlocked);
            if (_taxNameTMP != null) _taxNameTMP.gameObject.SetActive(unlocked);
            if (_nextTimeTMP != null) _nextTimeTMP.gameObject.SetActive(unlocked);
            if (_button != null)
                _button.interactable = openInGame;

            if (!openInGame)
                return;

            var stateManager = GameState.GameStateManager.Instance;
            // Without a state manager, 1800 seconds is used as the remaining time.
            var nextSlot = TaxSlotConstants.GetNextSlotIndex(stateManager != null ? stateManager.GetRemainingTime() : 1800f);
            // When there is no valid next slot, the plain Tax label and a dash are shown.
            if (TaxSlotConstants.IsValidSlotIndex(nextSlot) == false)
            {
                if (_taxNameTMP != null)
                    _taxNameTMP.text = LocalizedTextGetter.GetMessageData("Tax");

                if (_nextTimeTMP != null)
                    _nextTimeTMP.text = "-";
                return;
            }

            var slots = TaxSlotService.GetOrCreateSlots();

            if (_taxNameTMP != null)
                _taxNameTMP.text = TaxEffectRegistry.GetName(slots[nextSlot].EffectID);

            if (_nextTimeTMP != null)
                _nextTimeTMP.text = TaxSlotConstants.FormatTime(TaxSlotConstants.StartSeconds[nextSlot]);
        }
    }
}
