/*
 * A debug button that adds a fixed amount of one resource tag through a DeliveryDepositor's
 * recorder. It reports the recorded count for that tag before and after the add. The depositor
 * comes from the constructor when one was given; otherwise it is looked up each time the button
 * runs.
 */
using Items.Tag;
using Items.Delivery;
using Items.ValueCountSettings;
using UnityEngine;

namespace ObbeVo
{
    public sealed class DebugUIAddResourceUnit : DebugUISyncExecutionUnit
    {
        /// <summary>
        /// May be null or destroyed. ResolveDeliveryDepositor falls back to scene lookups in that
        /// case.
        /// </summary>
        private readonly DeliveryDepositor _deliveryDepositor;

        private readonly string _tagID;
        private readonly int _amount;

        public DebugUIAddResourceUnit(DeliveryDepositor deliveryDepositor, string tagID, int amount)
        {
            _deliveryDepositor = deliveryDepositor;
            _tagID = tagID;
            _amount = amount;
        }

        /// <summary>
        /// Shows the TAG_SPRITE entry for the tag when one exists, otherwise the raw tag ID,
        /// followed by the amount, e.g. "Roller x 1000".
        /// </summary>
        public override string ButtonText => $"{GetDisplayName(_tagID)} x {_amount}";

        protected override DebugUIExecutionResult Execute()
        {
            var deliveryDepositor = ResolveDeliveryDepositor();
            if (!deliveryDepositor)
            {
                return new DebugUIExecutionResult("DeliveryDepositor is missing.");
            }

            var recorder = deliveryDepositor.GetRecorder();
            var beforeCount = recorder.GetCount(_tagID);
            // Adds one record of _amount for the tag. The counts read just before and after this
            // call make the result message show the change.
            recorder.AddRecord(new TagCount(_tagID, _amount), addTimes: 1, StatsCashReason.Other);
            var afterCount = recorder.GetCount(_tagID);
            return new DebugUIExecutionResult($"{_tagID}:{beforeCount} to {afterCount}");
        }

        /// <summary>
        /// Tries three sources in turn: the injected field, then DeliveryDepositor.MainDepositor,
        /// then the first DeliveryDepositor in the scene, inactive objects included. It returns
        /// null if none exists.
        /// </summary>
        private DeliveryDepositor ResolveDeliveryDepositor()
        {
            if (_deliveryDepositor)
            {
                return _deliveryDepositor;
            }

            if (DeliveryDepositor.MainDepositor)
            {
                return DeliveryDepositor.MainDepositor;
            }

            return Object.FindFirstObjectByType<DeliveryDepositor>(FindObjectsInactive.Include);
        }

        private static string GetDisplayName(string tagID)
        {
            // Falls back to the tag ID, so an unknown tag still gets a readable label.
            return RecordableTags.TAG_SPRITE.TryGetValue(tagID, out var displayName)
                ? displayName
                : tagID;
        }
    }
}
