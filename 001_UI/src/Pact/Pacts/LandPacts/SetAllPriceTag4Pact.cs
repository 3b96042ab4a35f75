/*
 * Sets an overwritten price kind of "Luxury" on the LandPurchaseManager when executed. Its
 * description is looked up under the literal key "SetAllPriceTag4D", not through GetNameKey.
 */
using Cysharp.Threading.Tasks;
using Map.Ownership;
using Utility.Localization;

namespace Pact.Pacts.LandPacts
{
    public class SetAllPriceTag4Pact : LandPactBase
    {
        private const string PriceKind = "Luxury";

        public SetAllPriceTag4Pact(PactProperty property, LandPurchaseManager landPurchaseManager) : base(property, landPurchaseManager)
        {
        }

        protected override string GenerateDescription()
        {
            return LocalizedTextGetter.GetPactData("SetAllPriceTag4" + "D");
        }

        public override UniTask ExecuteEffect()
        {
            // The effect is synchronous, so a completed task is returned.
            landPurchaseManager.SetOverwrittenPriceKind(PriceKind);
            return UniTask.CompletedTask;
        }
    }
}
