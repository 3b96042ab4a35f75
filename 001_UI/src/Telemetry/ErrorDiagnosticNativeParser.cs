/*
 * Classifies a native error message into a kind and numeric values on a detail. It tries the
 * texture, CRC, audio and video patterns in that order and stops at the first match; a message
 * starting with the monitor-info prefix sets kind 5. Values start with a status code: 1 for parsed
 * fields, 3 when nothing was parsed, and 4 when parsing threw.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Telemetry {
	internal static class ErrorDiagnosticNativeParser {
		/// <summary>
		/// Each pattern has a 5 ms match timeout; a timeout exception ends up in Populate's catch.
		/// </summary>
		private static Regex Pattern(string pattern) => new(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(5));
		private static readonly Regex Texture = Pattern(@"^d3d11: failed to create 2D texture id=\d{1,10} width=(\d{1,6}) height=(\d{1,6}) mips=(\d{1,3}) dxgifmt=(\d{1,4}) \[D3D error was ([0-9a-fA-F]{8})\]\s*$");
		private static readonly Regex Crc = Pattern(@"^CRC Mismatch\. Provided ([0-9a-fA-F]{1,8}), calculated ([0-9a-fA-F]{1,8}) from data\.");
		private static readonly Regex Audio = Pattern(@"^FMOD failed to (?:get driver capabilities|initialize the output device)[^\r\n]{0,256}\((\d{1,4})\)\s*$");
		private static readonly Regex Video = Pattern(@"^(?:WindowsVideoMedia|WindowsVideoMedia error)[^\r\n]{0,256}0x([0-9a-fA-F]{8})");
		internal static void Populate(DiagnosticDetail detail, string message) {
			if(detail == null) return;
			detail.parserVersion = 1;
			detail.nativeKind = 0;
			detail.nativeValues = [3];
			// Null messages and messages over 4096 characters keep kind 0 with [3].
			if(message == null || message.Length > 4096) return;
			try {
				Match match = Texture.Match(message);
				if(match.Success) {
					detail.nativeKind = 1;
					// Texture values are [1, width, height, mips, format, error code]. The digit
					// limits keep every group within long.
					detail.nativeValues = [1, Decimal(match, 1), Decimal(match, 2), Decimal(match, 3), Decimal(match, 4), Hex(match, 5)];
					return;
				}
				match = Crc.Match(message);
				if(match.Success) {
					detail.nativeKind = 2;
					detail.nativeValues = [1, Hex(match, 1), Hex(match, 2)];
					return;
				}
				match = Audio.Match(message);
				if(match.Success) {
					detail.nativeKind = 3;
					detail.nativeValues = [1, Decimal(match, 1)];
					return;
				}
				match = Video.Match(message);
				if(match.Success) {
					detail.nativeKind = 4;
					detail.nativeValues = [1, Hex(match, 1)];
					return;
				}
				// Kind 5 carries no numbers, so its values stay [3].
				if(message.StartsWith("GetMonitorInfoW failed:", StringComparison.Ordinal)) detail.nativeKind = 5;
			} catch {
				detail.nativeKind = 0;
				detail.nativeValues = [4];
			}
		}
		private static long Decimal(Match value, int group) => long.Parse(value.Groups[group].Value, NumberStyles.None, CultureInfo.InvariantCulture);
		/// <summary>
		/// Parsed as uint, so "ffffffff" yields 4294967295 rather than -1.
		/// </summary>
		private static long Hex(Match value, int group) => uint.Parse(value.Groups[group].Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
	}
}
