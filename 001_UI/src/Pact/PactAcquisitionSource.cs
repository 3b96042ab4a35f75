/*
 * Records where a pact came from: one of four source types, with a pool or trade ID for the
 * ID-based kinds and an offer order for the main-pool kinds. The constructor is private, so
 * instances come only from the four factory methods, and each factory fills only the fields its
 * kind uses.
 */
namespace Pact
{
    public sealed class PactAcquisitionSource
    {
        private PactAcquisitionSource(PactAcquisitionSourceType sourceType, string sourceID, int? offerOrder)
        {
            SourceType = sourceType;
            SourceID = sourceID;
            OfferOrder = offerOrder;
        }

        public PactAcquisitionSourceType SourceType { get; }

        public string SourceID { get; }

        /// <summary>
        /// Null for pacts from OtherPoolChoice and TradeReward.
        /// </summary>
        public int? OfferOrder { get; }

        public static PactAcquisitionSource MainPoolChoice(int offerOrder) =>
            new(PactAcquisitionSourceType.MainPoolChoice, null, offerOrder);

        public static PactAcquisitionSource MainPoolAlways(int offerOrder) =>
            new(PactAcquisitionSourceType.MainPoolAlways, null, offerOrder);

        public static PactAcquisitionSource OtherPoolChoice(string poolID) =>
            new(PactAcquisitionSourceType.OtherPoolChoice, poolID, null);

        public static PactAcquisitionSource TradeReward(string tradeID) =>
            new(PactAcquisitionSourceType.TradeReward, tradeID, null);
    }
}
