/*
 * Registers a skill with the executor that grants SmelterCount items of "Summon-Smelter". The same
 * constant fills the <get_count> token in the description, so text and granted count match.
 */
using System.Globalization;
using Cysharp.Threading.Tasks;
using Utility.Localization;
using UnityEngine.Scripting;

namespace Pact.Pacts.WandPacts{
    public class WandDestroyGetSmelter : WandSkillPactBase{
        private const int SmelterCount = 5;
        private readonly WandSkillCostDefinition _costDefinition;

        public WandDestroyGetSmelter(WandSkillCostDefinition costDefinition, WandSkillExecutor executor, PactProperty property) : base(executor, property){
            _costDefinition = costDefinition;
        }

        public override UniTask ExecuteEffect(){
            // Returns at once after registering; the cost definition is passed along with the item
            // ID and count.
            executor.SetNewSkillGetItem(CreateSkillPresentationSource(), "Summon-Smelter",
                SmelterCount, _costDefinition);
            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody(){
            string bodyBase = LocalizedTextGetter.GetPactData("WandDestroyGetSmelterD");
            // Invariant culture keeps the number free of locale-specific digit formatting.
            return bodyBase.Replace("<get_count>", SmelterCount.ToString(CultureInfo.InvariantCulture));
        }

        protected override string CreateDescCost(){
            return CreateDescCostCommon(_costDefinition);
        }
    }
}
