/*
 * Defines a pact that multiplies the drop rate of every harvestable by 1/4 and raises Worker work
 * speed through a permanent base-rate add of 3. The drop change reaches both the HarvestableDB
 * configs and each harvestable already on the map. The description puts the speed line before the
 * harvest line.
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
    public class SpeedByCritPact : PactBase
    {
        /// <summary>
        /// 1F / 4F is 0.25, so each drop rate falls to a quarter; for example, 0.8 becomes 0.2.
        /// </summary>
        const float HarvestMultiplier = 1F / 4F;
        readonly MapObjectDictionary _mapObjectDictionary;
        
        const FamType TargetFam = FamType.Worker;
        /// <summary>
        /// This value is public, so other code can read the same rate. It is passed as a base-rate
        /// add, not as a multiplier.
        /// </summary>
        public const float WorkSpeedIncreaseRate = 3F;
        
        public SpeedByCritPact(MapObjectDictionary dictionary) : this(dictionary, new(
            "SpeedByCrit", false, Patron.Lucifer, "SpeedByCrit", Rarity.Epic))
        {
        }
        
        public SpeedByCritPact(MapObjectDictionary dictionary, PactProperty property) : base(property)
        {
            _mapObjectDictionary = dictionary;
        }
        
        public override async UniTask ExecuteEffect() => await ApplyUniqueEffect();

        private UniTask ApplyUniqueEffect()
        {
            // Every config is changed, with no type filter.
            foreach (var (_, config) in HarvestableDB.Instance.Configs)
            {
                var dropParamHolder = config.HarvestableParameters;
                dropParamHolder.MultiplyDropRate(HarvestMultiplier);
            }
            // The map objects hold their own parameter copies and are multiplied separately.
            foreach (var (_, obj) in _mapObjectDictionary.HarvestableDic)
            {
                var paramHolder = obj.GetHarvestableManager().GetPropertyKeeper().GetParameters();
                paramHolder.MultiplyDropRate(HarvestMultiplier);
            }

            // The call goes through a Try-style helper of FamSpeedModifierUtility, and its result
            // is not checked here.
            FamSpeedModifierUtility.TryApplyPermanentBaseRateAdd(FamParamsManager.Instance, TargetFam, 
                FamParamName.WorkSpeed, WorkSpeedIncreaseRate);
            return UniTask.CompletedTask;
        }

        protected override string GenerateDescription()
        {
            string Localized(string key) => LocalizedTextGetter.GetPactData(key);

            var speedDescription = Localized("SpeedByCritD1")
                    .Replace("<speed_increase>",
                        WorkSpeedIncreaseRate.ToString("0.#%", CultureInfo.InvariantCulture));
            
            var harvestDescription = Localized("SpeedByCritD2")
                .Replace("<harvest_multiplier>", 
                    HarvestMultiplier.ToString(CultureInfo.InvariantCulture));

            return $"{speedDescription}\n{harvestDescription}";
        }
    }
}
