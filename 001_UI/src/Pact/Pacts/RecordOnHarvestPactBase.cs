/*
 * Base for pacts that add a tag record on every harvest once their effect has run. The constructor
 * registers the instance with the harvest executor and keeps the tag count's starting amount.
 * ExecuteEffect only sets a flag; after that, each OnHarvest scales the starting amount by the
 * repeat count, clamps it, writes it into the shared TagCount and adds one record.
 */
using Buff.Interface;
using Cysharp.Threading.Tasks;
using Items.Delivery;
using Items.ValueCountSettings;
using Player;

namespace Pact.Pacts
{
    public abstract class RecordOnHarvestPactBase : PactBase, IOnAllHarvest
    {
        private readonly int _recordCountOnce;
        private readonly ResourceTagsRecorder _recorder;
        private bool _executed;

        protected TagCount RecordTagCount { get; }

        protected RecordOnHarvestPactBase(
            ResourceTagsRecorder recorder,
            OnHarvestExecutor executor,
            TagCount tagCount,
            PactProperty property) : base(property)
        {
            _recorder = recorder;
            executor.Register(this);
            RecordTagCount = tagCount;
            _recordCountOnce = RecordTagCount.Count;
        }

        public void OnHarvest(int repeat)
        {
            if (!_executed) return;
            // Multiplies as long so a large repeat cannot overflow int before clamping. For
            // example, a starting count of 5 with repeat 3 gives 15, which is then held within the
            // record limits.
            RecordTagCount.SetCount(
                ZALRALIAParamLimits.ClampInt((long)_recordCountOnce * repeat, ZALRALIAParamLimits.RECORD_MIN, ZALRALIAParamLimits.RECORD_MAX),
                ZALRALIAParamLimits.RECORD_MIN,
                ZALRALIAParamLimits.RECORD_MAX);
            _recorder.AddRecord(RecordTagCount, 1);
        }

        public override UniTask ExecuteEffect()
        {
            _executed = true;
            return UniTask.CompletedTask;
        }
    }
}
