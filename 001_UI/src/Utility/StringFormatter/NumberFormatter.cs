/*
 * Turns numbers into short display strings. Magnitudes of 1000 or more become K, M, B or T with at
 * most one decimal, optionally truncated instead of rounded. Per-second rates use two decimals,
 * and durations use seconds, m:ss or h:mm:ss. The sign is removed before the magnitude checks and
 * added back afterwards.
 */
using System;
using System.Globalization;
using System.Text;

namespace Utility.StringFormatter
{
    public static class NumberFormatter
    {
        private static string FormatNumber(double number, bool showDecimal, bool truncateAbbreviatedFraction = false)
        {
            // Thresholds compare the absolute value: -2500 takes the K branch and gives "-2.5K".
            var isNegative = number < 0;
            var absoluteNumber = Math.Abs(number);

            string result;
            // Checked from largest to smallest so each value gets its biggest suffix.
            if (absoluteNumber >= 1000000)
            {
                if (absoluteNumber >= 1000000000000)
                {
                    result = FormatAbbreviated(absoluteNumber, 1000000000000, "T", truncateAbbreviatedFraction);
                }
                else if (absoluteNumber >= 1000000000)
                {
                    result = FormatAbbreviated(absoluteNumber, 1000000000, "B", truncateAbbreviatedFraction);
                }
                else
                {
                    result = FormatAbbreviated(absoluteNumber, 1000000, "M", truncateAbbreviatedFraction);
                }
            }
            else if (absoluteNumber >= 1000)
            {
                result = FormatAbbreviated(absoluteNumber, 1000, "K", truncateAbbreviatedFraction);
            }
            else
            {
                // Below 1000, ints show as whole numbers (42 gives "42"), while float and double
                // show one decimal (42.56 gives "42.6"). These ToString calls use the current
                // culture.
                result = absoluteNumber.ToString(showDecimal ? "0.0" : "0");
            }

            return isNegative
                ? new StringBuilder().Append("-").Append(result).ToString()
                : result;
        }

        private static string FormatAbbreviated(double number, double divisor, string suffix, bool truncateFraction)
        {
            // Example: 1500 / 1000 = 1.5 gives "1.5K", and 2000 gives "2K" because "0.#" drops a
            // trailing zero.
            var value = number / divisor;
            if (truncateFraction)
                value = Math.Floor(value * 10) / 10;

            return new StringBuilder()
                .Append(value.ToString("0.#"))
                .Append(suffix)
                .ToString();
        }

        public static string Format(double number)
        {
            return FormatNumber(number, showDecimal: true);
        }

        public static string Format(float number)
        {
            return FormatNumber(number, showDecimal: true);
        }

        public static string Format(int number)
        {
            return FormatNumber(number, showDecimal: false);
        }

        public static string FormatTruncated(int number)
        {
            return FormatNumber(number, showDecimal: false, truncateAbbreviatedFraction: true);
        }

        public static string FormatPerSec(float number)
        {
            // Uses the invariant culture, unlike the other paths. 1.5f gives "1.50/s".
            return new StringBuilder()
                .Append(number.ToString("0.00", CultureInfo.InvariantCulture))
                .Append("/s")
                .ToString();
        }

        public static string FormatTime(float time, bool showMinutesWhenSeconds = false)
        {
            // The cast drops fractional seconds. 3725.9 gives 3725, which is 1 h, 2 min and 5 s,
            // shown as "1:02:05".
            var totalSeconds = (int)time;
            var hours = totalSeconds / 3600;
            var minutes = (totalSeconds % 3600) / 60;
            var seconds = totalSeconds % 60;

            // 秒のみの表示
            if (hours == 0 && minutes == 0 && !showMinutesWhenSeconds)
                return seconds.ToString();

            // 分秒の表示
            if (hours == 0)
                return new StringBuilder()
                    .Append(minutes)
                    .Append(":")
                    .AppendFormat("{0:D2}", seconds)
                    .ToString();

            // 時分秒の表示
            return new StringBuilder()
                .Append(hours)
                .Append(":")
                .AppendFormat("{0:D2}", minutes)
                .Append(":")
                .AppendFormat("{0:D2}", seconds)
                .ToString();
        }
    }
}
