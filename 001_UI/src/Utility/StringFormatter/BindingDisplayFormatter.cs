/*
 * Builds the display text for a key binding. Mouse clicks and scrolls get localized names, and
 * keyboard modifiers are prefixed from the rest of the comma-separated path. keyPath is split on
 * ","; the first element is the main input and the rest are modifiers. Any main input other than
 * the five mouse paths returns keyName, or "---" when it is null, optionally compacted by
 * NormalizeBindingDisplayText.
 */
using System.Collections.Generic;
using Input;
using Utility.Localization;

namespace Utility.StringFormatter
{
    public static class BindingDisplayFormatter
    {
        public static string Format(string keyPath, string keyName, bool compactKeyboardNames = false)
        {
            var inputPaths = (keyPath ?? string.Empty).Split(',');
            var mouseMessageKey = GetMouseMessageKey(inputPaths[0]);
            if (mouseMessageKey == null)
                return compactKeyboardNames
                    ? ActionTagReplacer.NormalizeBindingDisplayText(keyName ?? "---")
                    : keyName ?? "---";

            var displayParts = new List<string>();
            // Starts at 1 because element 0 is the mouse input. Each modifier uses its display
            // name, or its normalized path when no display name exists.
            for (var i = 1; i < inputPaths.Length; i++)
            {
                var modifierPath = KeyConfigBindingUtility.NormalizeKeyboardModifierPath(inputPaths[i]);
                displayParts.Add(KeyConfigBindingUtility.GetModifierDisplayName(modifierPath) ?? modifierPath);
            }

            displayParts.Add(LocalizedTextGetter.GetMessageData(mouseMessageKey));
            // The mouse name goes last. For example, one modifier plus left button gives
            // "<modifier> + <localized left click>".
            return string.Join(" + ", displayParts);
        }

        /// <summary>
        /// The normalized path is lower-cased before matching. A null path falls to the default
        /// case and returns null.
        /// </summary>
        internal static string GetMouseMessageKey(string inputPath)
            => KeyConfigBindingUtility.NormalizeInputPath(inputPath)?.ToLowerInvariant() switch
            {
                "<mouse>/leftbutton" => "InputMouseLeftClick",
                "<mouse>/rightbutton" => "InputMouseRightClick",
                "<mouse>/middlebutton" => "InputMouseMiddleClick",
                "<mouse>/scroll/up" => "InputMouseScrollUp",
                "<mouse>/scroll/down" => "InputMouseScrollDown",
                _ => null
            };
    }
}
