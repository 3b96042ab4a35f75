namespace Items
{
    /// <summary>
    /// 渡す側IF。
    /// </summary>
    public interface IDepositor
    {
        /// <summary>
        /// 渡す
        /// </summary>
        /// <param name="itemCount">受け取り先に渡すアイテムと個数の情報</param>
        /// <returns>受け取りに成功したかと渡した個数</returns>
        (bool, int) Deposit(Items.ValueCountSettings.ItemCount itemCount);

        /// <summary>
        /// コンバートをせず渡す
        /// </summary>
        /// <param name="itemCount">受け取り先に渡すアイテムと個数の情報</param>
        /// <returns>受け取りに成功したかと渡した個数</returns>
        (bool, int) DepositWithoutConvert(Items.ValueCountSettings.ItemCount itemCount);
    } 
}
namespace Items.Delivery
{
    /// <summary>
    /// 売却時に追加する個数を求めるIF
    /// </summary>
    public interface IAdditionalSaleCountProvider
    {
        /// <summary>
        /// 元の売却個数から追加の売却個数を返す。
        /// </summary>
        int GetAdditionalSaleCount(int originalSaleCount);
    }

    /// <summary>
    /// 直近の現金アイテムの売却個数を参照するためのIF
    /// </summary>
    public interface IRecentCashItemSaleCountProvider
    {
        /// <summary>
        /// 直近の現金アイテムの売却個数を返す。
        /// </summary>
        int GetRecentCashItemSaleCount();
    }
}
