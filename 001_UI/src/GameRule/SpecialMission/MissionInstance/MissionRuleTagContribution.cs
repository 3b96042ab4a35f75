/*
 * Keeps a mission rule's contribution to one tag in a value-count recorder equal to the requested
 * total. It does this by recording only the difference from the count applied last.
 */
using System;
using Items;
using Items.ValueCountSettings;

namespace GameRule.SpecialMission.MissionInstance
{
    internal sealed class MissionRuleTagContribution
    {
        private readonly IValueCountRecorder _recorder;
        private readonly string _tagID;

        public MissionRuleTagContribution(IValueCountRecorder recorder, string tagID)
        {
            _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
            _tagID = tagID ?? throw new ArgumentNullException(nameof(tagID));
        }

        public int AppliedCount { get; private set; }

        public void SetCount(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, "Contribution cannot be negative.");
            }

            // For example, with 3 applied, SetCount(5) records +2 and SetCount(1) records -4. An
            // unchanged count records nothing.
            var delta = count - AppliedCount;
            if (delta == 0)
            {
                return;
            }

            if (!_recorder.AddRecord(new TagCount(_tagID, delta)))
            {
                throw new InvalidOperationException($"Recorder rejected mission rule tag contribution: {_tagID}");
            }

            // AppliedCount changes only after the recorder accepts the delta, so a rejected delta
            // throws and leaves it as it was.
            AppliedCount = count;
        }
    }
}
