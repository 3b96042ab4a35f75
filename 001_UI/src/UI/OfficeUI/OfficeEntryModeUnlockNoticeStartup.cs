/*
 * Two immutable value types for a mode-unlock notice. The first holds its id, perk id, the header,
 * body and button keys, a destination, and an optional difficulty. The second holds the three
 * display strings for header, body and button.
 */
using UnityEngine;
using TMPro;
using Utility.Localization;
using UI.Interaction;

namespace UI.OfficeUI
{
    internal readonly struct OfficeEntryModeUnlockNotice
    {
        internal OfficeEntryModeUnlockNotice(
            string id,
            string perkID,
            string headerKey,
            string bodyKey,
            string buttonKey,
            OfficeEntryModeUnlockDestination destination,
            GameState.Difficulty? difficultyName)
        {
            ID = id;
            PerkID = perkID;
            HeaderKey = headerKey;
            BodyKey = bodyKey;
            ButtonKey = buttonKey;
            Destination = destination;
            DifficultyName = difficultyName;
        }

        internal string ID { get; }
        internal string PerkID { get; }
        internal string HeaderKey { get; }
        internal string BodyKey { get; }
        internal string ButtonKey { get; }
        internal OfficeEntryModeUnlockDestination Destination { get; }
        /// <summary>
        /// Nullable, so a notice can be created without any difficulty attached.
        /// </summary>
        internal GameState.Difficulty? DifficultyName { get; }
    }

    /// <summary>
    /// Holds final display strings, in contrast to the *Key fields of OfficeEntryModeUnlockNotice.
    /// </summary>
    internal readonly struct OfficeEntryModeUnlockNoticeContent
    {
        internal OfficeEntryModeUnlockNoticeContent(
            string header,
            string body,
            string button)
        {
            Header = header;
            Body = body;
            Button = button;
        }

        internal string Header { get; }
        internal string Body { get; }
        internal string Button { get; }
    }
}
