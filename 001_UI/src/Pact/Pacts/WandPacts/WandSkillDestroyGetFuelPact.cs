/*
 * Registers a get-resource skill paying 2000 of the cost definition's unique cost tag into the
 * given recorder. The same number fills the <reward_count> token of its localized description, and
 * the cost text comes from the shared base helper.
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
    public class WandSkillDestroyGetFuelPact : WandSkillPactBase{
        private readonly WandSkillCostDefinition _costDefinition;
        private readonly ResourceTagsRecorder _resourceTagsRecorder;

        public WandSkillDestroyGetFuelPact(ResourceTagsRecorder recorder, WandSkillCostDefinition costDefinition, WandSkillExecutor executor, PactProperty property):base(executor, property){
            _resourceTagsRecorder = recorder;
            _costDefinition = costDefinition;
        }

        public override UniTask ExecuteEffect(){
            // The reward amount is a literal repeated in CreateDescBody; the two must be kept
            // equal for the text to match what is passed to the executor.
            executor.SetNewSkillGetResource(CreateSkillPresentationSource(), _resourceTagsRecorder,
                _costDefinition.UniqueCostTagID, 2000, _costDefinition);
            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody(){
            string bodyBase = LocalizedTextGetter.GetPactData("WandDestroyGetFuelD");
            return bodyBase.Replace("<reward_count>", 2000.ToString());
        }


        protected override string CreateDescCost(){
            return CreateDescCostCommon(_costDefinition);
        }
    }
}
