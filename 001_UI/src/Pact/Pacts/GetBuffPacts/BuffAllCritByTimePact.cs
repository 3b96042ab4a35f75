/*
 * Defines a buff pact that adds 90 of the "AllCritByTime" buff tag through the GetBuffPact base.
 * Its description puts that same 90 in as the effect duration.
 */
using System.Text;
using Cysharp.Threading.Tasks;
using Buff.BuffManagerHelpers;
using Utility.Localization;

namespace Pact.Pacts.GetBuffPacts
{
    public class BuffAllCritByTimePact : GetBuffPact
    {
        /// <summary>
        /// The default property uses Lucifer as patron and Uncommon as rarity, and chains to the
        /// constructor below.
        /// </summary>
        public BuffAllCritByTimePact(BuffTagsRecorder buffTagsRecorder) : this(buffTagsRecorder, new(
            "AllCritByTime", true, BaseSystem.Patron.Lucifer, "AllCritByTime", BaseSystem.Rarity.Uncommon))
        {
        }
        
        public BuffAllCritByTimePact(BuffTagsRecorder buffTagsRecorder, PactProperty property) : base("AllCritByTime",
            90, buffTagsRecorder, property)
        {
        }

        protected override string GenerateDescription()
        {
            // The key is built as "AllCritByTime" + "D", which gives "AllCritByTimeD". The 90
            // passed to the base constructor fills <EffectDuration>.
            return LocalizedTextGetter.GetPactData(new StringBuilder().Append("AllCritByTime").Append("D").ToString()).Replace("<EffectDuration>", AddCount.ToString());
        }
    }
}
