/*
 * Builds and runs the key-rebinding settings page. For every action in a fixed display order, it
 * spawns one keyboard row and one gamepad row from a hidden template, and it shows only one of the
 * two lists at a time. All rows share one input-capture host, so the page cancels and drains any
 * pending capture when it closes or is disabled, and aborts it on destroy. While the page shows a
 * mode, the player action map is narrowed to that device family. Closing the page re-enables every
 * device and rebuilds the action tag mappings. Initialization runs once and must come before
 * OnPageOpen, which relies on the spawned rows.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Input;
using Input.PlayerAction;
using UI;
using UI.Interaction;
using UI.Settings;
using Utility.SaveData;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.StringFormatter;

namespace Scene.TitleScene
{
    public class KeyConfigViewUIController : MonoBehaviour, ISettingsPage
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private UIInputView _inputView;
        [SerializeField] private Button _buttonDefaultKeyConfig;
        [SerializeField] private KeyConfigItem _targetKeyConfigItemPrefab;
        [SerializeField] private Button _buttonKeyboardMode;
        [SerializeField] private Button _buttonGamepadMode;

        // 項目の親（ScrollViewのContentそのもの）とScrollViewオブジェクト
        [SerializeField] private Transform _keyboardItemsRoot;
        [SerializeField] private Transform _gamepadItemsRoot;
        [SerializeField] private GameObject _keyboardScrollView;
        [SerializeField] private GameObject _gamepadScrollView;

        // 画面表示順だけをここで固定する。
        private static readonly GameActions[] KEY_CONFIG_DISPLAY_ORDER =
        {
            GameActions.MainAction,
            GameActions.SubAction,
            GameActions.UpMoveAction,
            GameActions.DownMoveAction,
            GameActions.LeftMoveAction,
            GameActions.RightMoveAction,
            GameActions.SelectBackAction,
            GameActions.SelectNextAction,
            GameActions.ConfirmAction,
            GameActions.CancelAction,
            GameActions.CancelSubAction,
            GameActions.RollAction,
            GameActions.PauseAction,
            GameActions.SleepAction,
            GameActions.RotateClockwiseAction,
            GameActions.AntiRotateClockwiseAction,
            GameActions.CopyAction,
            GameActions.PasteAction,
            GameActions.SuppressSnapAction,
            GameActions.SuppressConveyorDragAction,
            GameActions.SwitchScreenModeAction,
            GameActions.ShowConveyorFlowAction,
            GameActions.StraightPlacementAction,
            GameActions.SwitchOverwriteAction,
            GameActions.ConnectToLastTransporterExitAction,
            GameActions.SwitchModeAction,
            GameActions.DropMomokoAction,
            GameActions.OpenPactHistoryAction,
            GameActions.OpenMapAction,
            GameActions.EncyclopediaAction,
            GameActions.OpenStatsAction,
            GameActions.ToggleMapTabAction,
            GameActions.ToggleAssetsTabAction,
            GameActions.ToggleReservedTabAction,
            GameActions.ToggleHintsTabAction,
            GameActions.MeetingAdvanceAction,
            GameActions.MeetingSkipAction,
            GameActions.MeetingBacklogAction,
            GameActions.DigitOneAction,
            GameActions.DigitTwoAction,
            GameActions.DigitThreeAction,
            GameActions.DigitFourAction,
            GameActions.DigitFiveAction,
            GameActions.DigitSixAction,
            GameActions.DigitSevenAction,
            GameActions.DigitEightAction,
            GameActions.DigitNineAction,
            GameActions.DigitZeroAction,
            GameActions.DigitEx1Action,
        };

        // 生成したアイテムを保持（モード切替時にActive切替するため）
        private readonly List<KeyConfigItem> _keyboardItemList = new List<KeyConfigItem>();
        private readonly List<KeyConfigItem> _gamepadItemList = new List<KeyConfigItem>();

        // 現在のモード
        private KeyConfigMode _currentMode;
        /// <summary>
        /// The same host is handed to every row of both modes, which lets the page cancel whatever
        /// capture is running from a single place.
        /// </summary>
        private readonly KeyConfigInputCaptureHost _inputCaptureHost = new KeyConfigInputCaptureHost();

        /// <summary>
        /// Set only at the end of Initialize. Until then, EnableKeyConfigView skips the device
        /// reset and tag rebuild, and a repeated Initialize returns early, so listeners are not
        /// wired twice and rows are not spawned twice.
        /// </summary>
        private bool _bIsInitialized = false;

        private void Initialize()
        {
            if (_bIsInitialized)
            {
                return;
            }

            _buttonDefaultKeyConfig.onClick.AddListener(ResetKeyConfig);
            _buttonKeyboardMode.onClick.AddListener(() => SwitchMode(KeyConfigMode.Keyboard));
            _buttonGamepadMode.onClick.AddListener(() => SwitchMode(KeyConfigMode.Gamepad));

            InstantiateItems();
            // This hides the page before its first open. Because _bIsInitialized is still false
            // here, the call only changes the canvas group, so the all-devices reset is made
            // explicitly on the next line.
            EnableKeyConfigView(false);
            PlayerActionMap.Instance.SetAllDevicesEnabled();

            _bIsInitialized = true;
            return;
        }

        /// <summary>
        /// Finishes synchronously: an already cancelled token throws before any setup; otherwise
        /// the returned task is already complete.
        /// </summary>
        public UniTask InitializeAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Initialize();
            return UniTask.CompletedTask;
        }

        public void OnPageOpen()
        {
            // The mode is reapplied first so the single-device restriction is back in place, since
            // the previous close re-enabled all devices.
            ApplyModeView();
            EnableKeyConfigView(true);
        }

        public void OnPageClose()
        {
            // Any rebinding still waiting for input is cancelled and drained before the page hides
            // and the device set is widened again.
            _inputCaptureHost.CancelActiveAndDrain();
            EnableKeyConfigView(false);
        }

        private void InstantiateItems()
        {
            // テンプレート自体は絶対にActiveにしない
            _targetKeyConfigItemPrefab.gameObject.SetActive(false);

            // For N actions this creates 2N rows; each pair shares the action but differs in mode
            // and parent, and both lists keep the display order.
            foreach (var action in KEY_CONFIG_DISPLAY_ORDER)
            {
                // --- Keyboard用 ---
                var keyboardItem = UIInputFactory.Create<KeyConfigItem>(
                    _inputView.GenerationOwner,
                    _targetKeyConfigItemPrefab,
                    _keyboardItemsRoot,
                    item =>
                    {
                        item.ConfigureInput(_inputView);
                        item.Initialize(action, KeyConfigMode.Keyboard, _inputCaptureHost);
                    });
                _keyboardItemList.Add(keyboardItem);

                // --- Gamepad用 ---
                var gamepadItem = UIInputFactory.Create<KeyConfigItem>(
                    _inputView.GenerationOwner,
                    _targetKeyConfigItemPrefab,
                    _gamepadItemsRoot,
                    item =>
                    {
                        item.ConfigureInput(_inputView);
                        item.Initialize(action, KeyConfigMode.Gamepad, _inputCaptureHost);
                    });
                _gamepadItemList.Add(gamepadItem);
            }

            // テンプレートを最後に非表示
            _targetKeyConfigItemPrefab.gameObject.SetActive(false);

            // Shows only the list for the starting mode, which is the enum's default value until a
            // mode button is pressed.
            ApplyModeView();
        }
        
        private void SwitchMode(KeyConfigMode mode)
        {
            _currentMode = mode;
            ApplyModeView();
        }

        /// <summary>
        /// The button for the mode on screen is made non-interactable. For example, in Gamepad mode
        /// the gamepad list is visible, only the keyboard button can be pressed, and only gamepad
        /// devices feed the action map.
        /// </summary>
        private void ApplyModeView()
        {
            _keyboardScrollView.SetActive(_currentMode == KeyConfigMode.Keyboard);
            _gamepadScrollView.SetActive(_currentMode == KeyConfigMode.Gamepad);

            _buttonKeyboardMode.interactable = _currentMode != KeyConfigMode.Keyboard;
            _buttonGamepadMode.interactable = _currentMode != KeyConfigMode.Gamepad;

            if (_currentMode == KeyConfigMode.Keyboard)
            {
                PlayerActionMap.Instance.SetKeyboardMouseOnly();
            }
            else
            {
                PlayerActionMap.Instance.SetGamepadOnly();
            }
        }
        
        private void EnableKeyConfigView(bool isEnable)
        {
            _canvasGroup.interactable = isEnable;
            _canvasGroup.blocksRaycasts = isEnable;
            _canvasGroup.alpha = isEnable ? 1f : 0f;
            // Skipped during the first hide inside Initialize. On later closes it undoes the
            // restriction set by ApplyModeView and rebuilds the action tag mappings.
            if (!isEnable && _bIsInitialized)
            {
                PlayerActionMap.Instance.SetAllDevicesEnabled();
                ActionTagReplacer.RemakeActionTagMappings();
            }
        }

        private void OnDisable()
        {
            // Covers the object being disabled without OnPageClose, so no capture stays active on
            // a hidden page.
            _inputCaptureHost.CancelActiveAndDrain();
        }

        private void OnDestroy()
        {
            // On destroy the shared capture is aborted rather than drained.
            _inputCaptureHost.AbortForTerminalTransition();
        }

        /// <summary>
        /// Resets the saved bindings for the current mode only, then refreshes that mode's rows;
        /// rows of the other mode keep their text.
        /// </summary>
        private void ResetKeyConfig()
        {
            ZalraliaSaveDataAccessor.ResetKeyConfig(_currentMode);

            foreach (var item in _currentMode == KeyConfigMode.Keyboard
                         ? _keyboardItemList
                         : _gamepadItemList)
            {
                item.UpdateText();
            }
        }
    }
}
