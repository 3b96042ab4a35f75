/*
 * Base for wand skill pacts. Each subclass supplies body and cost text, and this class joins them
 * into the pact description. It also builds the presentation source that subclasses hand to the
 * executor.
 */
using System.Text;
using Pact.Pacts.WandPacts;
using Utility.Localization;

namespace Pact.Pacts{
    public abstract class WandSkillPactBase : PactBase{
        protected readonly WandSkillExecutor executor;

        protected WandSkillPactBase(WandSkillExecutor executor, PactProperty property) : base(property){
            this.executor = executor;
        }

        protected string GetSkillName(){
            return GetLocalizedName();
        }

        protected WandSkillPresentationSource CreateSkillPresentationSource(){
            // Passes CreateDescBody itself rather than its current result, so the source can
            // produce the body text when it needs it.
            return new WandSkillPresentationSource(GetPactID(), GetNameKey(), CreateDescBody);
        }

        protected abstract string CreateDescBody();
        protected abstract string CreateDescCost();

        /// <summary>
        /// The result reads as the localized wand skill label, " : ", the body, a newline, then the
        /// cost line.
        /// </summary>
        protected override string GenerateDescription(){
            string costDesc = CreateDescCost();
            string body = CreateDescBody();

            string nameKeyBody = "WandSkillPactD";

            string desc = new StringBuilder()
                .Append(LocalizedTextGetter.GetPactData(nameKeyBody))
                .Append(" : ")
                .Append(body)
                .Append("\n")
                .Append(costDesc)
                .ToString();

            return desc;
        }

        /// <summary>
        /// For example, distinct tags at 100 give "label : A + B x 100", while equal tags give
        /// "label : A x 200" because CreateNormalizedCosts merges them. Only the first entry's
        /// count is shown; with distinct tags both entries carry the same count.
        /// </summary>
        protected string CreateDescCostCommon(WandSkillCostDefinition costDefinition){
            string initialCostLabel = LocalizedTextGetter.GetMessageData("InitialExecuteCost");
            Items.ValueCountSettings.TagCount[] initialCosts = costDefinition.CreateNormalizedCosts(costDefinition.InitialCostPerTag);
            StringBuilder builder = new StringBuilder()
                .Append(initialCostLabel)
                .Append(" : ")
                .Append(Items.Tag.TagParamGetter.GetName(initialCosts[0].TagID));
            for(int index = 1; index < initialCosts.Length; index++){
                builder.Append(" + ").Append(Items.Tag.TagParamGetter.GetName(initialCosts[index].TagID));
            }
            builder.Append(" x ").Append(initialCosts[0].Count);

            // The increase note is appended only when paid uses raise the price, that is, when the
            // multiplier is above 1.
            if(costDefinition.PaidUseMultiplier > 1){
                builder.Append(LocalizedTextGetter.GetPactData("CostWillIncreaseByExecute")
                    .Replace("<cost_multiplier>", costDefinition.PaidUseMultiplier.ToString()));
            }

            return builder.ToString();
        }
    }
}
