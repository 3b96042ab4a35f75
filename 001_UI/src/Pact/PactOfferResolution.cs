/*
 * How a pact offer ended: picked, skipped or rerolled.
 */
namespace Pact
{
    /// <summary>
    /// 契約の提示結果を表す。
    /// </summary>
    public enum PactOfferResolution
    {
        Picked,
        Skipped,
        Rerolled
    }
}
