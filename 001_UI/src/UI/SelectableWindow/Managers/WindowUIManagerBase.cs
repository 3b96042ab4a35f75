/*
 * Base for window managers: it stores the switcher given through SetSwitcher and decides whether
 * the window may open. OpenWindow activates the GameObject only when CanOpenWindow passes, and
 * CloseWindow deactivates it.
 */
using UI.SelectableWindow;

namespace UI.SelectableWindow.Managers
{
    using UnityEngine;

    public abstract class WindowUIManagerBase : MonoBehaviour
    {
        protected WindowSwitcher windowSwitcher;
        protected bool isSetSwitcher;

        /// <summary>
        /// Returns false by default, so windows are blocked whenever the gameplay open policy
        /// refuses; a subclass can override this to true to allow opening regardless.
        /// </summary>
        protected virtual bool CanOpenDuringGameEnd => false;

        public void SetSwitcher(WindowSwitcher setWindowSwitcher)
        {
            windowSwitcher = setWindowSwitcher;
            isSetSwitcher = true;
        }

        /// <summary>
        /// Opening is refused when no switcher is set yet, when the policy blocks and there is no
        /// override, when the object has been destroyed, or when it is already active.
        /// </summary>
        protected bool CanOpenWindow()
        {
            if (!isSetSwitcher) return false;

            if (!CanOpenDuringGameEnd && !InGameWindowOpenPolicy.CanOpenGameplayWindow()) return false;

            // 本体が未生成ならもう開かない
            if (!this || !gameObject) return false;

            // ターゲットが開いているなら開かない
            if (gameObject && gameObject.activeSelf) return false;

            return true;
        }

        public virtual void OpenWindow(int cellCount)
        {
            if (CanOpenWindow())
            {
                gameObject.SetActive(true);
            }
        }

        public virtual void CloseWindow()
        {
            gameObject.SetActive(false);
        }
    }
}
