/*
 * Manages a window made of cells that a subclass assigns to the window field. Start hides the cell
 * template and the window. OpenWindow runs the base check and then, only if the GameObject ended
 * up active, connects the input view and scroll rect and opens the window with the given cell
 * count. GetWindow performs the same input connection before handing out the window. On destroy,
 * the window's selection and action subscriptions are released, along with any gameplay input
 * block it holds.
 */
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.ISelectableWindows;
using Items.Inventory.Crafting;
using Items.ValueCountSettings;
using Utility.StringFormatter;
using Items.Craft;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Managers
{
    using UnityEngine;
    using UnityEngine.UI;

    public class WindowWithCellUIManager : WindowUIManagerBase
    {
        [SerializeField, UIInputCellTemplate] protected CellComponents _cellComponents;
        [SerializeField] protected LayoutGroup _layoutGroup;
        [SerializeField] UIInputView _inputView;
        [SerializeField] ScrollRect _inputScrollRect;

        protected WindowWithCells window;

        protected virtual void Start()
        {
            _cellComponents.gameObject.SetActive(false);
            HideWindow();
        }

        protected void HideWindow()
        {
            // The GameObject is deactivated first and then the window is closed; while no window
            // has been assigned, only the GameObject is hidden.
            gameObject.SetActive(false);
            window?.Close();
        }

        /// <summary>
        /// Input is wired and the window is opened only while the GameObject is active after the
        /// base check; an already open window is opened again so it shows the new content.
        /// </summary>
        public override void OpenWindow(int cellCount)
        {
            base.OpenWindow(cellCount);
            // When the base check leaves the object inactive, no input is wired and the window
            // stays closed.
            if (!gameObject.activeSelf) return;
            ConnectWindowInput();
            window?.Open(cellCount);
        }

        public virtual WindowWithCells GetWindow()
        {
            ConnectWindowInput();
            return window;
        }

        void ConnectWindowInput()
        {
            // Does nothing until a subclass has assigned a window.
            if (window == null) return;
            window.InitializeInput(_inputView);
            window.SetInputScrollRect(_inputScrollRect);
        }

        void OnDestroy()
        {
            ReleaseWindowInput();
        }

        protected void ReleaseWindowInput()
        {
            window?.UnSubscribeSelection();
            window?.UnSubscribeAllActions();
            // Only windows that block gameplay world input hold a block that needs releasing.
            if (window is GameplayWorldInputBlockingWindowWithCells gameplayWindow)
                gameplayWindow.ReleaseGameplayWorldInputBlock();
        }
    }
}
