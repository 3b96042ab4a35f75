/*
 * Declares window contracts for selecting, unselecting, opening with a cell count and closing,
 * plus a flag that says whether the cancel action may close the window.
 */
namespace UI.SelectableWindow
{
    public interface ISelectableWindow
    {
        void Select();
        void UnSelect();
        void Open(int cellCount);
        void Close();
    }

    public interface ICancelableWindow
    {
        /// <summary>
        /// false = この画面はバツボタンで閉じない。
        /// </summary>
        bool CanCloseByCancelAction { get; }
    }
}
