/*
 * Models the window-size setting as either Native, meaning the monitor's size, or Fixed with an
 * explicit width and height, and converts it to and from the saved strings "Native" and
 * "Fixed:WxH". Sanitize enforces only the 1280x720 floor. The upper limit of the monitor's size is
 * applied when building pull-down options and when ResolveTargetResolution picks the size to
 * apply, so a saved size larger than the current monitor stays in the setting but is replaced by
 * the monitor size at apply time. Monitor sizes come from
 * ScreenDisplaySettings.GetDisplayResolution, which always returns a positive size, so those
 * monitor checks always take effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// アプリ本体のウィンドウサイズを扱うための、保存非依存の解像度値。
    /// Fixed固有サイズは720p以上の幅・高さを持つ任意の比率として許可する。
    /// </summary>
    public readonly struct ScreenResolutionSize : IEquatable<ScreenResolutionSize>
    {
        public readonly int Width;
        public readonly int Height;

        public ScreenResolutionSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Decides whether a monitor size is known; a zero or negative side counts as unknown.
        /// </summary>
        public bool IsValid => Width > 0 && Height > 0;

        public bool Equals(ScreenResolutionSize other)
        {
            return Width == other.Width && Height == other.Height;
        }

        public override bool Equals(object obj)
        {
            return obj is ScreenResolutionSize other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Wraps on overflow instead of throwing, and equal sizes always hash the same, which
            // hashed collections rely on together with Equals.
            unchecked { return (Width * 397) ^ Height; }
        }

        public override string ToString()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}x{1}",
                Width,
                Height
            );
        }
    }

    /// <summary>
    /// The saved setting. For Native, the width and height carry no meaning, and Sanitize
    /// normalizes them to 0 so that Native values compare equal.
    /// </summary>
    public readonly struct ScreenResolutionValue : IEquatable<ScreenResolutionValue>
    {
        public readonly ScreenResolutionMode Mode;
        public readonly int Width;
        public readonly int Height;

        public ScreenResolutionValue(ScreenResolutionMode mode, int width, int height)
        {
            Mode = mode;
            Width = width;
            Height = height;
        }

        public bool IsNative => Mode == ScreenResolutionMode.Native;

        public bool IsFixed => Mode == ScreenResolutionMode.Fixed;

        public bool Equals(ScreenResolutionValue other)
        {
            // All three fields take part, so a Native value with leftover sizes differs from
            // CreateNativeValue() until it has passed through Sanitize.
            return Mode == other.Mode &&
                   Width == other.Width &&
                   Height == other.Height;
        }

        public override bool Equals(object obj)
        {
            return obj is ScreenResolutionValue other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (int)Mode;
                hashCode = (hashCode * 397) ^ Width;
                return (hashCode * 397) ^ Height;
            }
        }
    }

    public readonly struct ScreenResolutionOption
    {
        public readonly ScreenResolutionValue Resolution;
        public readonly string DisplayText;

        public ScreenResolutionOption(ScreenResolutionValue resolution, string displayText)
        {
            Resolution = resolution;
            DisplayText = displayText;
        }

        /// <summary>
        /// Computed through ToValueString, so it is sanitized and matches the saved form, for
        /// example "Fixed:1920x1080".
        /// </summary>
        public string Value => ScreenResolutionSettings.ToValueString(Resolution);
    }

    public static class ScreenResolutionSettings
    {
        private const string NativeValue = "Native";
        private const string FixedValuePrefix = "Fixed:";

        /// <summary>
        /// The floor for Fixed sizes is checked on width and height separately, so any aspect ratio
        /// passes as long as both sides reach it.
        /// </summary>
        public const int MinimumWidth = 1280;
        public const int MinimumHeight = 720;
        /// <summary>
        /// 1920x1080 gets the localized recommended label in the pull-down and is the last fallback
        /// in GetActiveWindowMonitorResolution.
        /// </summary>
        public const int RecommendedWidth = 1920;
        public const int RecommendedHeight = 1080;
        private static readonly ScreenResolutionSize RecommendedSize = new ScreenResolutionSize(
            RecommendedWidth,
            RecommendedHeight
        );

        /// <summary>
        /// Used only when Screen.resolutions yields no usable entry; entries larger than the
        /// monitor are still filtered out.
        /// </summary>
        private static readonly ScreenResolutionSize[] StandardFixedSizes =
        {
            new ScreenResolutionSize(1280, 720),
            new ScreenResolutionSize(1920, 1080),
            new ScreenResolutionSize(2560, 1440),
            new ScreenResolutionSize(3440, 1440),
            new ScreenResolutionSize(5120, 1440),
            new ScreenResolutionSize(3840, 2160),
        };

        public static ScreenResolutionValue DefaultValue => CreateNativeValue();

        public static ScreenResolutionValue CreateNativeValue()
        {
            return new ScreenResolutionValue(ScreenResolutionMode.Native, 0, 0);
        }

        public static ScreenResolutionValue CreateFixedValue(int width, int height)
        {
            return new ScreenResolutionValue(ScreenResolutionMode.Fixed, width, height);
        }

        /// <summary>
        /// Native is normalized to 0x0. Fixed is kept when both sides meet the floor, for example
        /// 1600x900, while Fixed below it, for example 1024x768, and any other mode fall back to
        /// Native. No monitor limit is applied here.
        /// </summary>
        public static ScreenResolutionValue Sanitize(ScreenResolutionValue value)
        {
            if (value.Mode == ScreenResolutionMode.Native)
            {
                return CreateNativeValue();
            }

            if (value.Mode == ScreenResolutionMode.Fixed &&
                IsAllowedFixedSize(value.Width, value.Height))
            {
                return value;
            }

            return DefaultValue;
        }

        /// <summary>
        /// Uses the default monitor index, 0.
        /// </summary>
        public static ScreenResolutionSize GetCurrentMonitorResolution()
        {
            return GetCurrentMonitorResolution(ScreenDisplaySettings.DefaultDisplayIndex);
        }

        public static ScreenResolutionSize GetCurrentMonitorResolution(int displayIndex)
        {
            return ScreenDisplaySettings.GetDisplayResolution(displayIndex);
        }

        /// <summary>
        /// Reads the monitor the window currently renders to rather than the saved monitor index.
        /// It falls back to Screen.currentResolution, then Screen.width/height, then 1920x1080,
        /// accepting only positive sizes.
        /// </summary>
        public static ScreenResolutionSize GetActiveWindowMonitorResolution()
        {
            // Windowed描画先のDisplay.mainを使用する。ScreenDisplay設定値や
            // Screen.mainMonitorDisplayIndexを使うと、OS配置と次フレームの描画先を混同できる。
            if (UnityEngine.Display.main != null &&
                UnityEngine.Display.main.systemWidth > 0 &&
                UnityEngine.Display.main.systemHeight > 0)
            {
                return new ScreenResolutionSize(
                    UnityEngine.Display.main.systemWidth,
                    UnityEngine.Display.main.systemHeight
                );
            }

            // Screen.width/heightは前フレームや上限制約の影響を受けるため最後だけに回す。
            UnityEngine.Resolution currentResolution = UnityEngine.Screen.currentResolution;
            if (currentResolution.width > 0 && currentResolution.height > 0)
            {
                return new ScreenResolutionSize(currentResolution.width, currentResolution.height);
            }

            if (UnityEngine.Screen.width > 0 && UnityEngine.Screen.height > 0)
            {
                return new ScreenResolutionSize(UnityEngine.Screen.width, UnityEngine.Screen.height);
            }

            return RecommendedSize;
        }

        /// <summary>
        /// Full-screen modes and Native use the monitor size directly; only Windowed with a Fixed
        /// value uses its own size, and only if that size fits. On a 1920x1080 monitor, Windowed
        /// Fixed 1600x900 gives 1600x900, Windowed Fixed 2560x1440 gives 1920x1080, and
        /// ExclusiveFullScreen with any value gives 1920x1080.
        /// </summary>
        public static ScreenResolutionSize ResolveTargetResolution(
            ScreenResolutionValue value,
            UnityEngine.FullScreenMode fullScreenMode,
            int displayIndex
        )
        {
            // Both inputs are sanitized first, so an unsupported mode is treated as
            // FullScreenWindow and an invalid value as Native; both end at the monitor size.
            UnityEngine.FullScreenMode mode = ScreenModeSettings.Sanitize(fullScreenMode);
            ScreenResolutionValue sanitizedValue = Sanitize(value);

            // UnityのBorderlessは常に現在モニター解像度。Nativeも明示的にモニター解像度として扱う。
            if (mode == UnityEngine.FullScreenMode.ExclusiveFullScreen ||
                mode == UnityEngine.FullScreenMode.FullScreenWindow ||
                sanitizedValue.IsNative)
            {
                return GetCurrentMonitorResolution(displayIndex);
            }

            ScreenResolutionSize monitorResolution = GetCurrentMonitorResolution(displayIndex);
            // Rechecks the floor and adds the monitor limit, which Sanitize does not apply.
            if (!IsAllowedFixedSize(
                sanitizedValue.Width,
                sanitizedValue.Height,
                monitorResolution
            ))
            {
                return monitorResolution;
            }

            return new ScreenResolutionSize(sanitizedValue.Width, sanitizedValue.Height);
        }

        public static IReadOnlyList<ScreenResolutionOption> BuildOptions(
            ScreenResolutionValue selectedValue
        )
        {
            return BuildOptions(selectedValue, ScreenDisplaySettings.DefaultDisplayIndex);
        }

        public static IReadOnlyList<ScreenResolutionOption> BuildOptions(
            ScreenResolutionValue selectedValue,
            int displayIndex
        )
        {
            // Both the Native label and the Fixed list come from this one size, so they describe
            // the same monitor.
            ScreenResolutionSize monitorResolution = GetCurrentMonitorResolution(displayIndex);
            List<ScreenResolutionValue> fixedValues = BuildFixedValues(monitorResolution);
            var options = new List<ScreenResolutionOption>(fixedValues.Count + 1);
            // Native is always the first entry, followed by the fixed sizes in ascending order; on
            // a monitor smaller than 1280x720 only the Native entry remains.
            options.Add(new ScreenResolutionOption(
                CreateNativeValue(),
                FormatNativeDisplayText(monitorResolution)
            ));
            for (int i = 0; i < fixedValues.Count; i++)
            {
                ScreenResolutionValue value = fixedValues[i];
                options.Add(new ScreenResolutionOption(
                    value,
                    FormatFixedDisplayText(value.Width, value.Height)
                ));
            }

            return options;
        }

        /// <summary>
        /// Saves the sanitized form: a valid Fixed value becomes, for example, "Fixed:2560x1440",
        /// while Native and any value failing the floor become "Native".
        /// </summary>
        public static string ToValueString(ScreenResolutionValue value)
        {
            ScreenResolutionValue sanitized = Sanitize(value);
            if (sanitized.IsNative)
            {
                return NativeValue;
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1}x{2}",
                FixedValuePrefix,
                sanitized.Width,
                sanitized.Height
            );
        }

        public static bool TryParseValue(string value, out ScreenResolutionValue resolution)
        {
            // An exact match ignoring case, so "native" is accepted; null falls through to the
            // final false.
            if (string.Equals(value, NativeValue, StringComparison.OrdinalIgnoreCase))
            {
                resolution = CreateNativeValue();
                return true;
            }

            if (!string.IsNullOrEmpty(value) &&
                value.StartsWith(FixedValuePrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Splits on either case of x: "Fixed:1920X1080" gives two parts, while
                // "Fixed:1920x1080x2" gives three and is rejected.
                string[] components = value
                    .Substring(FixedValuePrefix.Length)
                    .Split(new[] { 'x', 'X' });
                int parsedWidth, parsedHeight;
                if (components.Length == 2 &&
                    int.TryParse(
                        components[0],
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out parsedWidth
                    ) &&
                    int.TryParse(
                        components[1],
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out parsedHeight
                    ))
                {
                    // A parsed size below the floor sanitizes to Native, so "Fixed:1024x768"
                    // returns false with DefaultValue rather than succeeding as Native. The
                    // monitor limit is not checked here.
                    var parsedFixed = Sanitize(CreateFixedValue(parsedWidth, parsedHeight));
                    if (parsedFixed.IsFixed)
                    {
                        resolution = parsedFixed;
                        return true;
                    }
                }
            }

            // Any failure yields Native, which is the same as DefaultValue.
            resolution = DefaultValue;
            return false;
        }

        /// <summary>
        /// Uses the same message as the exclusive full-screen case.
        /// </summary>
        public static string GetBorderlessDisabledDisplayText()
        {
            return GetFullScreenDisabledDisplayText();
        }

        public static string GetFullScreenDisabledDisplayText()
        {
            return LocalizedTextGetter.GetMessageData("CannotChangeOnFullScreen");
        }

        /// <summary>
        /// Collects Fixed choices in three steps that share usedKeys: every Screen.resolutions
        /// entry that passes AddFixedValue's checks, then the standard table only if none did, and
        /// finally the monitor's own size; the list is then sorted. With no usable
        /// Screen.resolutions and a 1366x768 monitor, only 1280x720 passes from the table, 1366x768
        /// is added, and the result is 1280x720, 1366x768.
        /// </summary>
        private static List<ScreenResolutionValue> BuildFixedValues(
            ScreenResolutionSize monitorResolution
        )
        {
            var values = new List<ScreenResolutionValue>();
            // Keys are "WxH" strings, so entries with the same width and height that repeat in
            // Screen.resolutions, for example at different refresh rates, appear only once.
            var usedKeys = new HashSet<string>(StringComparer.Ordinal);

            // OSが公表する現在モニター解像度を主経路にし、
            // 主要な比率違いの1280x720以上も任意Fixedサイズとして利用可能にする。
            UnityEngine.Resolution[] monitorResolutions = UnityEngine.Screen.resolutions;
            if (monitorResolutions != null)
            {
                for (int i = 0; i < monitorResolutions.Length; i++)
                {
                    AddFixedValue(
                        values,
                        usedKeys,
                        monitorResolutions[i].width,
                        monitorResolutions[i].height,
                        monitorResolution
                    );
                }
            }

            if (values.Count <= 0)
            {
                for (int i = 0; i < StandardFixedSizes.Length; i++)
                {
                    AddFixedValue(
                        values,
                        usedKeys,
                        StandardFixedSizes[i].Width,
                        StandardFixedSizes[i].Height,
                        monitorResolution
                    );
                }
            }

            // Adds the monitor's own size if it is not already present. It always passes the
            // monitor limit, so only the floor can reject it.
            if (monitorResolution.IsValid)
            {
                AddFixedValue(
                    values,
                    usedKeys,
                    monitorResolution.Width,
                    monitorResolution.Height,
                    monitorResolution
                );
            }

            values.Sort(CompareFixedResolution);
            return values;
        }

        private static void AddFixedValue(
            ICollection<ScreenResolutionValue> values,
            ISet<string> usedKeys,
            int width,
            int height,
            ScreenResolutionSize monitorResolution
        )
        {
            // Size checks run before the duplicate check, so rejected sizes never take up a key.
            if (!IsAllowedFixedSize(width, height, monitorResolution))
            {
                return;
            }

            string key = CreateFixedKey(width, height);
            // HashSet.Add returns false for a key already present, which skips the duplicate.
            if (!usedKeys.Add(key))
            {
                return;
            }

            values.Add(CreateFixedValue(width, height));
        }

        private static bool IsAllowedFixedSize(int width, int height)
        {
            return width >= MinimumWidth && height >= MinimumHeight;
        }

        /// <summary>
        /// This form adds the upper limit: with a 2560x1440 monitor, 3440x1440 fails on width while
        /// 2560x1080 passes. A monitor size with a zero or negative side turns the upper limit off.
        /// </summary>
        private static bool IsAllowedFixedSize(
            int width,
            int height,
            ScreenResolutionSize monitorResolution
        )
        {
            // 720p以上の任意比率は許可する。
            // モニター解像度が取得できている場合は、それを超えるサイズを除外する。
            if (width < MinimumWidth || height < MinimumHeight)
            {
                return false;
            }

            if (monitorResolution.IsValid)
            {
                if (width > monitorResolution.Width || height > monitorResolution.Height)
                {
                    return false;
                }
            }

            return true;
        }

        private static string CreateFixedKey(int width, int height)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}x{1}", width, height);
        }

        /// <summary>
        /// Orders by pixel count, then width, then height. 2560x1440 (3,686,400) comes before
        /// 3440x1440 (4,953,600), which comes before 5120x1440 (7,372,800) and 3840x2160
        /// (8,294,400). Equal counts, such as 1600x1200 and 1920x1000 at 1,920,000, put the
        /// narrower size first.
        /// </summary>
        private static int CompareFixedResolution(
            ScreenResolutionValue a,
            ScreenResolutionValue b
        )
        {
            // Multiplying in long avoids int overflow for very large sizes; for example,
            // 50000x50000 exceeds int.MaxValue.
            long aPixels = (long)a.Width * a.Height;
            long bPixels = (long)b.Width * b.Height;
            int comparison = aPixels.CompareTo(bPixels);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = a.Width.CompareTo(b.Width);
            if (comparison == 0)
            {
                return a.Height.CompareTo(b.Height);
            }

            return comparison;
        }

        private static string FormatNativeDisplayText(ScreenResolutionSize monitorResolution)
        {
            return FormatLocalizedResolution(
                "MonitorResolution",
                monitorResolution.Width,
                monitorResolution.Height
            );
        }

        /// <summary>
        /// Only 1920x1080 gets the localized recommended label, in full-width parentheses, as in
        /// "1920x1080（label）"; an empty label leaves the bare "1920x1080".
        /// </summary>
        private static string FormatFixedDisplayText(int width, int height)
        {
            string key = CreateFixedKey(width, height);
            if (width != RecommendedWidth || height != RecommendedHeight)
            {
                return key;
            }

            string recommendedLabel = LocalizedTextGetter.GetMessageData("Recommended");
            return string.IsNullOrEmpty(recommendedLabel)
                ? key
                : key + "（" + recommendedLabel + "）";
        }

        /// <summary>
        /// Builds the Native label from a localized template in which {0} receives "WxH", {1} the
        /// width and {2} the height, so the template "Monitor {0}" gives "Monitor 2560x1440". A
        /// template without any of these placeholders, or one whose formatting throws, gets the
        /// size appended in full-width parentheses, as in "Monitor（2560x1440）". An empty lookup
        /// result leaves the key itself as the text.
        /// </summary>
        private static string FormatLocalizedResolution(string key, int width, int height)
        {
            string template = LocalizedTextGetter.GetMessageData(key);
            if (string.IsNullOrEmpty(template))
            {
                template = key;
            }

            string resolution = CreateFixedKey(width, height);
            if (template.IndexOf("{0}", StringComparison.Ordinal) >= 0 ||
                template.IndexOf("{1}", StringComparison.Ordinal) >= 0 ||
                template.IndexOf("{2}", StringComparison.Ordinal) >= 0)
            {
                try
                {
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        template,
                        resolution,
                        width,
                        height
                    );
                }
                catch (FormatException)
                {
                    // 翻訳値の書式が不正な場合も、解像度表示が未確定になるのは避ける。
                }
            }

            return template + "（" + resolution + "）";
        }
    }
}
