/*
 * Registers a get-buff skill with the executor, passing the buff recorder, a reward of 500 and the
 * cost definition. It writes the same 500 into the <reward_count> token of its description.
 */
using Buff.BuffManagerHelpers;
using Cysharp.Threading.Tasks;
using Utility.Localization;
using UnityEngine.Scripting;

namespace Pact.Pacts.WandPacts{
    public class WandSkillDestroyGetRelicRepaymentTag4 : WandSkillPactBase{
        private readonly WandSkillCostDefinition _costDefinition;
        private readonly BuffTagsRecorder _buffTagsRecorder;

        public WandSkillDestroyGetRelicRepaymentTag4(BuffTagsRecorder recorder, WandSkillCostDefinition costDefinition, WandSkillExecutor executor, PactProperty property):base(executor, property){
            _buffTagsRecorder = recorder;
            _costDefinition = costDefinition;
        }

        public override UniTask ExecuteEffect(){
            // No buff tag is named here; only the recorder, amount and cost definition are handed
            // over, and 500 must match the description literal.
            executor.SetNewSkillGetBuff(CreateSkillPresentationSource(), _buffTagsRecorder,
                500, _costDefinition);
            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody(){
            string bodyBase = LocalizedTextGetter.GetPactData("WandDestroyRelicRepaymentTag4D");
            return bodyBase.Replace("<reward_count>", 500.ToString());
        }


        protected override string CreateDescCost(){
            return CreateDescCostCommon(_costDefinition);
        }
    }
}
