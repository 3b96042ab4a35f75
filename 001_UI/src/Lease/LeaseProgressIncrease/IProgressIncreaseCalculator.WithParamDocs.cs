namespace Lease.LeaseProgressIncrease
{
    /// <summary>リース別と遺物/契約などの進捗量調整を計算に表す</summary>
    public interface IProgressIncreaseCalculator
    {
        /// <param name="baseIncrease">Lease 部分の基本進捗量</param>
        /// <param name="executedLeaseCount">このリース実行後の回数（1 始まり）</param>
        /// <returns>調整済み進捗量</returns>
        int Calculate(int baseIncrease, int executedLeaseCount);
    }
}
