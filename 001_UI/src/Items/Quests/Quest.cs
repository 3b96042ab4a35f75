/*
 * A quest clones a progressive demand and a reward, and resolves its stages automatically whenever
 * its depositor receives an item. Each resolution consumes exactly one goal's worth from the
 * demand, grants the reward, and multiplies the goal by 2 below Hell1 difficulty or by 3 from
 * Hell1 on. It then shows a centre message, raises OnQuestCompleted and records telemetry.
 * OnProgress loops while the demand stays satisfied, so one deposit can clear several stages, and
 * a flag stops a nested notification from starting a second loop.
 */
using Items.Delivery;
using Items.IDemands;
using Items.IRewards;
using Player;
using R3;
using System;
using UI;
using Utility.Localization;
using Object = UnityEngine.Object;

namespace Items.Quests
{
    public class Quest
    {
        public IDemand Demand { get; private set; }
        public IReward Reward { get; private set; }

        public Observable<Unit> OnQuestCompleted => _onQuestCompleted;

        /// <summary>
        /// Emits once for each resolved stage, so a deposit that clears two stages emits twice.
        /// </summary>
        private readonly Subject<Unit> _onQuestCompleted = new Subject<Unit>();

        private readonly DeliveryDepositor _depositor;
        private readonly IProgressiveQuestDemand _progressiveDemand;
        private readonly string _description;
        private readonly Func<IRewards.RewardGrantResult, string> _completionBodyFormatter;
        private readonly string _uniqueObjectID;

        private string _completionHeader;
        /// <summary>
        /// Difficulties ordered below this value use multiplier 2, and this value and above use 3,
        /// following the enum's numeric order.
        /// </summary>
        private const GameState.Difficulty Threshold = GameState.Difficulty.Hell1;
        private int _requireCountMultiplier;
        /// <summary>
        /// True while OnProgress runs. A deposit notification that arrives during resolution
        /// returns at once, and the running loop checks IsSatisfied again anyway.
        /// </summary>
        private bool _isResolving;

        public Quest(QuestArgs args, DeliveryDepositor depositor)
        {
            // The goal is clamped to [1, RECORD_MAX] straight away, so a goal of 0 becomes 1.
            Demand = args.demand.Clone();
            // Stage consumption needs IProgressiveQuestDemand, and any other demand fails
            // construction with ArgumentException.
            _progressiveDemand = Demand as IProgressiveQuestDemand
                ?? throw new ArgumentException("Quest demand must implement IProgressiveQuestDemand.", nameof(args));
            Demand.SetGoalCount(ClampGoalCount(Demand.GetGoalCount()));

            Reward = args.reward.Clone();

            _depositor = depositor;
            _description = args.description;
            _completionBodyFormatter = args.completionBodyFormatter;
            _uniqueObjectID = args.uniqueObjectID;

            SetSlope(args.difficulty);

            SubscribeDelivery();
        }

        /// <summary>
        /// Until this is called the header passed to the centre message is null.
        /// </summary>
        public void SetCompletionMessage(string portalName)
        {
            var message = LocalizedTextGetter.GetMessageData("PortalComplete");
            _completionHeader = message.Replace("<name_portal>", portalName);
        }

        private void SubscribeDelivery()
        {
            // The subscription is disposed along with the depositor, not with the quest.
            _depositor.OnItemDeposited
                .Subscribe(_ => OnProgress())
                .AddTo(_depositor);
        }

        public UnityEngine.Sprite GetSprite()
        {
            // Falls back to the tag sprite when the item lookup gives null.
            return ItemParamGetter.GetSprite(GetDemandedID()) ??
                   Tag.TagParamGetter.GetSprite(GetDemandedID());
        }

        public int GetGoalCount() => Demand.GetGoalCount();
        public int GetCurrentCount() => Demand.GetCurrentCount();
        public string GetDemandedID() => Demand.GetDemandedID();

        public string GetDescription() => _description;

        private void SetSlope(GameState.Difficulty difficulty)
        {
            _requireCountMultiplier = difficulty < Threshold ? 2 : 3;
        }

        private void OnProgress()
        {
            if (_isResolving)
            {
                return;
            }

            _isResolving = true;
            try
            {
                // Each pass resolves one stage. A failed stage stops the loop so it cannot spin on
                // a demand that stays satisfied.
                while (Demand.IsSatisfied())
                {
                    if (!TryResolveCurrentStage())
                    {
                        return;
                    }
                }
            }
            finally
            {
                _isResolving = false;
            }
        }

