/*
 * Turns single attacks on a harvestable into item drops. AttackOnce asks TakenDamageCalculator how
 * many productions the damage from one direction earns. Produce then rolls the drop table that
 * many times. Each resulting drop is queued with its direction for later consumers. The mined
 * total is recorded in global stats, and critical counts go to the shared property keeper. A
 * critical sound plays when any roll was critical.
 */
using Map.Directions;
using Map.MapObjects.IOPort;
using ObservableCollections;
using Sounds;

namespace Harvestable.HarvestableManagerHelper
{
    public class HarvestableResourceProducer
    {
        private readonly string _animationTag;
        private readonly TakenDamageCalculator _takenDamageCalculator;

        private readonly HarvestablePropertyKeeper _property;
        private readonly HarvestableSEPlayer _sePlayer;
        /// <summary>
        /// Each entry holds a direction, an item id and a quantity. Entries stay here until
        /// something else dequeues them.
        /// </summary>
        public readonly ObservableQueue<(Direction4 dir, string itemId, int qtt)> dropQueue = new();   // ItemManagerに渡したいキュー

        public HarvestableResourceProducer(HarvestablePropertyKeeper prop, IOPorts ioPorts,
            HarvestableSEPlayer sePlayer)
        {
            _property = prop;
            // The calculator shares the same property keeper, so toughness and harvest counts stay
            // consistent with the producer.
            _takenDamageCalculator = new TakenDamageCalculator(prop, ioPorts);
            _sePlayer = sePlayer;
        }

        private int Produce(Direction4 dir, int produceTimes)
        {
            // If nothing is produced, the roll is skipped and no criticals are returned, so no
            // sound plays.
            if (produceTimes <= 0) return 0;

            var (drops, criticalCount) = HarvestableParameters.RollDropTable(_property.GetParameters(), produceTimes);

            // The total is summed as a long and then clamped to the range 0 to RECORD_MAX before
            // it is recorded.
            long dropCounter = 0;
            foreach (var data in drops)
            {
                int dropCount = data.GetDropCount();
                // Every drop is queued, including those with a count of zero or less. Only
                // positive counts are added to the recorded total.
                dropQueue.Enqueue((dir, data.GetItemID, dropCount));
                if (dropCount > 0)
                    dropCounter += dropCount;
            }

            // ゲーム統計: OwnerRecorder → GlobalHarvestRecorder（放置不可の確定資源用）
            Stats.GlobalHarvestRecorder.Instance?.RecordMinedItems(
                Player.ZALRALIAParamLimits.ClampInt(dropCounter, 0, Player.ZALRALIAParamLimits.RECORD_MAX));

            _property.AddCritHarvestedCount(criticalCount);
            return criticalCount;
        }

        /// <summary>
        /// 1回の攻撃による収穫を処理します
        /// </summary>
        /// <param name="dir">方向</param>
        /// <param name="damage">攻撃力</param>
        /// <returns></returns>
        public (float barValue, int criticalCount) AttackOnce(Direction4 dir, float damage)
        {
            int produceTimes = _takenDamageCalculator.CheckProduceTimes(damage, dir);

            if ((Produce(dir, produceTimes)) > 0)
                _sePlayer.PlayCriticalSound();

            // The second element of the tuple is the production count from the calculator, not the
            // critical count that Produce returned.
            return (GetCurrentProgress(dir), produceTimes);
        }

        private float GetCurrentProgress(Direction4 dir) => _takenDamageCalculator.GetCurrentProgress(dir);
    }
}
