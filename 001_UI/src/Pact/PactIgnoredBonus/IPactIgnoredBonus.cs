/*
 * A bonus offered when a pact is passed over. Each bonus has a type, a lottery rate and an unlock
 * check. It builds its reward value count from a context and gives a fixed key for display.
 */
using GameState;
using Items.ValueCountSettings;
using PactConstants;
using Scene;

namespace Pact.PactIgnoredBonus
{
    /// <summary> ボーナスの種類 </summary>
    public enum PactIgnoredBonusType
    {
        Worker,
        Resource,
        Fam,
        Conveyor,
        FreeLand
    }

    /// <summary> 契約を選ばなかった時のボーナス </summary>
    public interface IPactIgnoredBonus
    {
        PactIgnoredBonusType Type { get; }

        float LotteryRate { get; }

        bool IsUnlocked();

        ValueCount CreateReward(PactIgnoredBonusContext context);

        IItemKey GetFixedDisplayKey();
    }

}
