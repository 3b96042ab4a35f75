using System;
using R3;
using UnityEngine;

namespace Stats
{
    /// <summary>
    /// Flow kind used when the balance sheet aggregates item movement.
    /// </summary>
    public enum StatsItemFlowKind
    {
        Produced,
        Consumed
    }

    /// <summary>
    /// Represents a single item movement used by the stats balance calculation.
    /// Counts are positive; Kind tells whether the item was produced or consumed.
    /// </summary>
    public readonly struct StatsItemFlowEvent
    {
        public StatsItemFlowEvent(string itemID, int count, StatsItemFlowKind kind)
        {
            ItemID = itemID;
            Count = count;
            Kind = kind;
        }

        public string ItemID { get; }
        public int Count { get; }
        public StatsItemFlowKind Kind { get; }
    }

    /// <summary>
    /// Collects item production/consumption events from any producer.
    /// Observers can subscribe without a direct dependency on the producers.
    /// </summary>
    public static class StatsItemFlowRecorder
    {
        /// <summary>
        /// One shared stream for all producers; observers get only events recorded after they
        /// subscribe.
        /// </summary>
        static readonly Subject<StatsItemFlowEvent> OnItemFlowRecordedSubject = new();

        public static Observable<StatsItemFlowEvent> OnItemFlowRecorded => OnItemFlowRecordedSubject;

        public static void RecordProduced(string itemID, int count)
        {
            Record(itemID, count, StatsItemFlowKind.Produced);
        }

        public static void RecordConsumed(string itemID, int count)
        {
            Record(itemID, count, StatsItemFlowKind.Consumed);
        }

        /// <summary>
        /// Records one craft: the result as produced and each item ingredient as consumed; results
        /// and ingredients that are not ItemCount are not recorded.
        /// </summary>
        public static void RecordCraftCompleted(Items.Craft.Recipe recipe)
        {
            if (recipe == null) return;

            if (recipe.Result is Items.ValueCountSettings.ItemCount result)
                RecordProduced(result.ItemID, result.Count);

            if (recipe.Ingredients == null) return;
            foreach (var ingredient in recipe.Ingredients)
            {
                if (ingredient is Items.ValueCountSettings.ItemCount consumed)
                    RecordConsumed(consumed.ItemID, consumed.Count);
            }
        }

        static void Record(string itemID, int count, StatsItemFlowKind kind)
        {
            // Empty IDs, the literal "None" and non-positive counts produce no event, so Count is
            // always positive.
            if (string.IsNullOrEmpty(itemID) || itemID == "None" || count <= 0) return;
            OnItemFlowRecordedSubject.OnNext(new StatsItemFlowEvent(itemID, count, kind));
        }
    }

    public static class StatsSceneBootstrap
    {
        /// <summary>
        /// Initializes the serialized Stats window owner supplied by InGameSceneInitializer.
        /// Missing wiring fails visibly.
        /// </summary>
        public static StatsWindowController InitializeInGame(
            UI.CommonUIController commonUIController,
            Map.GridManager gridManager,
            StatsWindowController controller)
        {
            if (controller == null)
            {
                Debug.LogError($"{nameof(StatsSceneBootstrap)} requires a serialized {nameof(StatsWindowController)} reference from InGameSceneInitializer.");
                return null;
            }

            // The second argument is passed as null.
            controller.Initialize(gridManager, null);
            commonUIController?.SetStatsWindowController(controller);
            return controller;
        }
    }
}
