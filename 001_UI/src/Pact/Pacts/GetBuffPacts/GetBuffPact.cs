/*
 * Serves as the base for buff pacts. The constructor stores a tag ID and count, builds the
 * TagCount once and looks up the tag's type. ExecuteEffect adds that TagCount to the
 * BuffTagsRecorder each time it runs. The default description has two parts: an acquisition line
 * built from "GetTagD", and the tag's own effect text from TagParamGetter. The "GetTagWithEffectD"
 * template joins them.
 */
using System.Text;
using Cysharp.Threading.Tasks;
using Buff.BuffManagerHelpers;
using Items.Tag;
using Items.ValueCountSettings;
using Utility.Localization;

namespace Pact.Pacts.GetBuffPacts
{
    public class GetBuffPact : PactBase
    {
        protected readonly BuffTagsRecorder buffTagsRecorder;
        readonly ItemTag.Type _type;
        
        /// <summary>
        /// 付与する Tag ID
        /// </summary>
        protected string TagID { get; }

        /// <summary>
        /// 契約で加算する量
        /// </summary>
        protected int AddCount { get; }
        
        /// <summary>
        /// Built once from tagID and addCount, so every execution records the same pair.
        /// </summary>
        readonly TagCount _addTagCount;
        
        /// <summary>
        /// This builder is reused across description calls and is cleared at the start of each one.
        /// </summary>
        readonly StringBuilder _descStringBuilder = new();
        
        public GetBuffPact(string tagID, int addCount, BuffTagsRecorder buffTagsRecorder, PactProperty property) : base(property)
        {
            TagID = tagID;
            AddCount = addCount;
            _addTagCount = new(tagID, addCount);
            this.buffTagsRecorder = buffTagsRecorder;
            // The tag type is resolved once here and later printed inside the <Type> placeholder.
            _type = TagParamGetter.GetType(tagID);
        }
        
        /// <summary>
        /// When a catalog description context is available, the effect text uses Generic values.
        /// Otherwise it uses Runtime values.
        /// </summary>
        protected override string GenerateDescription() =>
            AppendEffectDescription(
                GenerateAcquisitionDescription(),
                TagParamGetter.GetDesc(
                    TagID,
                    TryGetCatalogDescriptionContext(out _)
                        ? TagDescriptionValueMode.Generic
                        : TagDescriptionValueMode.Runtime));

        protected string GenerateAcquisitionDescription()
        {
            // Clearing is required because the builder is a field. Without it, each call would
            // append another "<Message/…>" token.
            _descStringBuilder.Clear();

            var staticText = LocalizedTextGetter.GetPactData("GetTagD");
            var tagName = TagParamGetter.GetName(TagID);
            
            // <Type> becomes a nested token such as "<Message/" + type + ">", which stays in the
            // returned text.
            return staticText
                .Replace("<TagName>", tagName)
                .Replace("<GetCount>", AddCount.ToString())
                .Replace("<Type>", _descStringBuilder
                    .Append("<Message/")
                    .Append(_type)
                    .Append(">").ToString());
        }

        /// <summary>
        /// This method is static and takes plain strings, so it can be called without a GetBuffPact
        /// instance.
        /// </summary>
        internal static string AppendEffectDescription(string acquisition, string effect) =>
            LocalizedTextGetter.GetPactData("GetTagWithEffectD")
                .Replace("<acquisition>", acquisition)
                .Replace("<effect>", effect);

        public override UniTask ExecuteEffect()
        {
            buffTagsRecorder.AddRecord(_addTagCount);
            return UniTask.CompletedTask;
        }
    }
}
