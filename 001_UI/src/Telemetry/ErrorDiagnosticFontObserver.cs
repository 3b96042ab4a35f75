/*
 * Listens to TextMeshPro's text-changed event and keeps a compact description, in State, of the
 * font on the most recently changed text. It calls the supplied callback whenever any entry
 * changes. Fonts map to product ids by asset name and are cached through 32 weak references, so
 * observed fonts are not kept alive. Dispose unsubscribes from the static event.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Telemetry {
	internal sealed class ErrorDiagnosticFontObserver : IDisposable {
		private readonly Action _changed;
		private int _next;
		private bool _disposed;
		private readonly WeakReference[] _fonts = new WeakReference[32];
		private readonly int[] _fontIds = new int[32];
		/// <summary>
		/// Layout: [0] status (2 before any event, 1 known font, 3 unknown or missing, 4 after an
		/// exception), [1] font id, [2] atlas population mode, [3] glyph count band, [4] atlas
		/// texture count band, [5-7] first three fallback ids, [8] fallback count band, [9]
		/// saturating change counter.
		/// </summary>
		internal readonly int[] State = new int[10];
		internal ErrorDiagnosticFontObserver(Action changed) {
			_changed = changed;
			State[0] = 2;
			for(int i = 0; i < _fonts.Length; i++) _fonts[i] = new WeakReference(null);
			TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
		}
		/// <summary>
		/// Unrecognized names are cached as 0 too. Once all 32 entries are used, the oldest
		/// insertion is overwritten round-robin.
		/// </summary>
		private int Id(TMP_FontAsset font) {
			if(!font) return 0;
			for(int i = 0; i < _fonts.Length; i++) if(_fonts[i].Target == font) return _fontIds[i];
			int id = ProductFontId(font.name);
			_fonts[_next].Target = font;
			_fontIds[_next] = id;
			_next = (_next + 1) % _fonts.Length;
			return id;
		}
		private void OnTextChanged(UnityEngine.Object value) {
			if(_disposed || value is not TMP_Text text) return;
			try {
				TMP_FontAsset font = text.font;
				int id = Id(font);
				// Every entry is set even after one has changed, so the counter and callback fire
				// at most once per event.
				bool changed = Set(0, id == 0 ? 3 : 1);
				changed |= Set(1, id);
				changed |= Set(2, id == 0 ? 0 : (int)font.atlasPopulationMode);
				changed |= Set(3, id == 0 ? 0 : Band(font.glyphTable?.Count ?? 0));
				changed |= Set(4, id == 0 ? 0 : Band(font.atlasTextureCount));
				List<TMP_FontAsset> fallbacks = id == 0 ? null : font.fallbackFontAssetTable;
				for(int i = 0; i < 3; i++) changed |= Set(5 + i, fallbacks != null && i < fallbacks.Count ? Id(fallbacks[i]) : 0);
				changed |= Set(8, Band(fallbacks?.Count ?? 0));
				if(!changed) return;
				State[9] = State[9] == int.MaxValue ? int.MaxValue : State[9] + 1;
				_changed();
			} catch {
				// An exception only moves the status to 4, notifying once on that transition.
				if(Set(0, 4)) _changed();
			}
		}
		private bool Set(int index, int value) {
			if(State[index] == value) return false;
			State[index] = value;
			return true;
		}
		/// <summary>
		/// Gives 0 for an empty count and otherwise one more than the platform capacity band, so 0
		/// stays distinct from the smallest band.
		/// </summary>
		private static int Band(int value) => value > 0 ? 1 + ErrorDiagnosticPlatformProvider.CapacityBand(value) : 0;
		internal static int ProductFontId(string name) => name switch {
			"Limelight-Regular SDF" => 1,
			"MPLUS1-Regular SDF" => 2,
			"MPLUS1-Bold SDF" => 3,
			"MPLUS1-ExtraBold SDF" => 4,
			"NanumGothic-Regular SDF" => 5,
			"NanumGothic-Bold SDF" => 6,
			"NanumGothic-ExtraBold SDF" => 7,
			"Oswald-Regular SDF" => 8,
			"Oswald-SemiBold SDF" => 9,
			"Oswald-Bold SDF" => 10,
			"NotoSansSC-Regular SDF" => 11,
			"NotoSansSC-Bold SDF" => 12,
			"NotoSansSC-ExtraBold SDF" => 13,
			"NotoSansSC-Regular SDF-Punctuations" => 14,
			"NotoSansSC-Bold SDF-Punctuations" => 15,
			"NotoSansSC-ExtraBold SDF-Punctuations" => 16,
			"ChironHeiHK-Regular SDF" => 17,
			"ChironHeiHK-Bold SDF" => 18,
			"ChironHeiHK-ExtraBold SDF" => 19,
			_ => 0
		};
		public void Dispose() {
			if(_disposed) return;
			_disposed = true;
			TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
			foreach(WeakReference reference in _fonts) reference.Target = null;
		}
	}
}
