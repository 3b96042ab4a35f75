using System.Collections.Generic;

namespace Lease.LeaseSelector
{
    /// <summary> リース抽選で、実行候補の選択方法を表す。 </summary>
    public interface ILeaseSelector
    {
        /// <param name="random">抽選に使う疑似乱数生成器。</param>
        /// <param name="candidates">抽選対象の候補一覧。</param>
        /// <returns>選択した候補の添字。</returns>
        int SelectIndex(System.Random random, IReadOnlyList<LeaseBase> candidates);
    }
}
