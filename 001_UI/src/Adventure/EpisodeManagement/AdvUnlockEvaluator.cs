using System.Collections.Generic;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// エピソードの解放条件を判定し、未達条件の表示テキストを組み立てる。
    /// </summary>
    public sealed class AdvUnlockEvaluator
    {
        /// <summary>
        /// Every condition must hold; an episode without conditions is unlocked.
        /// </summary>
        public bool IsUnlocked(EpisodeDefinition definition)
        {
            if (definition == null) return false;
            var conditions = definition.unlockConditions;
            for (var i = 0; i < conditions.Count; i++)
            {
                if (!conditions[i].IsSatisfied()) return false;
            }

            return true;
        }

        /// <summary>
        /// One line per unmet condition, or per condition when showAll is set. Conditions with no
        /// display text (defeat counts, tutorial) add no line.
        /// </summary>
        public string GetConditionText(EpisodeDefinition definition, bool showAll)
        {
            if (definition == null) return string.Empty;
            var lines = new List<string>();
            foreach (var condition in definition.unlockConditions)
            {
                if (!showAll && condition.IsSatisfied()) continue;
                var text = condition.GetDisplayText();
                if (!string.IsNullOrEmpty(text)) lines.Add(text);
            }

            return string.Join("\n", lines);
        }
    }
}
