/*
 * How a held pact was obtained: a main-pool pick or always-grant, an other-pool pick, or a trade
 * reward.
 */
namespace Pact
{
    /// <summary>
    /// 契約が現在の所持状態に入った経路を表す。
    /// </summary>
    public enum PactAcquisitionSourceType
    {
        MainPoolChoice,
        MainPoolAlways,
        OtherPoolChoice,
        TradeReward
    }
}
