/*
 * Holds the fixed frame-rate caps offered to the user (15, 30, 60 and unlimited) and the rules
 * that bring stored VSync and frame-rate values back into range. A stored or parsed value that is
 * not in the list falls back to a default. The frame-rate cap can be changed only while VSync is
 * off.
 */
using System.Collections.Generic;
using Utility.Localization;

namespace Utility
{
    public readonly struct FrameRateLimitOption
    {
        public readonly int TargetFrameRate;

        public FrameRateLimitOption(int targetFrameRate)
        {
            TargetFrameRate = targetFrameRate;
        }

        /// <summary>
        /// Saved string form, for example "30", or "-1" for unlimited.
        /// </summary>
        public string Value => TargetFrameRate.ToString();

        public string DisplayText =>
            TargetFrameRate == FrameRateSettings.UnlimitedTargetFrameRate
                ? LocalizedTextGetter.GetMessageData("FrameRateUnlimited")
                : $"{TargetFrameRate} FPS";
    }

    public static class FrameRateSettings
    {
        /// <summary>
        /// The order here is the order of Options. UnlimitedTargetFrameRate is shown with the
        /// localized FrameRateUnlimited text instead of an FPS number.
        /// </summary>
        private static readonly FrameRateLimitOption[] OptionsInternal =
        {
            new(15),
            new(30),
            new(60),
            new(UnlimitedTargetFrameRate)
        };

        /// <summary>
        /// Read-only wrapper, so callers of Options cannot replace entries in the shared array.
        /// </summary>
        private static readonly IReadOnlyList<FrameRateLimitOption>
            OptionsReadOnly = System.Array.AsReadOnly(OptionsInternal);

        public const int VSyncDisabled = 0;
        public const int VSyncEnabled = 1;
        public const int UnlimitedTargetFrameRate = -1;
        public const int DefaultVSyncCount = VSyncEnabled;
        public const int DefaultTargetFrameRate = 60;

        public static IReadOnlyList<FrameRateLimitOption> Options => OptionsReadOnly;

        public static int SanitizeVSyncCount(int value)
        {
            // Only 0 and 1 pass; any other count, for example 2, becomes the default of 1.
            return value switch
            {
                VSyncDisabled => VSyncDisabled,
                VSyncEnabled => VSyncEnabled,
                _ => DefaultVSyncCount
            };
        }

        /// <summary>
        /// Accepts a value only if it is one of the listed caps. For example, 45 becomes 60, while
        /// -1 stays unlimited.
        /// </summary>
        public static int SanitizeTargetFrameRate(int value)
        {
            for (int i = 0; i < OptionsInternal.Length; i++)
            {
                if (OptionsInternal[i].TargetFrameRate == value)
                {
                    return value;
                }
            }

            return DefaultTargetFrameRate;
        }

        /// <summary>
        /// Parses a saved string. "30" gives 30 and true, while "45" or "abc" give 60 and false,
        /// because the out value is reset whenever no listed cap matches.
        /// </summary>
        public static bool TryParseValue(string value, out int targetFrameRate)
        {
            if (int.TryParse(value, out targetFrameRate))
            {
                for (int i = 0; i < OptionsInternal.Length; i++)
                {
                    if (OptionsInternal[i].TargetFrameRate == targetFrameRate)
                    {
                        return true;
                    }
                }
            }

            targetFrameRate = DefaultTargetFrameRate;
            return false;
        }

        /// <summary>
        /// Sanitizing first means an out-of-range count such as 2 is treated as VSync on, so the
        /// frame-rate cap stays locked.
        /// </summary>
        public static bool CanChangeTargetFrameRate(int vSyncCount)
        {
            return SanitizeVSyncCount(vSyncCount) == VSyncDisabled;
        }

        public static string GetVSyncDisabledDisplayText()
        {
            return LocalizedTextGetter.GetMessageData("CannotChangeWhileVSyncEnabled");
        }
    }
}
