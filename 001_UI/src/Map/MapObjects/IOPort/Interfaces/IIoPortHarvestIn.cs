using Cysharp.Threading.Tasks;
using Items.ValueCountSettings;

namespace Map.MapObjects.IOPort.Interfaces
{
    /// <summary> 採取する側のポート </summary>
    public interface IIoPortHarvestIn : IIoPort
    {
        /// <summary> 攻撃する </summary>
        void AttackOnce(IIoPortHarvestOut attackTo);
        
        /// <summary>
        /// Returns false when the item cannot be accepted, in which case it stays with the sender.
        /// </summary>
        bool TryReceive(ItemCount itemCount);

        /// <summary> 回収作業の進行度を更新する。 </summary>
        /// <param name="progress">進行度。1は目標量に到達した状態。</param>
        /// <param name="fillTimes">目標量までに必要な回収回数。</param>
        /// <param name="animDuration">進行バーの表示アニメーションにかける秒数。</param>
        void RefreshWorkingProgress(float progress, int fillTimes, float animDuration);

        /// <summary>
        /// Work progress per second, used to advance the harvest progress value.
        /// </summary>
        float GetWorkSpeedPerSec();
    }
}
