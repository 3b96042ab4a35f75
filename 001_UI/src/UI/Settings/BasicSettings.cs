/*
 * A settings page that binds toggle cells to stored settings and offers a progress reset.
 * InitializeAsync runs once: it fills any unassigned references by searching children by object
 * name, hooks the clear-save button and pushes stored values into the cells. OnPageOpen pushes
 * those values again each time the page is shown. A reset goes from the button to a confirmation
 * dialog on the settings view, then to an async delete that recovers a pending run, resets
 * progress and loads the title. _isProgressResetPending and the button's interactable state are
 * shared by the page-open and reset paths, so a reset in flight keeps the button disabled.
 */
using Cysharp.Threading.Tasks;
using Scene;
using System;
using System.Threading;
using UI.SelectableWindow.Cell;
using Utility.SaveData;
using GameState;
using RunHistory;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Settings
{
    public class BasicSettings : MonoBehaviour, ISettingsPage
    {
        [SerializeField]ToggleCell _toggleExitPauseBySummonActions;
        [SerializeField]ToggleCell _toggleExitPauseByMovement;
        [SerializeField] SettingToggleCell _toggleSendData;
        [SerializeField]SettingToggleCell _toggleAllowOverwriteOnDefault;
        [SerializeField] SettingToggleCell _toggleAllowUserCreatedCompanyNames;
        [SerializeField] Button _clearSaveButton;
        [SerializeField] SettingsView _settingsView;

        bool _isInitialized;
        bool _isProgressResetPending;


        public void OnPageOpen()
        {
            SyncValues();
            // The button is usable only with no GameStateManager instance and no reset in flight,
            // so reopening the page mid-reset keeps it disabled.
            if (_clearSaveButton)
                _clearSaveButton.interactable = !GameStateManager.Instance && !_isProgressResetPending;
        }

        public void OnPageClose()
        {

        }

        public UniTask InitializeAsync(CancellationToken cancellationToken)
        {
            // Later calls return at once, so the click listener is added only once.
            if (_isInitialized) return UniTask.CompletedTask;

            // The token is checked only here; every later step is synchronous, so nothing
            // afterwards observes cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            CacheReferences();
            _clearSaveButton?.onClick.AddListener(OpenDeleteSaveDataConfirmation);
            SyncValues();
            _isInitialized = true;
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Inspector assignments take priority; only fields that are still null are filled by the
        /// name search below.
        /// </summary>
        void CacheReferences()
        {
            if (_toggleExitPauseBySummonActions == null)
                _toggleExitPauseBySummonActions =
                    FindChildComponent<ToggleCell>("ToggleExitPauseBySummonActions");
            if (_toggleExitPauseByMovement == null)
                _toggleExitPauseByMovement =
                    FindChildComponent<ToggleCell>("ToggleExitPauseByMovement");
            if (_toggleAllowOverwriteOnDefault == null)
                _toggleAllowOverwriteOnDefault = FindChildComponent<SettingToggleCell>("SettingToggleCell");
            if (_clearSaveButton == null)
                _clearSaveButton = FindChildComponent<Button>("ButtonClearSave");
            if (_settingsView == null)
                _settingsView = GetComponentInParent<SettingsView>(true);
        }

        /// <summary>
        /// The search includes this object and inactive children. The first Transform with a
        /// matching name ends it, even if that object lacks T, in which case the result is null.
        /// </summary>
        T FindChildComponent<T>(string objectName) where T : Component
        {
            foreach (var transform in GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == objectName)
                    return transform.GetComponent<T>();
            }

            return null;
        }

        /// <summary>
        /// Each present cell gets the stored value and a setter callback; missing cells are
        /// skipped.
        /// </summary>
        void SyncValues()
        {
            _toggleExitPauseBySummonActions?.Initialize(
                ZalraliaSaveDataAccessor.GetExitPauseBySummonActions(),
                string.Empty,
                SetExitPauseBySummonActions);
            _toggleExitPauseByMovement?.Initialize(
                ZalraliaSaveDataAccessor.GetExitPauseByMovement(),
                string.Empty,
                SetExitPauseByMovement);
            _toggleSendData?.Initialize(Telemetry.TelemetryConsentProvider.IsEnabled, SetSendData);
            _toggleAllowOverwriteOnDefault?.Initialize(ZalraliaSaveDataAccessor.GetAllowOverwriteOnDefault(), SetAllowOverwriteOnDefault);
            _toggleAllowUserCreatedCompanyNames?.Initialize(ZalraliaSaveDataAccessor.GetAllowUserCreatedCompanyNames(), SetAllowUserCreatedCompanyNames);
        }

        static void SetExitPauseBySummonActions(bool value)
        {
            ZalraliaSaveDataAccessor.SetExitPauseBySummonActions(value);
        }

        static void SetExitPauseByMovement(bool value)
        {
            ZalraliaSaveDataAccessor.SetExitPauseByMovement(value);
        }

        void SetSendData(bool value)
        {
            // The consent provider is the only write here that reports failure.
            if (Telemetry.TelemetryConsentProvider.TrySetEnabled(value)) return;
            Debug.LogWarning("The analytics consent setting could not be saved; telemetry remains disabled.");
            // On failure the toggle is reset, without raising its change event, to the state the
            // provider actually holds. That keeps the UI from showing consent that was not stored,
            // and it does not re-enter this method.
            _toggleSendData?.SetIsOnWithoutNotify(Telemetry.TelemetryConsentProvider.IsEnabled);
        }

        static void SetAllowOverwriteOnDefault(bool value)
        {
            ZalraliaSaveDataAccessor.SetAllowOverwriteOnDefault(value);
        }

        static void SetAllowUserCreatedCompanyNames(bool value)
        {
            ZalraliaSaveDataAccessor.SetAllowUserCreatedCompanyNames(value);
        }

        void OpenDeleteSaveDataConfirmation()
        {
            // This check keeps the dialog from opening during a session; the delete repeats it
            // because a session can start while the dialog is open.
            if (GameStateManager.Instance)
            {
                Debug.LogWarning("Progress cannot be reset while an InGame session is active.");
                return;
            }
            _settingsView?.ShowConfirmation(
                "DeleteSaveDataConfirm", "ConfirmDelete",
                () => DeleteSaveDataAndReloadTitleAsync().Forget());
        }

        async UniTask DeleteSaveDataAndReloadTitleAsync()
        {
            // This also stops a second confirmation from starting a parallel reset.
            if (_isProgressResetPending || GameStateManager.Instance)
            {
                Debug.LogWarning("Progress reset was blocked while an InGame session is active.");
                return;
            }
            // The flag and the disabled button are set before the first await, so other clicks and
            // OnPageOpen see the reset as in progress. On success they stay set while the title
            // loads.
            _isProgressResetPending = true;
            if (_clearSaveButton) _clearSaveButton.interactable = false;
            try
            {
                await RunRecordingRuntime.RecoverPendingRunBeforeProgressResetAsync();
                // A session can start during the recovery await. Throwing here sends control to
                // the catch, which re-enables the button before any progress data is reset.
                if (GameStateManager.Instance)
                    throw new InvalidOperationException("An InGame session started while Progress reset was pending.");
                ZalraliaSaveDataAccessor.ResetProgressData();
                ZalraliaSceneManager.LoadTitle();
            }
            catch (Exception ex)
            {
                // The destroyed-object check is true once the component is gone, for example after
                // a scene load, so no state is restored on a dead object.
                if (!this) return;
                _isProgressResetPending = false;
                if (_clearSaveButton) _clearSaveButton.interactable = true;
                Debug.LogWarning($"Progress reset was stopped before mutation: {ex.Message}");
            }
        }

        void OnDestroy()
        {
            _toggleExitPauseBySummonActions?.OnValueChanged.RemoveListener(SetExitPauseBySummonActions);
            _toggleExitPauseByMovement?.OnValueChanged.RemoveListener(SetExitPauseByMovement);
            _toggleSendData?.OnValueChanged.RemoveListener(SetSendData);
            _toggleAllowOverwriteOnDefault?.OnValueChanged.RemoveListener(SetAllowOverwriteOnDefault);
            _toggleAllowUserCreatedCompanyNames?.OnValueChanged.RemoveListener(SetAllowUserCreatedCompanyNames);
            _clearSaveButton?.onClick.RemoveListener(OpenDeleteSaveDataConfirmation);
        }
    }
}
