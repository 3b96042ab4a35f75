/*
 * Shared debug panel. Configure receives a title and columns from a scene controller, clones a row
 * template for each column and a function button for each unit, and wires each button to run its
 * own unit. Visibility lives only in a CanvasGroup (alpha, interactable, raycast blocking), not in
 * the object's active state, so Update keeps running and Ctrl+Shift+Space can toggle the panel.
 * ResolveReferences runs once: it fills unassigned references by child path and registers the
 * close listener. Whenever debug commands are disabled, the panel is forced hidden.
 */
using System;
using System.Collections.Generic;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Input;
using TMPro;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace ObbeVo
{
    // DebugUIを表示・生成する共通View。列内のButtonはDebugUIExecutionColumnに保持された正しい対になるUnitだけを実行する。
    [RequireComponent(typeof(RectTransform))]
    public sealed class DebugUITemplateController : MonoBehaviour
    {
        [SerializeField]
        private UIInputView _generationView;
        /// <summary>
        /// Holds only the rows cloned by CreateColumn. ClearCreatedRows destroys these and leaves
        /// the template alone, so Configure can rebuild the menu repeatedly.
        /// </summary>
        private readonly List<GameObject> _createdRows = new List<GameObject>();
        private const string DefaultMissingReferenceMessage = "Debug UI reference is missing.";
        private const string DebugCommandDisabledMessage = "Debug commands are disabled in this build.";
        /// <summary>
        /// Read from _generationView each time it is used. Every cloned row and button is created
        /// with this owner through UIInputFactory.
        /// </summary>
        private UIInputOwner GenerationOwner => _generationView.GenerationOwner;

        [SerializeField]
        private TextMeshProUGUI _titleText;
        [SerializeField]
        private TextMeshProUGUI _executionResultText;
        [SerializeField]
        private Button _closeButton;
        [SerializeField]
        private LayoutGroup _layoutGroup;
        [SerializeField]
        private GameObject _rowTemplate;

        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Set at the end of ResolveReferences; later calls return at once, so the lookups and the
        /// close listener happen only once.
        /// </summary>
        private bool _isInitialized;

        private void Awake()
        {
            ResolveReferences();

            // Disabling the component here also stops Update. Configure still hides the panel if
            // it is called later.
            if (!BuildDefinition.IsDebugCommandEnabled())
            {
                SetVisible(false);
                enabled = false;
                return;
            }

            // Starts hidden; the only call that can pass true to SetVisible is ToggleVisible,
            // which runs from the keyboard shortcut.
            SetVisible(false);
        }

        private void OnDestroy()
        {
            if (_closeButton)
            {
                _closeButton.onClick.RemoveListener(Close);
            }
        }

        private void Update()
        {
            // Checked every frame, so an open panel is hidden if debug commands become disabled.
            if (!BuildDefinition.IsDebugCommandEnabled())
            {
                SetVisible(false);
                return;
            }

            if (IsToggleShortcutPressed())
            {
                ToggleVisible();
            }
        }

        // 表示対象のシーンControllerから、タイトルと生成済みUnit列を受け取る。
        public void Configure(
            string title,
            IEnumerable<DebugUIExecutionColumn> executionColumns)
        {
            // Safe to call again, because ResolveReferences returns immediately after its first
            // run.
            ResolveReferences();

            if (!BuildDefinition.IsDebugCommandEnabled())
            {
                ClearCreatedRows();
                SetExecutionResult(DebugCommandDisabledMessage);
                SetVisible(false);
                return;
            }

            SetTitle(title);
            BuildMenu(executionColumns);
            // After every rebuild the panel stays hidden until the shortcut is pressed.
            SetVisible(false);
        }

        // 固定テンプレートの参照をキャッシュし、閉じる操作の購読を一度だけ登録する。
        private void ResolveReferences()
        {
            if (_isInitialized)
            {
                return;
            }

            // Child paths are searched under ImageBG when it exists, otherwise directly under this
            // transform. Each lookup runs only for a reference left unassigned in the Inspector,
            // and a missing path leaves it null.
            var imageBackgroundTransform = transform.Find("ImageBG");
            var searchRoot = imageBackgroundTransform ? imageBackgroundTransform : transform;

            if (_titleText == null)
            {
                _titleText = searchRoot.Find("TMP")?.GetComponent<TextMeshProUGUI>();
            }

            if (_executionResultText == null)
            {
                _executionResultText = searchRoot.Find("ExecutionResult/TMPResult")?.GetComponent<TextMeshProUGUI>();
            }

            if (_closeButton == null)
            {
                _closeButton = searchRoot.Find("ButtonSquare")?.GetComponent<Button>();
            }

            if (_layoutGroup == null)
            {
                _layoutGroup = searchRoot.Find("LayoutCol")?.GetComponent<LayoutGroup>();
            }

            if (_rowTemplate == null)
            {
                _rowTemplate = searchRoot.Find("LayoutCol/LayoutRow")?.gameObject;
            }

            // A CanvasGroup is added when none exists, because SetVisible does nothing without
            // one.
            _canvasGroup = GetComponent<CanvasGroup>();
            if (!_canvasGroup)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            if (_closeButton)
            {
                // Added only once because of the _isInitialized guard; OnDestroy removes it.
                _closeButton.onClick.AddListener(Close);
            }

            _isInitialized = true;
        }

        // 共通テンプレートをHeader列ごとに複製し、各列に登録されたUnitだけを正しいButtonへ結ぶ。
        private void BuildMenu(IEnumerable<DebugUIExecutionColumn> executionColumns)
        {
            if (!_layoutGroup || !_rowTemplate)
            {
                SetExecutionResult(DefaultMissingReferenceMessage);
                Debug.LogError(DefaultMissingReferenceMessage, this);
                return;
            }

            // Old rows are cleared before the null check, so passing null columns leaves an empty
            // menu.
            ClearCreatedRows();

            if (executionColumns == null)
            {
                return;
            }

            // The template is active only while it is being cloned. The finally block deactivates
            // it again, even if a column throws, so the template never shows as a row of its own.
            _rowTemplate.SetActive(true);
            try
            {
                foreach (var executionColumn in executionColumns)
                {
                    if (executionColumn != null)
                    {
                        CreateColumn(executionColumn);
                    }
                }
            }
            finally
            {
                _rowTemplate.SetActive(false);
            }
        }

        // LayoutRowを複製し、Header欄へ列名、列・行ボタンへ登録済みUnitの実行を結び付ける。
        private void CreateColumn(DebugUIExecutionColumn column)
        {
            var row = UIInputFactory.Create(
                GenerationOwner,
                _rowTemplate,
                _layoutGroup.transform,
                false);
            // The clone is named after the column header; rows are tracked through _createdRows,
            // not by name.
            row.name = "DebugUIColumn_" + column.Header;
            _createdRows.Add(row);
            row.SetActive(true);

            var headerText = row.transform.Find("TMPButton")?.GetComponent<TextMeshProUGUI>();
            if (headerText)
            {
                headerText.text = column.Header;
            }

            // Each cloned row has its own ButtonDebugFunc, which serves as the template for that
            // column's unit buttons. If it is missing, the row keeps only its header.
            var funcButtonTemplate = row.transform.Find("ButtonDebugFunc")?.GetComponent<Button>();
            if (!funcButtonTemplate)
            {
                Debug.LogError("Debug UI function button is missing.", row);
                return;
            }

            // Same pattern as the row template: active only while cloning, restored in finally.
            funcButtonTemplate.gameObject.SetActive(true);
            try
            {
                foreach (var unit in column.Units)
                {
                    if (unit != null)
                    {
                        CreateButton(unit, funcButtonTemplate);
                    }
                }
            }
            finally
            {
                funcButtonTemplate.gameObject.SetActive(false);
            }
        }

        // 函数ボタンを複製し、同じ列ビルダーに登録された既知Unit型の実行へ対応づける。
        private void CreateButton(
            DebugUIExecutionUnit unit,
            Button buttonTemplate)
        {
            // Parented to the template's parent, so unit buttons sit next to it inside the same
            // row.
            var funcButton = UIInputFactory.Create<Button>(
                GenerationOwner,
                buttonTemplate,
                buttonTemplate.transform.parent,
                false);
            funcButton.name = "ButtonDebugFunc_" + unit.ButtonText;

            funcButton.gameObject.SetActive(true);

            var funcText = funcButton.transform.Find("TMPFuncName")?.GetComponent<TextMeshProUGUI>();
            if (funcText)
            {
                funcText.text = unit.ButtonText;
            }

            // The lambda captures this unit and this button, so each button only ever runs its own
            // unit.
            funcButton.onClick.AddListener(() => ExecuteUnitAsync(unit, funcButton).Forget());
        }

        // 現在作成中の共通ボタン行だけを破棄し、テンプレートと外部参照を保持する。
        private void ClearCreatedRows()
        {
            foreach (var createdRow in _createdRows)
            {
                if (createdRow)
                {
                    Destroy(createdRow);
                }
            }

            _createdRows.Clear();
        }

        // Unitの完了を共通UIで待ち、結果またはキャンセルをDebugUIの結果欄に表示する。
        private async UniTaskVoid ExecuteUnitAsync(DebugUIExecutionUnit unit, Button button)
        {
            if (!BuildDefinition.IsDebugCommandEnabled())
            {
                SetExecutionResult(DebugCommandDisabledMessage);
                SetVisible(false);
                return;
            }

            // Cancelled when this component is destroyed, for example by a scene unload during a
            // run; the unit then ends in the canceled branch.
            using var lifetimeCancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                this.GetCancellationTokenOnDestroy());
            var ct = lifetimeCancellation.Token;
            // Disabled for the whole run so repeated clicks cannot start the same unit twice.
            // Finally re-enables it if the button still exists.
            button.interactable = false;
            // Shows the button text with "..." appended while the unit is awaited.
            SetExecutionResult(unit.ButtonText + "...");

            try
            {
                var result = await unit.ExecuteAsync(ct);
                SetExecutionResult(result.Message);
            }
            catch (System.OperationCanceledException)
            {
                SetExecutionResult(unit.ButtonText + " canceled.");
            }
            catch (Exception exception)
            {
                // Shows the button text, then the exception type name and message on a second
                // line; the exception is also logged.
                SetExecutionResult(
                    unit.ButtonText
                    + " failed.\n"
                    + exception.GetType().Name
                    + ": "
                    + exception.Message);
                Debug.LogException(exception, this);
            }
            finally
            {
                if (button)
                {
                    button.interactable = true;
                }
            }
        }

        // 共通Closeボタンで全シーン共通DebugUIを閉じる。
        private void Close()
        {
            SetVisible(false);
        }

        // 共通DebugUIの表示・非表示を切り替える。
        private void ToggleVisible()
        {
            // Shows the panel when alpha is 0 or below and hides it otherwise. With no CanvasGroup
            // the argument is true, but SetVisible ignores it.
            SetVisible(!_canvasGroup || _canvasGroup.alpha <= 0f);
        }

        // Debugボタンの成否ではなく、DebugUI自身がどの表示・操作状態かをCanvasGroupで保持する。
        private void SetVisible(bool isVisible)
        {
            if (!_canvasGroup)
            {
                return;
            }

            _canvasGroup.alpha = isVisible ? 1f : 0f;
            _canvasGroup.interactable = isVisible;
            _canvasGroup.blocksRaycasts = isVisible;
        }

        // Unit完了文、またはキャンセル・失敗状態を、固定テンプレート下部の結果文へ反映する。
        private void SetExecutionResult(string message)
        {
            if (_executionResultText)
            {
                _executionResultText.text = message;
            }
        }

        // シーン固有のDebugUIタイトルを、共通テンプレートの表示文へ反映する。
        private void SetTitle(string title)
        {
            if (_titleText)
            {
                _titleText.text = title;
            }
        }

        // リリースビルド側の条件分岐なしで、全ビルドのDebugUI開閉ショートカットを判定する。
        private static bool IsToggleShortcutPressed()
        {
            // Returns false while KeyConfigInputCapturePolicy reports that input is suppressed.
            if (KeyConfigInputCapturePolicy.IsInputSuppressed)
            {
                return false;
            }

            // Null when no keyboard device is present.
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null)
            {
                return false;
            }

            var isCtrlPressed = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            var isShiftPressed = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;

            // Either Ctrl and either Shift must be held, and Space must go down this frame, so
            // holding the keys toggles only once.
            return isCtrlPressed && isShiftPressed && keyboard.spaceKey.wasPressedThisFrame;
        }
    }
}
