/*
 * Publishes in-game dialogue requests through one static R3 subject, which subscribers reach via
 * Requested. Callers either pass icon name, text and duration directly, or look up a master
 * definition by dialogue ID or by usage and patron. A lookup that finds nothing logs an error and
 * returns false.
 */
using System;
using R3;

namespace UI.InGameDialogue
{
    public static class InGameDialogueService
    {
        public const float DefaultDisplaySeconds = 7f;

        private static readonly Subject<InGameDialogueRequest> REQUEST_SUBJECT = new();

        public static Observable<InGameDialogueRequest> Requested => REQUEST_SUBJECT;

        public static bool ShowByDialogueID(string dialogueID)
        {
            if (!InGameDialogueMaster.TryGetByDialogueID(dialogueID, out var definition))
            {
                UnityEngine.Debug.LogError($"InGame dialogue was not found: DialogueID={dialogueID}");
                return false;
            }

            Publish(definition);
            return true;
        }

        public static bool ShowByUsage(string usageID, BaseSystem.Patron patron)
        {
            if (!InGameDialogueMaster.TryGetByUsage(usageID, patron, out var definition))
            {
                UnityEngine.Debug.LogError($"InGame dialogue was not found: UsageID={usageID}, Patron={patron}");
                return false;
            }

            Publish(definition);
            return true;
        }

        /// <summary>
        /// Null text is sent as empty; a blank icon name or a non-positive duration throws before
        /// anything is emitted.
        /// </summary>
        public static void Show(string utageIconName, string text, float displaySeconds = DefaultDisplaySeconds)
        {
            if (string.IsNullOrWhiteSpace(utageIconName))
                throw new ArgumentException("Utage icon name is required.", nameof(utageIconName));
            if (displaySeconds <= 0f)
                throw new ArgumentOutOfRangeException(nameof(displaySeconds), displaySeconds, "Display time must be positive.");

            REQUEST_SUBJECT.OnNext(new InGameDialogueRequest(utageIconName, text ?? string.Empty, displaySeconds));
        }

        private static void Publish(InGameDialogueDefinition definition)
        {
            // Definitions go through the same checks, so a found entry with a blank icon name or
            // non-positive duration throws rather than returning false.
            Show(definition.UtageIconName, definition.GetLocalizedText(), definition.DisplaySeconds);
        }
    }
}