        private bool TryResolveCurrentStage()
        {
            var goalCount = Demand.GetGoalCount();
            // A goal outside [1, RECORD_MAX] resolves nothing, and the loop stops.
            if (goalCount <= 0 || goalCount > ZALRALIAParamLimits.RECORD_MAX)
            {
                LogResolutionError("Demand goal is outside the supported range.");
                return false;
            }

            var beforeCount = Demand.GetCurrentCount();
            // The snapshot is taken before consumption so that the telemetry below can show the
            // demand as it stood before this stage.
            var preConsumptionDemand = RunHistory.UniqueObjectRunTelemetry.TryCapture(
                () => RunHistory.UniqueObjectTelemetrySnapshotFactory.CaptureDemands(new[] { Demand }));

            if (!_progressiveDemand.TryConsumeCurrentGoal())
            {
                LogResolutionError("Demand reported satisfaction but could not consume its current goal.");
                return false;
            }

            var afterCount = Demand.GetCurrentCount();
            // Example: a goal of 10 with a current count of 25 must leave 15. Any other count
            // stops resolution after the goal was consumed, without granting the reward.
            if (afterCount != beforeCount - goalCount)
            {
                LogResolutionError($"Demand consumption did not subtract exactly one goal. " +
                                   $"Before={beforeCount}, After={afterCount}");
                return false;
            }

            // The product is computed as a long before clamping, so a goal of 10 times 3 becomes
            // 30, and a product past RECORD_MAX is held at RECORD_MAX instead of overflowing an
            // int.
            var nextGoal = ZALRALIAParamLimits.ClampInt(
                (long)goalCount * _requireCountMultiplier,
                1,
                ZALRALIAParamLimits.RECORD_MAX);
            // The reward is granted before the goal is raised, and its result feeds both the
            // message body and the telemetry.
            var rewardGrantResult = Reward.GrantReward();
            Demand.SetGoalCount(nextGoal);

            // When there is no CenterMessageUI instance the message is skipped, but the event and
            // telemetry still run.
            CenterMessageUI.Instance?.RequestDisplay(
                CenterMessageCategory.Portal,
                _completionHeader,
                GetCompletionBody(rewardGrantResult));

            _onQuestCompleted.OnNext(Unit.Default);
            RunHistory.UniqueObjectRunTelemetry.TryRecordResolution(
                RunHistory.UniqueObjectRunTelemetry.TryCapture(
                    () => RunHistory.UniqueObjectTelemetrySnapshotFactory.CreatePortalResolution(
                        _uniqueObjectID, Reward, rewardGrantResult, preConsumptionDemand)));
            return true;
        }

        private static int ClampGoalCount(int goalCount)
            => ZALRALIAParamLimits.ClampInt(goalCount, 1, ZALRALIAParamLimits.RECORD_MAX);

        private void LogResolutionError(string message)
        {
            UnityEngine.Debug.LogError(
                $"[Quest] Progressive resolution stopped. QuestID={_uniqueObjectID}, " +
                $"DemandID={Demand.GetDemandedID()}, Goal={Demand.GetGoalCount()}, " +
                $"Current={Demand.GetCurrentCount()}. {message}");
        }

        /// <summary>
        /// Uses the formatter's text, falling back to the description when there is no formatter or
        /// it returns null or empty.
        /// </summary>
        private string GetCompletionBody(IRewards.RewardGrantResult rewardGrantResult)
        {
            if (_completionBodyFormatter == null)
            {
                return _description;
            }

            var body = _completionBodyFormatter(rewardGrantResult);
            return string.IsNullOrEmpty(body) ? _description : body;
        }

    }

    /// <summary>
    /// Carries the constructor inputs for Quest, which clones demand and reward from it. The
    /// formatter and ID default to null.
    /// </summary>
    public struct QuestArgs
    {
        public readonly GameState.Difficulty difficulty;
        public readonly IDemand demand;
        public readonly IReward reward;
        public readonly string description;
        public readonly Func<IRewards.RewardGrantResult, string> completionBodyFormatter;
        public readonly string uniqueObjectID;

        public QuestArgs(GameState.Difficulty difficulty, IDemand demand,
            IReward reward, string description,
            Func<IRewards.RewardGrantResult, string> completionBodyFormatter = null,
            string uniqueObjectID = null)
        {
            this.difficulty = difficulty;
            this.demand = demand;
            this.reward = reward;
            this.description = description;
            this.completionBodyFormatter = completionBodyFormatter;
            this.uniqueObjectID = uniqueObjectID;
        }
    }
}
