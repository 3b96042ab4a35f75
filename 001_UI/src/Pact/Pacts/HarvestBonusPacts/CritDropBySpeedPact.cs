/*
 * Defines a pact that multiplies the rare drop count of every harvestable by 4 and permanently
 * halves Worker work speed. The drop change applies both to each type config in HarvestableDB and
 * to each harvestable already on the map, with no type filter. The description joins two localized
 * lines, one for each effect.
 */
using System.Globalization;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Harvestable;
using Map.GridManagerHelpers;
using Utility.ZALRALIAApp;
using Utility.Localization;

namespace Pact.Pacts.HarvestBonusPacts
{
    public class CritDropBySpeedPact : PactBase
    {
        /// <summary>
        /// This value sets both the rare drop multiplication and the &lt;harvest_multiplier&gt;
        /// text.
        /// </summary>
        const int HarvestMultiplier = 4;
        const FamType TargetFam = FamType.Worker;
        /// <summary>
        /// Applied as a Multiply modifier, so 0.5 cuts Worker work speed to half.
        /// </summary>
        const float ParamMultiplier = 0.5f;
        
        readonly MapObjectDictionary _mapObjectDictionary;
        
        /// <summary>
        /// The default property uses Lucifer as patron and Epic as rarity.
        /// </summary>
        public CritDropBySpeedPact(MapObjectDictionary dictionary) : this(dictionary, new(
            "CritDropBySpeed", false, Patron.Lucifer, "CritDropBySpeed", Rarity.Epic))
        {
        }
        
        public CritDropBySpeedPact(MapObjectDictionary dictionary, PactProperty property) : base(property)
        {
            _mapObjectDictionary = dictionary;
        }
        
        public override async UniTask ExecuteEffect() => await ApplyUniqueEffect();

        private UniTask ApplyUniqueEffect()
        {
            // Every config is changed; unlike the gem pact, no type list limits it.
            foreach (var (_, config) in HarvestableDB.Instance.Configs)
            {
                var dropParamHolder = config.HarvestableParameters;
                dropParamHolder.MultiplyRareDropCount(HarvestMultiplier);
            }
            // The objects already on the map hold their own parameters, so they are multiplied as
            // well.
            foreach (var (_, obj) in _mapObjectDictionary.HarvestableDic)
            {
                var paramHolder = obj.GetHarvestableManager().GetPropertyKeeper().GetParameters();
                paramHolder.MultiplyRareDropCount(HarvestMultiplier);
            }

            // This modifier is applied through the permanent path of FamParamsManager.
            FamParamsManager.Instance.ApplyPermanentModifier(TargetFam, 
                new FamParamModifierStruct(FamParamName.WorkSpeed, 
                    MathType.Multiply, ParamMultiplier));
            return UniTask.CompletedTask;
        }

        protected override string GenerateDescription()
        {
            // A local helper that shortens the two lookups of pact text below.
            string Localized(string key) => LocalizedTextGetter.GetPactData(key);

            var harvestDescription = Localized("CritDropBySpeedD1")
                .Replace("<harvest_multiplier>", HarvestMultiplier.ToString(CultureInfo.InvariantCulture));
            var speedDescription = Localized("CritDropBySpeedD2")
                .Replace("<param_multiplier>", ParamMultiplier.ToString(CultureInfo.InvariantCulture));

            // The two lines are joined with a newline, with the harvest line first.
            return $"{harvestDescription}\n{speedDescription}";
        }
    }
}
