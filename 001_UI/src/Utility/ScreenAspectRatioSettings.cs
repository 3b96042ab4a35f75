/*
 * Offers a fixed set of aspect-ratio modes, Auto plus five ratios, and converts them to and from
 * stored strings. It also computes a centered viewport in normalized 0 to 1 units that shows the
 * chosen ratio inside the actual screen size. The conversions and the viewport math sanitize the
 * mode first, so an enum value outside the list behaves as Auto.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Localization;

namespace Utility
{
    public readonly struct ScreenAspectRatioOption
    {
        public readonly ScreenAspectRatioMode Mode;
        public readonly string DisplayText;

        public ScreenAspectRatioOption(ScreenAspectRatioMode mode, string displayText)
        {
            Mode = mode;
            DisplayText = displayText;
        }

        /// <summary>
        /// Stored string form, for example "16:9", or "Auto" for the automatic mode.
        /// </summary>
        public string Value => ScreenAspectRatioSettings.ToValueString(Mode);
    }

    /// <summary>
    /// アスペクト比設定の表示値・保存値・カメラviewport計算を一箇所にまとめる。
    /// </summary>
    public static class ScreenAspectRatioSettings
    {
        /// <summary>
        /// This order sets the order of the entries from BuildOptions, and Sanitize accepts only
        /// the values listed here.
        /// </summary>
        private static readonly ScreenAspectRatioMode[] Modes =
        {
            ScreenAspectRatioMode.Auto,
            ScreenAspectRatioMode.FourThree,
            ScreenAspectRatioMode.SixteenTen,
            ScreenAspectRatioMode.SixteenNine,
            ScreenAspectRatioMode.TwentyOneNine,
            ScreenAspectRatioMode.ThirtyTwoNine
        };

        public static ScreenAspectRatioMode DefaultMode => ScreenAspectRatioMode.Auto;

        public static ScreenAspectRatioMode Sanitize(ScreenAspectRatioMode mode)
        {
            for (int i = 0; i < Modes.Length; i++)
            {
                if (Modes[i] == mode)
                {
                    return mode;
                }
            }

            return DefaultMode;
        }

        /// <summary>
        /// Builds a new array on each call, so the Auto label uses the localized text current at
        /// the time of the call.
        /// </summary>
        public static IReadOnlyList<ScreenAspectRatioOption> BuildOptions()
        {
            var options = new ScreenAspectRatioOption[Modes.Length];
            for (int i = 0; i < Modes.Length; i++)
            {
                options[i] = new ScreenAspectRatioOption(
                    Modes[i],
                    GetDisplayText(Modes[i]));
            }

            return options;
        }

        public static string ToValueString(ScreenAspectRatioMode mode)
        {
            return Sanitize(mode) switch
            {
                ScreenAspectRatioMode.Auto => "Auto",
                ScreenAspectRatioMode.FourThree => "4:3",
                ScreenAspectRatioMode.SixteenTen => "16:10",
                ScreenAspectRatioMode.SixteenNine => "16:9",
                ScreenAspectRatioMode.TwentyOneNine => "21:9",
                ScreenAspectRatioMode.ThirtyTwoNine => "32:9",
                _ => "Auto"
            };
        }

        /// <summary>
        /// Compares the value ordinally with ToValueString of each mode. "16:9" parses, but "auto"
        /// or "16/9" fail and return Auto with false.
        /// </summary>
        public static bool TryParseValue(string value, out ScreenAspectRatioMode mode)
        {
            for (int i = 0; i < Modes.Length; i++)
            {
                var candidate = Modes[i];
                if (string.Equals(
                    ToValueString(candidate),
                    value,
                    StringComparison.Ordinal))
                {
                    mode = candidate;
                    return true;
                }
            }

            mode = DefaultMode;
            return false;
        }

        public static Rect CalculateViewport(
            ScreenAspectRatioMode mode,
            int width,
            int height)
        {
            mode = Sanitize(mode);
            // Auto, or a size with a zero or negative dimension, returns the full screen; this
            // also keeps the division below from using a zero height.
            if (mode == ScreenAspectRatioMode.Auto || width <= 0 || height <= 0)
            {
                return new Rect(0f, 0f, 1f, 1f);
            }

            double targetRatio = GetRatio(mode);
            if (targetRatio <= 0d)
            {
                return new Rect(0f, 0f, 1f, 1f);
            }

            double screenRatio = (double)width / height;
            // Screen wider than the target gives side bars. For example, 2560x1080 (ratio 2.37)
            // with 16:9 (1.78) gives width 0.75 and x 0.125.
            if (screenRatio > targetRatio)
            {
                float normalizedWidth = (float)(targetRatio / screenRatio);
                return new Rect((1f - normalizedWidth) * 0.5f, 0f, normalizedWidth, 1f);
            }

            // Screen narrower than or equal to the target gives top and bottom bars. For example,
            // 1920x1200 (ratio 1.6) with 16:9 gives height 0.9 and y 0.05; an exact match gives
            // the full rect.
            float normalizedHeight = (float)(screenRatio / targetRatio);
            return new Rect(0f, (1f - normalizedHeight) * 0.5f, 1f, normalizedHeight);
        }

        private static string GetDisplayText(ScreenAspectRatioMode mode)
        {
            return Sanitize(mode) == ScreenAspectRatioMode.Auto
                ? LocalizedTextGetter.GetMessageData("Auto")
                : ToValueString(mode);
        }

        /// <summary>
        /// Auto maps to 0, which CalculateViewport treats as full screen.
        /// </summary>
        private static double GetRatio(ScreenAspectRatioMode mode)
        {
            return Sanitize(mode) switch
            {
                ScreenAspectRatioMode.FourThree => 4d / 3d,
                ScreenAspectRatioMode.SixteenTen => 16d / 10d,
                ScreenAspectRatioMode.SixteenNine => 16d / 9d,
                ScreenAspectRatioMode.TwentyOneNine => 21d / 9d,
                ScreenAspectRatioMode.ThirtyTwoNine => 32d / 9d,
                _ => 0d
            };
        }
    }
}
