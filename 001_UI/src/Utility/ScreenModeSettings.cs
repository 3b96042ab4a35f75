/*
 * Defines the three accepted window modes with their localization keys and converts between a
 * saved mode name and a Unity FullScreenMode. Sanitize and TryParseValue accept only modes in the
 * option table and map everything else to borderless full screen (FullScreenWindow), while
 * GetNextShortcutMode toggles between windowed and borderless.
 */
using System;
using System.Collections.Generic;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// 画面モードの保存値・選択肢・既定値をまとめた実装。
    /// 保存先や設定画面固有の参照は呼び出し側に持たせる。
    /// </summary>
    public readonly partial struct ScreenModeOption
    {
        public readonly UnityEngine.FullScreenMode Mode;
        public readonly string MessageKey;

        public ScreenModeOption(UnityEngine.FullScreenMode mode, string messageKey)
        {
            Mode = mode;
            MessageKey = messageKey;
        }

        /// <summary>
        /// Looked up on every read, so the text follows the current language without rebuilding the
        /// options.
        /// </summary>
        public string DisplayText => LocalizedTextGetter.GetMessageData(MessageKey);

        /// <summary>
        /// The mode's enum name, the same text the settings pull-down gets for the saved mode.
        /// </summary>
        public string Value => Mode.ToString();
    }

    public static class ScreenModeSettings
    {
        // UnityEngine.FullScreenModeへキャストせず、この集合だけを受け入れる。
        private static readonly ScreenModeOption[] OptionsInternal = new[]
        {
            new ScreenModeOption(UnityEngine.FullScreenMode.ExclusiveFullScreen, "ScreenModeFullScreen"),
            new ScreenModeOption(UnityEngine.FullScreenMode.FullScreenWindow, "ScreenModeFullScreenBorderless"),
            new ScreenModeOption(UnityEngine.FullScreenMode.Windowed, "ScreenModeWindowed"),
        };
        /// <summary>
        /// Callers get a read-only wrapper, so they cannot replace entries in the table that
        /// Sanitize and TryParseValue rely on.
        /// </summary>
        private static readonly IReadOnlyList<ScreenModeOption> OptionsReadOnly = Array.AsReadOnly(OptionsInternal);

        public static IReadOnlyList<ScreenModeOption> Options => OptionsReadOnly;

        public static UnityEngine.FullScreenMode DefaultMode =>
            UnityEngine.FullScreenMode.FullScreenWindow;

        /// <summary>
        /// Modes outside the table, such as MaximizedWindow, become FullScreenWindow.
        /// </summary>
        public static UnityEngine.FullScreenMode Sanitize(UnityEngine.FullScreenMode mode)
        {
            for (int i = 0; i < OptionsInternal.Length; i++)
            {
                if (OptionsInternal[i].Mode == mode)
                {
                    return mode;
                }
            }

            return DefaultMode;
        }

        /// <summary>
        /// Matches the enum name ignoring case, so "windowed" gives Windowed. Null, numeric text
        /// such as "3", or a name outside the table returns false with FullScreenWindow.
        /// </summary>
        public static bool TryParseValue(string value, out UnityEngine.FullScreenMode mode)
        {
            for (int i = 0; i < OptionsInternal.Length; i++)
            {
                ScreenModeOption option = OptionsInternal[i];
                if (string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase))
                {
                    mode = option.Mode;
                    return true;
                }
            }

            mode = DefaultMode;
            return false;
        }

        /// <summary>
        /// Windowed goes to FullScreenWindow, and every other mode, including ExclusiveFullScreen,
        /// goes to Windowed.
        /// </summary>
        public static UnityEngine.FullScreenMode GetNextShortcutMode(UnityEngine.FullScreenMode current)
        {
            return Sanitize(current) == UnityEngine.FullScreenMode.Windowed
                ? UnityEngine.FullScreenMode.FullScreenWindow
                : UnityEngine.FullScreenMode.Windowed;
        }
    }
}
