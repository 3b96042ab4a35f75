/*
 * Gives a grid window manager an optional composite window that follows the base window's open and
 * close calls. The window starts closed in Start, and each OpenWindow call forwards the cell count
 * to the composite window only when the base open left this object active.
 */
using UI.SelectableWindow.ISelectableWindows;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Managers
{
    public class CompositeGridWindowUIManager : WindowUIManagerBase
    {
        [SerializeField] protected LayoutGroup _layoutGroup;

        protected CompositeGridWindow compositeWindow;
        protected virtual void Start()
        {
            CloseWindow();
        }

        public override void OpenWindow(int cellCount)
        {
            base.OpenWindow(cellCount);
            // Skips the composite window when the base open did not activate this object, so it
            // never opens under a hidden manager.
            if (!gameObject.activeSelf) return;
            compositeWindow?.Open(cellCount);
        }

        public CompositeGridWindow GetCompositeWindow()
        {
            return compositeWindow;
        }
    }
}
