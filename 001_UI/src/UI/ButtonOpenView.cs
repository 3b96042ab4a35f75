/*
 * Wires optional open and close buttons so that, from Awake on, each click shows or hides this
 * view's GameObject and plays the confirm sound, passing true when opening and false when closing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// ボタンで画面の開閉が行われるビューの基底クラス
    /// </summary>
    public class ButtonOpenView : MonoBehaviour
    {
        /// <summary>
        /// 開くボタン
        /// </summary>
        [SerializeField] private Button openButton;
        /// <summary>
        /// 閉じるボタン
        /// </summary>
        [SerializeField] private Button closeButton;
        protected Button OpenButton => openButton;
        protected Button CloseButton => closeButton;
        /// <summary>
        /// A subclass that overrides Awake must call base.Awake, or neither button gets its
        /// listener.
        /// </summary>
        protected virtual void Awake()
        {
            if (openButton != null)
            {
                openButton.onClick.AddListener(() =>
                {
                    gameObject.SetActive(true);
                    // The null-conditional call skips the sound when no player instance exists.
                    Sounds.UISoundPlayer.Instance?.PlayConfirmSE(true);
                });
            }
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(() =>
                {
                    gameObject.SetActive(false);
                    Sounds.UISoundPlayer.Instance?.PlayConfirmSE(false);
                });
            }
        }
    }
}
