/*
 * Registers a destroy skill that yields random common resources. Its two public constants are read
 * both here, for the description text, and by HarvestableConverter.ExecuteDestroyGetFixedResource,
 * which records EXECUTE_TIMES rewards of REWARD_COUNT each.
 */
using Items.Delivery;
using Items.Tag;
using UnityEngine.Scripting;
using Utility.Localization;

namespace Pact.Pacts.WandPacts{
    public class WandSkillDestroyRandomResource : WandSkillPactBase{
        /// <summary>
        /// Changing either constant changes the payout loop and the text together; 3 and 3000 give
        /// three separate records of 3000.
        /// </summary>
        public static readonly int REWARD_COUNT = 3000;
        public static readonly int EXECUTE_TIMES = 3;

        private readonly WandSkillCostDefinition _costDefinition;
        private readonly ResourceTagsRecorder _resourceTagsRecorder;

        public WandSkillDestroyRandomResource(ResourceTagsRecorder resourceTagsRecorder,
            WandSkillCostDefinition costDefinition, WandSkillExecutor executor, PactProperty property):base(executor, property){
            _costDefinition = costDefinition;
            _resourceTagsRecorder = resourceTagsRecorder;
        }

        public override Cysharp.Threading.Tasks.UniTask ExecuteEffect(){
            // Unlike the other resource pacts, this passes no tag or amount; the executor gets
            // only the recorder and the cost definition.
            executor.SetNewSkillDestroyFixedResource(CreateSkillPresentationSource(), _resourceTagsRecorder,
                _costDefinition);
            return Cysharp.Threading.Tasks.UniTask.CompletedTask;
        }

        protected override string CreateDescBody(){
            return LocalizedTextGetter.GetPactData("WandSkillDestroyRandomResourceD")
                .Replace("<reward_count>", WandSkillDestroyRandomResource.REWARD_COUNT.ToString())
                .Replace("<execute_times>", WandSkillDestroyRandomResource.EXECUTE_TIMES.ToString());
        }


        protected override string CreateDescCost(){
            return CreateDescCostCommon(_costDefinition);
        }
    }
}
