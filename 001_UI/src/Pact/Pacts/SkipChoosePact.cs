/*
 * Runs a roll callback supplied from outside as its only effect. Its description comes from a
 * localized pact entry whose key is the pact name with a "D" suffix appended.
 */
using System.Text;
using Cysharp.Threading.Tasks;
using Utility.Localization;

namespace Pact.Pacts{
    public class SkipChoosePact : PactBase{
        private System.Action _rollAllPact;
        public SkipChoosePact():this(new PactProperty(
            "SkipChoosePact",
            true,
            BaseSystem.Patron.Gehenna,
            "SkipChoosePact",
            BaseSystem.Rarity.Skip)){}

        public SkipChoosePact(PactProperty property):base(property){}

        public void SetRollAction(System.Action rollAction){
            _rollAllPact = rollAction;
        }


        protected override string GenerateDescription(){
            string nameKeyBody = new StringBuilder().Append("SkipChoosePact").Append("D").ToString();
            return LocalizedTextGetter.GetPactData(nameKeyBody);
        }


        /// <summary>
        /// If SetRollAction has never been called, the null-conditional skips the call, and the
        /// effect still completes at once.
        /// </summary>
        public override UniTask ExecuteEffect(){
            _rollAllPact?.Invoke();
            return UniTask.CompletedTask;
        }
    }
}
