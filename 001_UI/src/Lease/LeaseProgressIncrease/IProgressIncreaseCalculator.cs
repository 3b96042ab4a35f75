/*
 * Lets LeaseManager turn a lease's base increase and the count of leases executed so far into the
 * actual target progress increase.
 */
namespace Lease.LeaseProgressIncrease
{
    public interface IProgressIncreaseCalculator
    {
        /// <summary>目標進行度の実際の増加量を計算する</summary>
        int Calculate(int baseIncrease, int executedLeaseCount);
    }
}
