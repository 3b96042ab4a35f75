/*
 * Base class for land pacts that keeps the LandPurchaseManager given at construction in a
 * protected field, so subclasses can adjust land prices through it.
 */
#nullable enable

using Map.Directions;
using Map.GridManagerHelpers;
using Map.Ownership;
using Utility.Localization;

namespace Pact.Pacts.LandPacts
{
    /// <summary>
    /// 土地パクトの基底クラス
    /// <para/>今後土地パクトを追加する場合は土地パクトにつく文作成や、依存性の管理のためこのクラスを継承してください。
    /// </summary>
    public abstract class LandPactBase : PactBase
    {
        protected readonly LandPurchaseManager landPurchaseManager;

        protected LandPactBase(PactProperty property, LandPurchaseManager landPurchaseManager) : base(property)
        {
            this.landPurchaseManager = landPurchaseManager;
        }


    }
}
