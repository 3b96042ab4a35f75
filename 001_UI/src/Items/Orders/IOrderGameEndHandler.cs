/*
 * Lets game-end code close order intake and hide order UI through two separate calls.
 */
namespace Items.Orders
{
    /// <summary>ゲーム終了時に注文受付を締め、注文UIを結果画面用に非表示にする。</summary>
    public interface IOrderGameEndHandler
    {
        void StopAcceptingOrdersForGameEnd();
        void HideOrderUIForResult();
    }
}
