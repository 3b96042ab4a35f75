/*
 * Defines a pact that grants a resource tag to a ResourceTagsRecorder. The description uses the
 * same "GetTagD" template as buff pacts, but its type token is fixed to "Resources". ExecuteEffect
 * records the tag once, with the stats reason PactEffectIncome, so the income can be attributed to
 * the pact.
 */
using System.Text;
using Cysharp.Threading.Tasks;
using Items.Delivery;
using Items.Tag;
using Items.ValueCountSettings;
using Utility.Localization;

namespace Pact.Pacts.GetTagPact
{
    public class GetTagPact : PactBase
    {
        /// <summary>
        /// This field is protected so subclasses can record extra tags through the same recorder.
        /// </summary>
        protected readonly ResourceTagsRecorder recorder;
            
        /// <summary>
        /// 獲得する Tag ID
        /// </summary>
        protected string TagID { get; }

        /// <summary>
        /// 契約による獲得 Count
        /// </summary>
        protected int AddCount { get; }

        /// <summary>
        /// Built once from the constructor arguments. Subclasses can reuse it instead of building
        /// their own.
        /// </summary>
        protected readonly TagCount _addTagCount;
        
        readonly StringBuilder _descStringBuilder = new();
        
        public GetTagPact(string tagID, int addCount, ResourceTagsRecorder recorder, PactProperty property) : base(property)
        {
            TagID = tagID;
            AddCount = addCount;
            _addTagCount = new(tagID, addCount);
            this.recorder = recorder;
        }

        protected override string GenerateDescription()
        {
            // Clearing the shared builder stops a second call from appending another
            // "<Message/Resources>" token.
            _descStringBuilder.Clear();

            var staticText = LocalizedTextGetter.GetPactData("GetTagD");
            var tagName = TagParamGetter.GetName(TagID);
            
            return staticText
                .Replace("<TagName>", tagName)
                .Replace("<GetCount>", AddCount.ToString())
                .Replace("<Type>", _descStringBuilder
                    .Append("<Message/")
                    .Append("Resources")
                    .Append(">").ToString());
        }
        
        public override UniTask ExecuteEffect()
        {
            // addTimes is 1, so each execution applies the tag count once. The stats reason labels
            // the gain as pact income.
            recorder.AddRecord(_addTagCount, addTimes: 1,
                statsCashReason: StatsCashReason.PactEffectIncome);
            return UniTask.CompletedTask;
        }
    }
}
