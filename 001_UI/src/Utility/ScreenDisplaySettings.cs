/*
 * Lists connected monitors, converts a monitor index to and from its saved "Display:N" text,
 * reports each monitor's pixel size and moves the main window onto a chosen monitor. Every public
 * query re-reads the OS layout into the shared static DisplayLayout list before using it, so
 * results follow monitors being added or removed. When that list comes back empty, counts and
 * sizes fall back to Unity's Display array, then the current screen resolution, then 1920x1080.
 * Indices from callers or saved text are clamped through SanitizeIndex against the current count,
 * so an index is never rejected, only moved to the nearest existing monitor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Utility
{
    /// <summary>
    /// 表示先モニター選択の共通ロジック。
    /// セーブキーやゲーム固有のグラフィック設定保存処理は呼び出し側に持たせる。
    /// </summary>
    public static class ScreenDisplaySettings
    {
        private const string DisplayValuePrefix = "Display:";

        /// <summary>
        /// Shared by every method and refilled by RefreshDisplayLayout on each query, so its
        /// entries hold only until the next call; position i in this list is monitor index i
        /// everywhere else.
        /// </summary>
        private static readonly List<UnityEngine.DisplayInfo> DisplayLayout = new List<UnityEngine.DisplayInfo>();
        /// <summary>
        /// Set on the first layout failure so that later failures stay silent for the rest of the
        /// process instead of logging on every refresh.
        /// </summary>
        private static bool _hasLoggedDisplayLayoutWarning;

        public static int DefaultDisplayIndex => 0;

        /// <summary>
        /// Clamps into 0..count-1, and GetDisplayCount returns at least 1: with three monitors 5
        /// becomes 2 and -1 becomes 0, and with a single monitor every input becomes 0.
        /// </summary>
        public static int SanitizeIndex(int displayIndex)
        {
            // OS未登録のモニター番号を渡されても、接続されている最終番号へ寄せる。
            int displayCount = GetDisplayCount();
            if (displayCount <= 0)
            {
                return DefaultDisplayIndex;
            }

            return UnityEngine.Mathf.Clamp(displayIndex, 0, displayCount - 1);
        }

        public static IReadOnlyList<ScreenDisplayOption> BuildOptions(int selectedDisplayIndex)
        {
            // 毎回OS配置から作るため、モニター追加・解像度変更も設定画面を開き直した時点で反映される。
            RefreshDisplayLayout();

            // Max keeps at least one entry, so the pull-down is never empty even when no monitor
            // is reported.
            int displayCount = UnityEngine.Mathf.Max(1, GetDisplayCount());
            var options = new ScreenDisplayOption[displayCount];
            for (int i = 0; i < displayCount; i++)
            {
                options[i] = new ScreenDisplayOption(i, FormatDisplayText(i));
            }

            return options;
        }

        /// <summary>
        /// Produces the saved form: index 1 with two monitors gives "Display:1", and index 4 with
        /// two monitors is clamped first and also gives "Display:1".
        /// </summary>
        public static string ToValueString(int displayIndex)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1}",
                DisplayValuePrefix,
                SanitizeIndex(displayIndex)
            );
        }

        public static bool TryParseValue(string value, out int displayIndex)
        {
            // The prefix match ignores case and the number is read with invariant culture, so
            // "display:2" is accepted; NumberStyles.Integer allows surrounding whitespace and a
            // sign, so "Display:-3" parses and is then clamped to 0.
            if (!string.IsNullOrEmpty(value) &&
                value.StartsWith(DisplayValuePrefix, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(
                    value.Substring(DisplayValuePrefix.Length),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int parsed
                ))
            {
                // Success still clamps, so "Display:3" with two monitors yields 1 and returns
                // true; callers cannot tell a clamped value from an exact one.
                displayIndex = SanitizeIndex(parsed);
                return true;
            }

            // Null, empty, wrong-prefix or non-numeric text returns false with index 0.
            displayIndex = DefaultDisplayIndex;
            return false;
        }

        /// <summary>
        /// Tries four sources in turn and accepts only positive sizes from each: the OS layout
        /// entry, Unity's Display system size, Screen.currentResolution, then a fixed 1920x1080.
        /// The result is therefore always a positive size.
        /// </summary>
        public static ScreenResolutionSize GetDisplayResolution(int displayIndex)
        {
            if (TryGetDisplayInfo(displayIndex, out UnityEngine.DisplayInfo displayInfo) &&
                displayInfo.width > 0 &&
                displayInfo.height > 0)
            {
                return new ScreenResolutionSize(displayInfo.width, displayInfo.height);
            }

            // Editorの古いレイアウト離脱直後などはUnity Display APIへ退避する。
            UnityEngine.Display[] displays = UnityEngine.Display.displays;
            // The layout branch clamps against the layout count. This branch clamps again against
            // the Display array, whose length can differ, so the index stays in range for this
            // array.
            displayIndex = displays != null && displays.Length > 0
                ? UnityEngine.Mathf.Clamp(displayIndex, 0, displays.Length - 1)
                : 0;

            if (displays != null &&
                displayIndex < displays.Length &&
                displays[displayIndex] != null &&
                displays[displayIndex].systemWidth > 0 &&
                displays[displayIndex].systemHeight > 0)
            {
                return new ScreenResolutionSize(
                    displays[displayIndex].systemWidth,
                    displays[displayIndex].systemHeight
                );
            }

            UnityEngine.Resolution currentResolution = UnityEngine.Screen.currentResolution;
            if (currentResolution.width > 0 && currentResolution.height > 0)
            {
                return new ScreenResolutionSize(currentResolution.width, currentResolution.height);
            }

            return new ScreenResolutionSize(1920, 1080);
        }

        /// <summary>
        /// Refreshes the layout, clamps the index, then reads the entry; it returns false with a
        /// default DisplayInfo when the refreshed layout has no entry at that index, such as when
        /// the layout is empty.
        /// </summary>
        public static bool TryGetDisplayInfo(int displayIndex, out UnityEngine.DisplayInfo displayInfo)
        {
            // Screen.GetDisplayLayoutは必要な時だけ明示的に更新する。
            // DisplayManager参照を更新すると、Displayインスタンス自体が再生成される。
            RefreshDisplayLayout();
            displayIndex = SanitizeIndex(displayIndex);
            if (displayIndex >= 0 && displayIndex < DisplayLayout.Count)
            {
                displayInfo = DisplayLayout[displayIndex];
                return true;
            }

            displayInfo = default;
            return false;
        }

        public static void MoveMainWindowToDisplay(int displayIndex)
        {
            // Without a layout entry there is no target, so the call returns without moving the
            // window or logging.
            if (!TryGetDisplayInfo(displayIndex, out UnityEngine.DisplayInfo displayInfo))
            {
                return;
            }

            try
            {
                // Passes the layout entry by ref, as the API requires, with a zero position offset
                // inside the target monitor.
                UnityEngine.Screen.MoveMainWindowTo(ref displayInfo, UnityEngine.Vector2Int.zero);
            }
            catch (Exception exception)
            {
                // Editor/一部のビルド環境ではOS配置APIを利用できない場合がある。
                // モニター番号の設定値は保持し、起動・スライダー操作の処理は中断しない。
                UnityEngine.Debug.LogWarning(
                    $"Failed to move main window to display {displayIndex}.\n{exception}"
                );
            }
        }

        /// <summary>
        /// Prefers the OS layout count. If the layout is empty it uses the length of Unity's
        /// Display array, and if that array is null or empty it reports 1, so the result is never
        /// below 1.
        /// </summary>
        private static int GetDisplayCount()
        {
            RefreshDisplayLayout();
            if (DisplayLayout.Count > 0) return DisplayLayout.Count;

            // Unityのレイアウト応答前やEditorの古いレイアウト離脱中は、維持されている配列を使う。
            // DisplayManagerは参照するたびに新しいDisplayインスタンスを返すため使わない。
            UnityEngine.Display[] displays = UnityEngine.Display.displays;
            return displays != null && displays.Length > 0 ? displays.Length : 1;
        }

        private static void RefreshDisplayLayout()
        {
            // Cleared first so that entries from an earlier read are never mixed with the new one.
            DisplayLayout.Clear();
            try
            {
                UnityEngine.Screen.GetDisplayLayout(DisplayLayout);
            }
            catch (Exception exception)
            {
                // Editorの境界条件では一時的に古いレイアウトを離脱することがある。
                // 設定の読み書きは中断せず、実機APIないしUnity Displayへフォールバックする。
                if (_hasLoggedDisplayLayoutWarning) return;
                _hasLoggedDisplayLayoutWarning = true;
                UnityEngine.Debug.LogWarning($"Failed to get display layout.\n{exception}");
            }
        }

        /// <summary>
        /// Builds a pull-down label. With a layout entry it is the monitor name or the fallback,
        /// followed by the size in parentheses: an unnamed first monitor gives "Display (1)
        /// (1920x1080)". Without an entry the size follows without parentheses: "Display (1)
        /// 1920x1080".
        /// </summary>
        private static string FormatDisplayText(int displayIndex)
        {
            ScreenResolutionSize resolution = GetDisplayResolution(displayIndex);
            // Numbered from 1 for display, so index 0 reads as "Display (1)".
            string fallbackName = string.Format(
                CultureInfo.InvariantCulture,
                "Display ({0})",
                displayIndex + 1
            );

            // TryGetDisplayInfo clamps the index, so an out-of-range index gets the last monitor's
            // name while fallbackName keeps the unclamped number.
            if (!TryGetDisplayInfo(displayIndex, out UnityEngine.DisplayInfo displayInfo))
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} {1}x{2}",
                    fallbackName,
                    resolution.Width,
                    resolution.Height
                );
            }

            string displayName = string.IsNullOrWhiteSpace(displayInfo.name)
                ? fallbackName
                : displayInfo.name;

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} ({1}x{2})",
                displayName,
                resolution.Width,
                resolution.Height
            );
        }
    }
}
