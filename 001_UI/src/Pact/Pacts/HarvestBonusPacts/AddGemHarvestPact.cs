/*
 * Defines a pact that doubles both rare and common drop counts for four gem rock types. When it
 * runs, it updates the per-type configs in HarvestableDB and the parameters of every matching
 * harvestable already on the map. Running it again compounds the change: 2 × 2 = 4. The target
 * names for the description are localized and joined once, in the constructor.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BaseSystem;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Fams.ParamModification;
using Harvestable;
using Items.Tag;
using Map.GridManagerHelpers;
using UnityEngine;
using Utility.Localization;

namespace Pact.Pacts.HarvestBonusPacts
{
    public class AddGemHarvestPact : PactBase
    {
        /// <summary>
        /// This single constant sets both drop multiplications and the &lt;multiplier_count&gt;
        /// text.
        /// </summary>
        const int HarvestMultiplier = 2;
        
        readonly MapObjectDictionary _mapObjectDictionary;

        /// <summary>
        /// This list is static and shared. Both loops in ApplyUniqueEffect filter by it, so adding
        /// a type here extends both the config and the map updates.
        /// </summary>
        static readonly List<HarvestableType> TARGET_TYPES = new()
        {
            HarvestableType.AmethystRock,
            HarvestableType.JadeRock,
            HarvestableType.CobaltRock,
            HarvestableType.RubyRock,
        };

        readonly string _targetNames; 
        
        /// <summary>
        /// The default property uses Lucifer as patron and Common as rarity.
        /// </summary>
        public AddGemHarvestPact(MapObjectDictionary dictionary) : this(dictionary, new(
            "AddGemHarvest", false, Patron.Lucifer, "AddGemHarvest", Rarity.Common))
        {
        }
        
        public AddGemHarvestPact(MapObjectDictionary dictionary, PactProperty property) : base(property)
        {
            _mapObjectDictionary = dictionary;
            // Joins the names with " / " but puts no separator before the first, for example "A /
            // B / C / D".
            var sb = new StringBuilder();
            for (var i = 0; i < TARGET_TYPES.Count; i++)
            {
                if (i != 0) sb.Append(" / ");
                var t = TARGET_TYPES[i];
                sb.Append(LocalizedTextGetter.GetHarvestableData(t, true));
            }
            _targetNames = sb.ToString();
        }
        
        public override async UniTask ExecuteEffect()
        {
            await ApplyUniqueEffect();
        }
        private UniTask ApplyUniqueEffect()
        {
            // Changes the type configs. Only entries whose type is in TARGET_TYPES are touched.
            foreach (var (type, config) in HarvestableDB.Instance.Configs)
            {
                if (!TARGET_TYPES.Contains(type)) continue;

                var dropParamHolder = config.HarvestableParameters;
                dropParamHolder.MultiplyRareDropCount(HarvestMultiplier);
                dropParamHolder.MultiplyCommonDropCount(HarvestMultiplier);
            }
            // Changes the harvestables already on the map. Each object's own parameter holder is
            // multiplied separately from its config.
            foreach (var (_, obj) in _mapObjectDictionary.HarvestableDic)
            {
                if (!TARGET_TYPES.Contains(obj.GetHarvestableType())) continue;

                var paramHolder = obj.GetHarvestableManager().GetPropertyKeeper().GetParameters();
                paramHolder.MultiplyRareDropCount(HarvestMultiplier);
                paramHolder.MultiplyCommonDropCount(HarvestMultiplier);
            }
            return UniTask.CompletedTask;
        }

        protected override string GenerateDescription()
        {
            return LocalizedTextGetter.GetPactData("AddGemHarvestD")
                .Replace("<multiplier_count>", HarvestMultiplier.ToString(CultureInfo.InvariantCulture)).Replace(  
                    "<target_harvestables>", _targetNames);
        }
    }
}
