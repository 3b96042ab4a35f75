/*
 * One selectable display entry, pairing a display index with its label; its saved string comes
 * from ScreenDisplaySettings.ToValueString.
 */
using UnityEngine;
using Utility.Localization;

namespace Utility
{
    public readonly struct ScreenDisplayOption
    {
        public readonly int DisplayIndex;
        public readonly string DisplayText;

        public ScreenDisplayOption(int displayIndex, string displayText)
        {
            DisplayIndex = displayIndex;
            DisplayText = displayText;
        }

        public string Value => ScreenDisplaySettings.ToValueString(DisplayIndex);
    }
}
