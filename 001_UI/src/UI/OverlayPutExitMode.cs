/*
 * Keeps the labels and key prompts of the exit-placing overlay in step with the current locale and
 * key bindings. Initialize runs once: it fills every text, subscribes to key-configuration changes
 * so that only the command cells are redone, and then hides the overlay. While enabled, the
 * component also listens for locale changes. When it is re-enabled after initialization it
 * refreshes all texts, which picks up any locale change made while it was hidden and unsubscribed.
 */
using R3;
using TMPro;
using UI.ManualUI;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.SaveData;
using Utility.StringFormatter;

namespace UI
{
    public sealed class OverlayPutExitMode : MonoBehaviour
    {
        [SerializeField] private TMP_Text _headerTitle;
        [SerializeField] private TMP_Text _manualPut;
        [SerializeField] private TMP_Text _manualConnectLastExit;
        [SerializeField] private TMP_Text _manualCancel;
        [SerializeField] private ManualCommandCell _manualPutCommand;
        [SerializeField] private ManualCommandCell _manualConnectLastExitCommand;
        [SerializeField] private ManualCommandCell _manualCancelCommand;

        private bool _isInitialized;

        public void Initialize()
        {
            // Repeated calls return at once, so the key-config subscription is never added twice.
            if (_isInitialized)
                return;

            _isInitialized = true;
            RefreshTexts();

            // AddTo ties the subscription to this component's lifetime rather than to enable
            // state, so command prompts keep updating while the overlay is hidden.
            ZalraliaSaveDataAccessor.OnKeyConfigChanged
                .Subscribe(_ => RefreshCommands())
                .AddTo(this);

            // Hiding comes after the texts are filled; if the object was active, this runs
            // OnDisable and drops the locale handler until the overlay is shown again.
            SetVisible(false);
        }

        private void RefreshCommands()
        {
            // Each cell gets the display form of one action tag from ActionTagReplacer; the cancel
            // prompt uses the switchMode action.
            _manualPutCommand.SetCommand(ActionTagReplacer.ConvertActionTag("<action/mainAction>"));
            _manualConnectLastExitCommand.SetCommand(ActionTagReplacer.ConvertActionTag("<action/connectLastExit>"));
            _manualCancelCommand.SetCommand(ActionTagReplacer.ConvertActionTag("<action/switchMode>"));
        }

        public void SetVisible(bool isVisible)
        {
            // Returns early when the active state already matches the request.
            if (gameObject.activeSelf == isVisible)
                return;

            gameObject.SetActive(isVisible);
        }

        private void OnEnable()
        {
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
            // The handler is attached even before Initialize, but this direct refresh only happens
            // once the texts have been set up.
            if (_isInitialized)
            {
                RefreshTexts();
            }
        }

        private void OnDisable()
        {
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        }

        private void OnSelectedLocaleChanged(UnityEngine.Localization.Locale _)
        {
            RefreshTexts();
        }

        private void RefreshTexts()
        {
            // A locale change redoes the command cells as well as the four labels.
            RefreshCommands();
            SetLocalizedText(_headerTitle, "PutExitModeHeader");
            SetLocalizedText(_manualPut, "PutExitModeManualPut");
            SetLocalizedText(_manualConnectLastExit, "ManualConnectLastExit");
            SetLocalizedText(_manualCancel, "PutExitModeManualCancel");
        }

        private static void SetLocalizedText(TMP_Text target, string key)
        {
            // A missing text reference is skipped so that one unassigned field does not stop the
            // others from being filled.
            if (!target)
                return;

            var raw = LocalizedTextGetter.GetMessageData(key);
            // Table links in the fetched message are replaced before the text is shown.
            target.text = TableLinkReplacer.ReplaceAllLinks(raw);
        }
    }
}
