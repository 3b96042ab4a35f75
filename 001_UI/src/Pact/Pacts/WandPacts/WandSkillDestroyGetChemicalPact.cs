/*
 * Registers a get-resource skill with the executor, using the given resource recorder. It rewards
 * 2000 of the cost definition's unique cost tag. The same 2000 fills the <reward_count> token in
 * its description, and the cost line is built from the shared cost definition.
 */
using System;
using Cysharp.Threading.Tasks;
using Items.Delivery;
using Items.Inventory;
using Items.Tag;
using Items.ValueCountSettings;
using Utility.Localization;
using UnityEngine.Scripting;

namespace Pact.Pacts.WandPacts{
    public class WandSkillDestroyGetChemicalPact : WandSkillPactBase{
        private readonly WandSkillCostDefinition _costDefinition;
        private readonly ResourceTagsRecorder _resourceTagsRecorder;

        public WandSkillDestroyGetChemicalPact(ResourceTagsRecorder recorder,  WandSkillCostDefinition costDefinition, WandSkillExecutor executor, PactProperty property) : base(executor,property){
            _resourceTagsRecorder = recorder;
            _costDefinition = costDefinition;
        }


        public override UniTask ExecuteEffect(){
            // The literal 2000 here and in CreateDescBody must change together, or the description
            // will state a different amount from the one passed to the executor.
            executor.SetNewSkillGetResource(CreateSkillPresentationSource(),
                _resourceTagsRecorder,
                _costDefinition.UniqueCostTagID,
                2000,
                _costDefinition);
            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody(){
            string bodyBase = LocalizedTextGetter.GetPactData("WandDestroyGetChemicalD");
            return bodyBase.Replace("<reward_count>", 2000.ToString());
        }

        protected override string CreateDescCost(){
            return CreateDescCostCommon(_costDefinition);
        }
    }
}
